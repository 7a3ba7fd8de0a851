/*
 * Turns sick leaves into calendar entries and counts sick leave for one person over a date range.
 * Overlaps adds the converted sick leaves to the vacations before handing them to
 * CalendarMath.Overlaps, so sick leaves take part in overlap detection as entries of type Other.
 */
namespace ZenleNor.Core;

public static class AbsenceMath
{
    public static Vacation AsCalendarEntry(SickLeave sick) => new()
    {
        Id = sick.Id, PersonId = sick.PersonId, From = sick.From, To = sick.To,
        Year = sick.From.Year, Type = LeaveType.Other, Note = "Больничный",
        IsArchived = sick.IsArchived
    };

    public static (int Count, int Days) Statistics(IEnumerable<SickLeave> source, Guid personId, DateOnly from, DateOnly to)
    {
        // Count includes every non-archived leave of the person that touches the inclusive range.
        // Days counts distinct days clipped to the range, so overlapping leaves are not counted
        // twice: leaves 1–5 and 4–8 with range 3–10 give Count 2 and Days 6 (days 3 to 8).
        var items = source.Where(s => !s.IsArchived && s.PersonId == personId && s.From <= to && s.To >= from).ToArray();
        var days = new HashSet<int>();
        foreach (var s in items)
            for (var d = Math.Max(s.From.DayNumber, from.DayNumber); d <= Math.Min(s.To.DayNumber, to.DayNumber); d++) days.Add(d);
        return (items.Length, days.Count);
    }

    public static bool IntersectsVacation(PlannerData data, Guid personId, DateOnly from, DateOnly to)
        => data.Vacations.Any(v => !v.IsArchived && v.PersonId == personId && v.From <= to && v.To >= from);

    public static IReadOnlyList<OverlapPeriod> Overlaps(PlannerData data, int year, IReadOnlySet<Guid>? selection = null)
        => CalendarMath.Overlaps(data.Vacations.Concat(data.SickLeaves.Select(AsCalendarEntry)), year, selection);
}
