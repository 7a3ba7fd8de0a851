/*
 * Checks the leave rules of the core library. It covers how LeaveBalance spreads used and planned
 * days over work years, how adjustments are checked and audited, and how LeaveEditing allocates,
 * cuts and splits a leave. It also covers which broken data PlannerValidation refuses, what
 * AccessPolicy lets each role see and do, how EmployeeColors resolves clashes, and how overlaps
 * and sick days are counted. Each test builds its own Org, and the editing tests end with Validate
 * to show that the edit leaves consistent data.
 */
using ZenleNor.Core;

namespace ZenleNorCore.Tests;

public class RulesTests
{
    /// <summary>
    /// Hired on 1 March 2024, the worker has two work years by the end of 2025. The 10 used
    /// February days fall in the first year. Of the 28 planned April days, 18 fill what is left of
    /// that year and 10 go to the second year, leaving 0 and 18 after plan. The 3 additional days
    /// have no work year and are reported as unallocated.
    /// </summary>
    [Fact]
    public void TheBalanceSpendsTheOldestWorkYearFirst()
    {
        var org = new Org();
        org.Worker.HireDate = new DateOnly(2024, 3, 1);
        org.Leave(org.Worker, "2025-02-01", "2025-02-10", LeaveStatus.Used);
        org.Leave(org.Worker, "2025-04-01", "2025-04-28");
        org.Leave(org.Worker, "2025-06-02", "2025-06-04", type: LeaveType.Additional);

        var balance = LeaveBalance.Calculate(org.Data, org.Worker, new DateOnly(2025, 12, 31));

        var annual = balance.Lines.Where(l => l.Type == LeaveType.Annual).ToArray();
        Assert.Equal([new DateOnly(2024, 3, 1), new DateOnly(2025, 3, 1)], annual.Select(l => l.From!.Value));
        Assert.Equal((10, 18, 0), (annual[0].Used, annual[0].Planned, annual[0].AfterPlan));
        Assert.Equal((0, 10, 18), (annual[1].Used, annual[1].Planned, annual[1].AfterPlan));
        Assert.Equal(3, balance.UnallocatedPlanned);
        Assert.Contains(balance.Lines, l => l.WorkYearId is null && l.Type == LeaveType.Additional && l.Planned == 3);
        Assert.Contains(balance.Warnings, w => w.Contains("план 3"));
    }

    /// <summary>
    /// A −3 adjustment on an empty 28-day year leaves 25. The reason is trimmed before it reaches
    /// the audit entry. A blank reason, the Unpaid type and another person's work year are all
    /// refused.
    /// </summary>
    [Fact]
    public void AdjustmentsNeedAReasonAndAreAudited()
    {
        var org = new Org();
        org.Worker.HireDate = new DateOnly(2024, 3, 1);
        LeaveBalance.MaterializeYears(org.Data, org.Worker, new DateOnly(2025, 12, 31));
        var year = org.Data.WorkYears[0];

        BalanceRecords.AddAdjustment(org.Data, org.Worker.Id, year.Id, LeaveType.Annual, -3, " перенос ", org.Head.Id);

        Assert.Equal(25, LeaveBalance.Calculate(org.Data, org.Worker, new DateOnly(2025, 12, 31)).Lines[0].Remaining);
        var entry = Assert.Single(org.Data.Audit);
        Assert.Equal((org.Head.FullName, "-3 дн. · Основной · перенос"), (entry.ActorName, entry.Details));
        Assert.Throws<InvalidDataException>(() => BalanceRecords.AddAdjustment(org.Data, org.Worker.Id, year.Id, LeaveType.Annual, 2, " ", null));
        Assert.Throws<InvalidDataException>(() => BalanceRecords.AddAdjustment(org.Data, org.Worker.Id, year.Id, LeaveType.Unpaid, 2, "причина", null));
        Assert.Throws<InvalidDataException>(() => BalanceRecords.AddAdjustment(org.Data, org.Head.Id, year.Id, LeaveType.Annual, 2, "чужой год", null));
    }

