/*
 * Records manual corrections to a person's annual or additional leave balance and checks that the
 * planner's absence and balance sections are consistent. AddAdjustment first runs Validate on the
 * whole data set, so it only adds to data that already passes every check. It then appends the
 * adjustment together with an audit entry that shares its timestamp. Validate throws
 * InvalidDataException on the first broken rule it finds.
 */
namespace ZenleNor.Core;

public static class BalanceRecords
{
    public static BalanceAdjustment AddAdjustment(PlannerData data, Guid personId, Guid? workYearId, LeaveType type, int days, string reason, Guid? actorId)
    {
        Validate(data);
        // The person must exist, and so must the actor if one is given. A given work year must
        // belong to that same person. The type must be annual or additional, days must be non-zero
        // and the reason must not be blank.
        if (!data.Employees.Any(p => p.Id == personId) || workYearId.HasValue && !data.WorkYears.Any(y => y.Id == workYearId.Value && y.PersonId == personId) || actorId.HasValue && !data.Employees.Any(p => p.Id == actorId.Value) || type is not (LeaveType.Annual or LeaveType.Additional) || days == 0 || string.IsNullOrWhiteSpace(reason))
            throw new InvalidDataException("Укажите сотрудника, рабочий год, тип, дни и причину корректировки.");
        var item = new BalanceAdjustment { PersonId = personId, WorkYearId = workYearId, Type = type, Days = days, Reason = reason.Trim(), ActorId = actorId };
        data.BalanceAdjustments.Add(item);
        // The "+0;-0" format always shows a sign, so 3 days prints as "+3" and -2 as "-2". A null
        // or unknown actor falls back to the fixed system name.
        data.Audit.Add(new AuditEntry { PersonId = personId, ActorId = actorId, ActorName = data.Employees.FirstOrDefault(p => p.Id == actorId)?.FullName ?? "Система", Action = "Корректировка отпускного остатка", At = item.At, Details = $"{days:+0;-0} дн. · {DisplayNames.For(type)} · {item.Reason}" });
        return item;
    }

    public static void Validate(PlannerData data)
    {
        // Null sections are rejected here, before any of the queries below enumerate them.
        if (data.SickLeaves is null || data.WorkYears is null || data.BalanceAdjustments is null || data.LeaveAllocations is null) throw new InvalidDataException("Отсутствуют разделы учёта отсутствий и остатков.");
        var people = data.Employees.Select(p => p.Id).ToHashSet();
        EnsureUniqueNonEmptyIds(data.SickLeaves.Select(s => s.Id));
        // Sick leave and vacation ids must also be unique across both lists combined.
        EnsureUniqueNonEmptyIds(data.SickLeaves.Select(s => s.Id).Concat(data.Vacations.Select(v => v.Id)));
        EnsureUniqueNonEmptyIds(data.WorkYears.Select(y => y.Id));
        EnsureUniqueNonEmptyIds(data.BalanceAdjustments.Select(a => a.Id));
        EnsureUniqueNonEmptyIds(data.LeaveAllocations.Select(a => a.Id));
        EnsureUniqueNonEmptyIds(data.Audit.Select(a => a.Id));
        if (data.Audit.Any(a => string.IsNullOrWhiteSpace(a.Action) || a.Details is null || a.ActorName is null)) throw new InvalidDataException("Некорректная запись истории.");
        // A null UpdatedAt falls back to CreatedAt and passes, so only a set UpdatedAt earlier
        // than creation fails.
        if (data.SickLeaves.Any(s => !people.Contains(s.PersonId) || s.From > s.To || s.Note is null || (s.UpdatedAt ?? s.CreatedAt) < s.CreatedAt)) throw new InvalidDataException("Некорректный больничный.");
        if (data.WorkYears.Any(y => !people.Contains(y.PersonId) || y.From > y.To || y.AnnualDays < 0 || y.AdditionalDays < 0)) throw new InvalidDataException("Некорректный рабочий год.");
        foreach (var group in data.WorkYears.GroupBy(y => y.PersonId))
        {
            var dates = group.OrderBy(y => y.From).ToArray();
            // Ranges are inclusive, so a year ending on Dec 31 and the next starting on Dec 31
            // counts as overlapping.
            for (var i = 1; i < dates.Length; i++) if (dates[i].From <= dates[i - 1].To) throw new InvalidDataException("Рабочие годы пересекаются.");
        }
        var years = data.WorkYears.ToDictionary(y => y.Id);
        if (data.BalanceAdjustments.Any(a => !people.Contains(a.PersonId) || a.Days == 0 || a.Type is not (LeaveType.Annual or LeaveType.Additional) || string.IsNullOrWhiteSpace(a.Reason) || a.WorkYearId is { } y && (!years.TryGetValue(y, out var year) || year.PersonId != a.PersonId))) throw new InvalidDataException("Некорректная корректировка остатка.");
        var vacations = data.Vacations.ToDictionary(v => v.Id);
        // Allocations may only point at non-archived annual or additional vacations of the same
        // person as the work year.
        if (data.LeaveAllocations.Any(a => a.Days <= 0 || !years.TryGetValue(a.WorkYearId, out var year) || !vacations.TryGetValue(a.VacationId, out var vacation) || vacation.PersonId != year.PersonId || vacation.IsArchived || vacation.Type is not (LeaveType.Annual or LeaveType.Additional))) throw new InvalidDataException("Некорректное распределение отпуска по рабочим годам.");
        // The allocations are summed as long to avoid overflow. The vacations[...] lookup cannot
        // miss, because the check above required every allocation's vacation to exist. The limit
        // is the inclusive length: Mar 1–Mar 14 gives 14 days.
        foreach (var group in data.LeaveAllocations.GroupBy(a => a.VacationId))
            if (group.Sum(a => (long)a.Days) > vacations[group.Key].To.DayNumber - vacations[group.Key].From.DayNumber + 1)
                throw new InvalidDataException("Распределено больше дней, чем длится отпуск.");
    }

    internal static void EnsureUniqueNonEmptyIds(IEnumerable<Guid> ids)
    {
        // The ids are materialized once so the sequence is only enumerated a single time.
        var items = ids.ToArray();
        if (items.Contains(Guid.Empty) || items.Distinct().Count() != items.Length) throw new InvalidDataException("Пустые или повторяющиеся идентификаторы учётных записей.");
    }
}
