/*
 * Edits a stored vacation by replacing it in data.Vacations with fragments, either with one day
 * cut out or split in two at a date. Its work-year allocations in data.LeaveAllocations are
 * carried over to the fragments by day offset. RemoveDay and SplitAt both end in ReplaceSegments,
 * which changes both lists in place. AllocateOldestFirst separately adds allocations for a
 * vacation, taking days from the earliest work years first out of what the balance leaves after
 * the plan.
 */
namespace ZenleNor.Core;
using System.Linq;

// Старый отпуск окончательно удаляется, вместо него сохраняются его фрагменты.
public static class LeaveEditing
{
    public static IReadOnlyList<Vacation> RemoveDay(PlannerData data, Vacation leave, DateOnly day)
    {
        if (!CalendarMath.Contains(leave, day)) return [leave]; // День вне отпуска — данные не меняются
        var segments = CalendarMath.RemoveDay(leave, day);
        ReplaceSegments(data, leave, segments);
        return segments;
    }


    public static IReadOnlyList<Vacation> SplitAt(PlannerData data, Vacation leave, DateOnly startOfSecond)
    {
        // Valid dates run from the second day to the last day inclusive, so both parts get at
        // least one day; splitting 1–10 March at 5 March gives 1–4 and 5–10.
        if (startOfSecond <= leave.From || startOfSecond > leave.To) throw new InvalidDataException("Дата разделения должна быть внутри отпуска, после первого дня.");

        Vacation Part(DateOnly from, DateOnly to, Guid id) => new()
        {
            Id = id, PersonId = leave.PersonId, From = from, To = to,
            Year = from.Year, Type = leave.Type, Status = leave.Status,
            Note = leave.Note, IsArchived = leave.IsArchived,
        };
        // The first part reuses the original Id and the second gets a new one.
        var result = new[]
        {
            Part(leave.From, startOfSecond.AddDays(-1), leave.Id),
            Part(startOfSecond, leave.To, Guid.NewGuid()),
        };
        ReplaceSegments(data, leave, result);
        return result;
    }


    // Распределение исходного отпуска по рабочим годам переносится на фрагменты
    // по смещению дней от начала отпуска; дни вне фрагментов не переносятся.
    private static void ReplaceSegments(PlannerData data, Vacation leave, IReadOnlyList<Vacation> segments)
    {
        // Allocations are laid end to end, in order of work-year start, as consecutive day offsets
        // from the leave's first day; Single throws if a referenced work year is missing or
        // duplicated.
        var existing = data.LeaveAllocations.Where(a => a.VacationId == leave.Id)
            .OrderBy(a => data.WorkYears.Single(y => y.Id == a.WorkYearId).From).ToArray();
        data.LeaveAllocations.RemoveAll(a => a.VacationId == leave.Id);
        var position = 0;
        foreach (var piece in existing)
        {
            // Example: pieces of 3 days (year A) and 7 days (year B) on 1–10 March, split at 5
            // March into offsets 0–3 and 4–9. A covers 0–2 and gives 3 days to the first part; B
            // covers 3–9 and gives 1 day to the first part and 6 to the second.
            var pieceEnd = position + piece.Days - 1;
            foreach (var segment in segments)
            {
                var offsetFrom = segment.From.DayNumber - leave.From.DayNumber;
                var offsetTo = segment.To.DayNumber - leave.From.DayNumber;
                var overlap = Math.Max(0, Math.Min(pieceEnd, offsetTo) - Math.Max(position, offsetFrom) + 1);
                if (overlap > 0) data.LeaveAllocations.Add(new() { VacationId = segment.Id, WorkYearId = piece.WorkYearId, Days = overlap });
            }
            position += piece.Days;
        }
        // Remove matches by reference, so leave must be the instance held in the list; the
        // fragments are appended at the end.
        data.Vacations.Remove(leave);
        data.Vacations.AddRange(segments);
    }


    // Дни отпуска распределяются по рабочим годам начиная с самого раннего,
    // по остатку после плана, посчитанному без самого отпуска.
    public static void AllocateOldestFirst(PlannerData data, Employee person, Vacation leave)
    {
        // Only live annual or additional leave takes days from work years.
        if (leave.IsArchived || leave.Type is not (LeaveType.Annual or LeaveType.Additional)) return;
        LeaveBalance.MaterializeYears(data, person, leave.From);
        // The leave is taken out so the balance does not count it against itself, and the finally
        // block puts it back at the same index even if Calculate throws.
        var index = data.Vacations.IndexOf(leave);
        if (index >= 0) data.Vacations.RemoveAt(index);
        BalanceResult balance;
        try { balance = LeaveBalance.Calculate(data, person, leave.From); }
        finally { if (index >= 0) data.Vacations.Insert(index, leave); }
        var remaining = leave.To.DayNumber - leave.From.DayNumber + 1;
        foreach (var line in balance.Lines.Where(l => l.Type == leave.Type && l.WorkYearId is not null).OrderBy(l => l.From))
        {
            // A negative AfterPlan counts as zero, and days that no line can cover stay
            // unallocated.
            var amount = Math.Min(remaining, Math.Max(0, line.AfterPlan));
            if (amount > 0) data.LeaveAllocations.Add(new() { VacationId = leave.Id, WorkYearId = line.WorkYearId!.Value, Days = amount });
            remaining -= amount;
            if (remaining == 0) return;
        }
    }
}