    /// <summary>
    /// Shared setup. The 22 used days of June 2024 leave 6 in the first work year, so the 10-day
    /// March 2025 leave takes 6 from it and 4 from the year starting 1 March 2025. The work years
    /// appear only after the allocation call, so allocation creates them.
    /// </summary>
    private static (Org Org, Vacation Leave, LeaveWorkYear First, LeaveWorkYear Second) AllocatedLeave()
    {
        var org = new Org();
        org.Worker.HireDate = new DateOnly(2024, 3, 1);
        org.Leave(org.Worker, "2024-06-03", "2024-06-24", LeaveStatus.Used);
        var leave = org.Leave(org.Worker, "2025-03-03", "2025-03-12");
        LeaveEditing.AllocateOldestFirst(org.Data, org.Worker, leave);
        var years = org.Data.WorkYears.OrderBy(y => y.From).ToArray();
        return (org, leave, years[0], years[1]);
    }

    [Fact]
    public void ANewLeaveIsAllocatedOldestYearFirst()
    {
        var (org, leave, first, second) = AllocatedLeave();

        Assert.Equal([(first.Id, 6), (second.Id, 4)], org.Data.LeaveAllocations.Select(a => (a.WorkYearId, a.Days)));
        Assert.All(org.Data.LeaveAllocations, a => Assert.Equal(leave.Id, a.VacationId));
        PlannerValidation.Validate(org.Data);
    }

    /// <summary>
    /// Cutting 5 March leaves 3–4 (2 days) and 6–12 (7 days). The first part keeps the original Id,
    /// and the original object leaves the list. The first year's share shrinks from 6 to 2 + 3, so
    /// the removed day is taken from it.
    /// </summary>
    [Fact]
    public void RemovingADayMovesTheAllocationsToBothParts()
    {
        var (org, leave, first, second) = AllocatedLeave();

        var parts = LeaveEditing.RemoveDay(org.Data, leave, new DateOnly(2025, 3, 5));

        Assert.Equal([(new DateOnly(2025, 3, 3), new DateOnly(2025, 3, 4)), (new DateOnly(2025, 3, 6), new DateOnly(2025, 3, 12))], parts.Select(p => (p.From, p.To)));
        Assert.Equal(leave.Id, parts[0].Id);
        Assert.Equal([(parts[0].Id, first.Id, 2), (parts[1].Id, first.Id, 3), (parts[1].Id, second.Id, 4)], org.Data.LeaveAllocations.Select(a => (a.VacationId, a.WorkYearId, a.Days)));
        Assert.DoesNotContain(leave, org.Data.Vacations);
        PlannerValidation.Validate(org.Data);
        // 5 March lies outside 6–12, so nothing changes and the same part comes back alone.
        Assert.Same(parts[1], Assert.Single(LeaveEditing.RemoveDay(org.Data, parts[1], new DateOnly(2025, 3, 5))));
    }

    /// <summary>
    /// Splitting on the first day would leave an empty first part and is refused. Splitting at 8
    /// March gives 5 + 5 days: the first part takes 5 of the first year's 6 days, and the second
    /// takes the remaining 1 plus the 4 from the second year.
    /// </summary>
    [Fact]
    public void SplittingKeepsTheAllocationsAndRefusesTheFirstDay()
    {
        var (org, leave, first, second) = AllocatedLeave();

        Assert.Throws<InvalidDataException>(() => LeaveEditing.SplitAt(org.Data, leave, leave.From));
        var parts = LeaveEditing.SplitAt(org.Data, leave, new DateOnly(2025, 3, 8));

        Assert.Equal([2025, 2025], parts.Select(p => p.Year));
        Assert.Equal([(parts[0].Id, first.Id, 5), (parts[1].Id, first.Id, 1), (parts[1].Id, second.Id, 4)], org.Data.LeaveAllocations.Select(a => (a.VacationId, a.WorkYearId, a.Days)));
        PlannerValidation.Validate(org.Data);
    }

