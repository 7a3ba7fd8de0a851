/*
 * Computes a person's leave balance per work year. Years merges stored work years with synthesized
 * one-year spans that fill the gaps from the hire date, and MaterializeYears writes those spans
 * back into the data. Calculate builds one line per year for annual and additional leave, spreads
 * each leave's days over those lines, and adds a line without a work year for person-level
 * adjustments and for days that fit nowhere. It then attaches warnings about the result.
 */
namespace ZenleNor.Core;

/// <summary>
/// A null WorkYearId with null From and To marks the catch-all line for adjustments and days not
/// placed in any work year.
/// </summary>
public sealed record BalanceLine(Guid? WorkYearId, DateOnly? From, DateOnly? To, LeaveType Type, int Entitlement, int Adjustment, int Used, int Planned)
{
    /// <summary>
    /// Counts only Used days, while AfterPlan also subtracts Planned days, which is the headroom
    /// the allocator fills.
    /// </summary>
    public int Remaining => Entitlement + Adjustment - Used;
    public int AfterPlan => Remaining - Planned;
}
public sealed record BalanceResult(IReadOnlyList<BalanceLine> Lines, int UnallocatedUsed, int UnallocatedPlanned, IReadOnlyList<string> Warnings);
public static class LeaveBalance
{
    /// <summary>
    /// Returns the stored years when there is no hire date; otherwise it walks a cursor forward to
    /// cover the span from the hire date through the given date.
    /// </summary>
    public static IReadOnlyList<LeaveWorkYear> Years(PlannerData data, Employee person, DateOnly through)
    {
        var years = data.WorkYears.Where(y => y.PersonId == person.Id).OrderBy(y => y.From).ToList();
        if (person.HireDate is null) return years;
        var cursor = person.HireDate.Value;
        while (cursor <= through)
        {
            var existing = years.FirstOrDefault(y => y.From <= cursor && y.To >= cursor);
            // A stored year that covers the cursor is skipped past, and an open-ended one ends the
            // walk.
            if (existing is not null) { if (existing.To == DateOnly.MaxValue) break; cursor = existing.To.AddDays(1); continue; }
            // A cursor in year 9999 gets an open end, because adding a year would overflow.
            // Otherwise the span is one year long, so 2023-03-15 gives 2023-03-14 of the next
            // year.
            var to = cursor.Year == 9999 ? DateOnly.MaxValue : cursor.AddYears(1).AddDays(-1);
            var next = years.Where(y => y.From > cursor).OrderBy(y => y.From).FirstOrDefault();
            // The span is cut short before the next stored year, so a year stored from 2023-10-01
            // ends the span at 2023-09-30.
            if (next is not null && next.From <= to) to = next.From.AddDays(-1);
            // The Id is derived from the person and start date, so repeated calls give the same Id
            // for the same span.
            var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{person.Id}/work-year/{cursor:yyyy-MM-dd}"));
            years.Add(new LeaveWorkYear { Id = new Guid(hash.AsSpan(0, 16)), PersonId = person.Id, From = cursor, To = to, AnnualDays = person.AnnualLeaveDays, AdditionalDays = person.AdditionalLeaveDays });
            if (to == DateOnly.MaxValue) break;
            cursor = to.AddDays(1);
        }
        return years.OrderBy(y => y.From).ToArray();
    }
    public static void MaterializeYears(PlannerData data, Employee person, DateOnly through)
    { foreach (var year in Years(data, person, through)) if (!data.WorkYears.Any(y => y.Id == year.Id)) data.WorkYears.Add(year); }
    public static BalanceResult Calculate(PlannerData data, Employee person, DateOnly asOf)
    {
        // Years that start after asOf are dropped.
        var years = Years(data, person, asOf).Where(y => y.From <= asOf).ToArray();
        var lines = new List<BalanceLine>(); var warnings = new List<string>(); int usedOutside = 0, plannedOutside = 0;
        foreach (var type in new[] { LeaveType.Annual, LeaveType.Additional })
        {
            var typeLines = years.Select(y => new BalanceLine(y.Id, y.From, y.To, type, type == LeaveType.Annual ? y.AnnualDays : y.AdditionalDays, data.BalanceAdjustments.Where(a => a.WorkYearId == y.Id && a.Type == type).Sum(a => a.Days), 0, 0)).ToList();
            // Used leave is placed before planned leave, so actual days claim balance first.
            var leaves = data.Vacations.Where(v => v.PersonId == person.Id && !v.IsArchived && v.Type == type && v.From <= asOf).OrderBy(v => v.Status == LeaveStatus.Used ? 0 : 1).ThenBy(v => v.From).ThenBy(v => v.Id).ToArray();
            int usedOut = 0, plannedOut = 0;
            foreach (var leave in leaves)
            {
                // Counts both ends, so a leave from the 1st to the 5th is 5 days.
                int remaining = leave.To.DayNumber - leave.From.DayNumber + 1;
                Action<int, int> allocate = (index, days) => { var l = typeLines[index]; typeLines[index] = leave.Status == LeaveStatus.Used ? l with { Used = l.Used + days } : l with { Planned = l.Planned + days }; };
                foreach (var a in data.LeaveAllocations.Where(a => a.VacationId == leave.Id))
                {
                    int index = typeLines.FindIndex(l => l.WorkYearId == a.WorkYearId);
                    // Explicit allocations to years outside the list are ignored and leave
                    // remaining unchanged.
                    if (index >= 0) { allocate(index, a.Days); remaining -= a.Days; }
                }
                for (int i = 0; i < typeLines.Count && remaining > 0; i++)
                {
                    if (typeLines[i].From > leave.From) continue;
                    // Fills only the free headroom. With 5 days left and AfterPlan 3, it takes 3
                    // here and carries 2 to the next year.
                    int days = Math.Min(remaining, Math.Max(0, typeLines[i].AfterPlan));
                    allocate(i, days); remaining -= days;
                }
                // Days still left after all years go to the catch-all totals.
                if (leave.Status == LeaveStatus.Used) { usedOut += remaining; usedOutside += remaining; } else { plannedOut += remaining; plannedOutside += remaining; }
            }
            lines.AddRange(typeLines);
            int adjustment = data.BalanceAdjustments.Where(a => a.PersonId == person.Id && a.WorkYearId is null && a.Type == type).Sum(a => a.Days);
            // Adjustments without a work year come from the person filter here, not from the year
            // lines.
            if (adjustment != 0 || usedOut + plannedOut > 0) lines.Add(new BalanceLine(null, null, null, type, 0, adjustment, usedOut, plannedOut));
        }
        if (person.HireDate is null) warnings.Add("Не указана дата приёма: автоматическое формирование рабочих лет невозможно.");
        if (lines.Any(l => l.WorkYearId is null)) warnings.Add("Есть начальные остатки без установленного рабочего года; уточните происхождение корректировкой.");
        if (usedOutside + plannedOutside > 0) warnings.Add($"Не распределено по доступным рабочим годам: факт {usedOutside}, план {plannedOutside} дн.");
        // Flags positive remainders in years that ended more than two years before asOf. The year
        // guard keeps AddYears from going below year 1.
        if (lines.Any(l => l.To is not null && l.To < asOf.AddYears(asOf.Year > 2 ? -2 : 0) && l.Remaining > 0)) warnings.Add("Накоплены остатки давних рабочих лет: проверьте сроки предоставления отпуска.");
        if (lines.Any(l => l.AfterPlan < 0)) warnings.Add("Есть превышение остатка рабочего года.");
        return new BalanceResult(lines, usedOutside, plannedOutside, warnings);
    }
}