    /// <summary>
    /// Each case spoils one thing in data that has just passed validation. The cases are a parent
    /// loop through the bureau, a five-digit colour, a photo path leaving its folder, a Year other
    /// than the start year, an unknown manager, a sick leave reusing a vacation's Id, work years
    /// sharing 31 December, 4 days allocated to a 3-day leave, and a sick leave of an unknown
    /// person.
    /// </summary>
    [Theory]
    [InlineData("cycle")]
    [InlineData("colour")]
    [InlineData("photo")]
    [InlineData("year")]
    [InlineData("manager")]
    [InlineData("shared id")]
    [InlineData("work years overlap")]
    [InlineData("allocation too long")]
    [InlineData("sick leave of nobody")]
    public void ValidationRefusesBadData(string fault)
    {
        var org = new Org();
        var leave = org.Leave(org.Worker, "2027-07-01", "2027-07-03");
        PlannerValidation.Validate(org.Data);
        var year = new LeaveWorkYear { PersonId = org.Worker.Id, From = new(2027, 1, 1), To = new(2027, 12, 31) };
        Action spoil = fault switch
        {
            "cycle" => () => org.Root.ParentId = org.Btk.Id,
            "colour" => () => org.Worker.Color = "#12345",
            "photo" => () => org.Worker.Photo = "../фото.png",
            "year" => () => leave.Year = 2026,
            "manager" => () => org.Otk.ManagerId = Guid.NewGuid(),
            "shared id" => () => org.Data.SickLeaves.Add(new SickLeave { Id = leave.Id, PersonId = org.Worker.Id, From = leave.From, To = leave.To }),
            "work years overlap" => () => org.Data.WorkYears.AddRange([year, new LeaveWorkYear { PersonId = org.Worker.Id, From = new(2027, 12, 31), To = new(2028, 12, 30) }]),
            "allocation too long" => () => { org.Data.WorkYears.Add(year); org.Data.LeaveAllocations.Add(new LeaveAllocation { VacationId = leave.Id, WorkYearId = year.Id, Days = 4 }); },
            _ => () => org.Data.SickLeaves.Add(new SickLeave { PersonId = Guid.NewGuid(), From = leave.From, To = leave.To }),
        };

        spoil();

        Assert.Throws<InvalidDataException>(() => PlannerValidation.Validate(org.Data));
    }

    /// <summary>
    /// The director and deputy see every unit, the department head sees her department and its
    /// bureau, and bureau staff see only the bureau. The head may manage employees inside her
    /// subtree only. A worker may edit his own leave but not his bureau head's, while the bureau
    /// head may edit his.
    /// </summary>
    [Fact]
    public void AccessFollowsTheRoleAndTheDepartmentTree()
    {
        var org = new Org();
        var deputy = org.Person("Зайцев Кирилл", org.Ouk, EmployeeRole.DeputyDirector, "#6250D6");
        var bureauHead = org.Person("Ильина Мария", org.Btk, EmployeeRole.BureauManager, "#E34948");
        var all = org.Data.Departments.Select(d => d.Id).ToHashSet();

        Assert.Equal(all, AccessPolicy.VisibleDepartmentIds(org.Data, org.Director));
        Assert.Equal(all, AccessPolicy.VisibleDepartmentIds(org.Data, deputy));
        Assert.Equal(new HashSet<Guid> { org.Otk.Id, org.Btk.Id }, AccessPolicy.VisibleDepartmentIds(org.Data, org.Head));
        Assert.Equal([org.Btk.Id], AccessPolicy.VisibleDepartmentIds(org.Data, bureauHead));
        Assert.Equal([org.Btk.Id], AccessPolicy.VisibleDepartmentIds(org.Data, org.Worker));

        Assert.True(AccessPolicy.CanManageDepartments(deputy));
        Assert.False(AccessPolicy.CanManageDepartments(org.Head));
        Assert.True(AccessPolicy.CanManageEmployees(org.Data, org.Head, org.Btk.Id));
        Assert.False(AccessPolicy.CanManageEmployees(org.Data, org.Head, org.Ouk.Id));
        Assert.False(AccessPolicy.CanManageEmployees(org.Data, org.Worker, org.Btk.Id));
        Assert.True(AccessPolicy.CanSee(org.Data, org.Head, org.Worker));
        Assert.False(AccessPolicy.CanSee(org.Data, bureauHead, org.Head));
        Assert.True(AccessPolicy.CanEditVacation(org.Data, org.Worker, org.Worker));
        Assert.False(AccessPolicy.CanEditVacation(org.Data, org.Worker, bureauHead));
        Assert.True(AccessPolicy.CanEditVacation(org.Data, bureauHead, org.Worker));
    }

    /// <summary>
    /// The outsider's colour is the director's in lower case, so the comparison ignores case. The
    /// earlier employee keeps the colour and the later one moves to the nearest free one. The
    /// colour Next chose before the fix stays, and a second pass finds no clash.
    /// </summary>
    [Fact]
    public void ColourCollisionsMoveTheLaterEmployeeToTheNearestFreeColour()
    {
        var org = new Org();
        org.Outsider.Color = "#2a78d6";
        var next = org.Person("Зайцев Кирилл", org.Ouk, null, EmployeeColors.Next(org.Data.Employees.Select(e => e.Color)));

        Assert.True(EmployeeColors.ResolveCollisions(org.Data));

        Assert.Equal("#2A78D6", org.Director.Color);
        Assert.Equal("#4A94C9", org.Outsider.Color);
        Assert.Equal("#EDA100", next.Color);
        Assert.False(EmployeeColors.ResolveCollisions(org.Data));
        Assert.Equal("#FF0000", EmployeeColors.NearestAvailable("#FF0000", EmployeeColors.Palette));
        // Feeding each result back into the used list for 1024 calls yields 1024 distinct colours,
        // so Next keeps producing new ones.
        Assert.Equal(1000 + 24, Enumerable.Range(0, 1000 + 24).Aggregate(new List<string>(), (used, _) => { used.Add(EmployeeColors.Next(used)); return used; }).Distinct().Count());
    }

    /// <summary>
    /// The leaves run 1–10, 5–12 and 8–9 July, plus a director's sick leave on 12–13 July. That
    /// gives groups on 5–7 (2 people), 8–9 (3), 10 (2) and 12 (the worker and the sick director).
    /// 11 July has one person and no entry. With one person selected, an overlap still lists
    /// everyone in it. The top pair is head and worker for 6 days, with First the smaller Guid.
    /// </summary>
    [Fact]
    public void OverlapsFollowTheSelectionAndCountSickLeave()
    {
        var org = new Org();
        org.Leave(org.Head, "2027-07-01", "2027-07-10");
        org.Leave(org.Worker, "2027-07-05", "2027-07-12");
        org.Leave(org.Outsider, "2027-07-08", "2027-07-09");
        org.Data.SickLeaves.Add(new SickLeave { PersonId = org.Director.Id, From = new(2027, 7, 12), To = new(2027, 7, 13) });

        var everyone = AbsenceMath.Overlaps(org.Data, 2027);
        var pair = CalendarMath.Overlaps(org.Data.Vacations, 2027, new HashSet<Guid> { org.Head.Id, org.Outsider.Id });
        var focused = CalendarMath.Overlaps(org.Data.Vacations, 2027, new HashSet<Guid> { org.Outsider.Id });

        Assert.Equal([("07-05", "07-07", 2), ("07-08", "07-09", 3), ("07-10", "07-10", 2), ("07-12", "07-12", 2)], everyone.Select(o => (o.From.ToString("MM-dd"), o.To.ToString("MM-dd"), o.People.Count)));
        Assert.Equal(3, everyone[0].Days);
        Assert.Equal((new DateOnly(2027, 7, 8), 2), (Assert.Single(pair).From, pair[0].Days));
        Assert.Equal(3, Assert.Single(focused).People.Count);
        Assert.Equal((org.Head.Id < org.Worker.Id ? org.Head.Id : org.Worker.Id, 6), (CalendarMath.TopPairs(org.Data.Vacations, 2027)[0].First, CalendarMath.TopPairs(org.Data.Vacations, 2027)[0].Days));
        // Sick leaves of 1–3 and 2–4 January give 2 episodes but 4 days, because shared days are
        // counted once.
        Assert.Equal((2, 4), AbsenceMath.Statistics([new SickLeave { PersonId = org.Head.Id, From = new(2027, 1, 1), To = new(2027, 1, 3) }, new SickLeave { PersonId = org.Head.Id, From = new(2027, 1, 2), To = new(2027, 1, 4) }], org.Head.Id, new(2027, 1, 1), new(2027, 12, 31)));
    }
}
