/*
 * Turns planner data into a titled table of string cells for one year. The kind number picks the
 * table: 1 lists employees, 2 sick leaves, 3 work-year balances at year end, and any other value
 * gives the vacation schedule. Every table uses the same employee set, filtered by people and
 * sorted by name, and records of other employees are left out.
 */
using System.Linq;

namespace ZenleNor.Core;

public sealed record PlannerReport(string Title, string[] Headers, IReadOnlyList<string[]> Rows);

public static class PlannerReports
{
    // Архивные отпуска и больничные в отчёты не попадают.
    // people — тот же набор после фильтра подразделения/сотрудника, что и на вкладке; null — все сотрудники.
    public static PlannerReport Build(PlannerData data, int year, int kind, IReadOnlySet<Guid>? people = null)
    {
        var employees = data.Employees.Where(e => people is null || people.Contains(e.Id)).OrderBy(e => e.FullName).ToArray();
        // ToDictionary throws if two employees share an Id.
        var employeesById = employees.ToDictionary(e => e.Id);
        string DepartmentName(Employee p) => data.Departments.FirstOrDefault(d => d.Id == p.DepartmentId)?.Name ?? "";

        if (kind == 1)
            return new("Сотрудники", ["ФИО", "Должность", "Подразделение", "Приём", "Мобильный", "Внутренний"],
                employees.Select(e => new[] { e.FullName, e.Position, DepartmentName(e), e.HireDate?.ToString("dd.MM.yyyy") ?? "", e.MobilePhone, e.InternalPhone }).ToArray());
        if (kind == 2)
            return new($"Больничные {year}", ["ФИО", "Подразделение", "Начало", "Окончание", "Дней в периоде", "Примечание"],
                data.SickLeaves.Where(s => employeesById.ContainsKey(s.PersonId) && !s.IsArchived && s.From.Year <= year && s.To.Year >= year)
                    .OrderBy(s => s.From).Select(s => new[] { employeesById[s.PersonId].FullName, DepartmentName(employeesById[s.PersonId]), s.From.ToString("dd.MM.yyyy"), s.To.ToString("dd.MM.yyyy"), CalendarMath.DaysInYear(AbsenceMath.AsCalendarEntry(s), year).Count().ToString(), s.Note }).ToArray());
        if (kind == 3)
            // Остатки считаются движком балансов по рабочим годам на 31 декабря года.
            return new($"Остатки на 31.12.{year}", ["ФИО", "Подразделение", "Рабочий год", "Тип", "Норма", "Корректировка", "Факт", "План", "Остаток", "После плана", "Проверка"],
                employees.SelectMany(e =>
                {
                    var b = LeaveBalance.Calculate(data, e, new(year, 12, 31));
                    // A line without a work year gets a placeholder instead of dates, and each row
                    // of one employee repeats all of that balance's warnings.
                    return b.Lines.Select(l => new[] { e.FullName, DepartmentName(e), l.From is null ? "Источник не установлен" : $"{l.From:dd.MM.yyyy} — {l.To:dd.MM.yyyy}", DisplayNames.For(l.Type), l.Entitlement.ToString(), l.Adjustment.ToString(), l.Used.ToString(), l.Planned.ToString(), l.Remaining.ToString(), l.AfterPlan.ToString(), string.Join("; ", b.Warnings) });
                }).ToArray());
        return new($"График отпусков {year}", ["ФИО", "Подразделение", "Начало", "Окончание", "Дней в году", "Тип", "Состояние", "Примечание"],
            data.Vacations.Where(v => employeesById.ContainsKey(v.PersonId) && !v.IsArchived && v.From.Year <= year && v.To.Year >= year)
                .OrderBy(v => DepartmentName(employeesById[v.PersonId])).ThenBy(v => employeesById[v.PersonId].FullName).ThenBy(v => v.From)
                .Select(v => new[] { employeesById[v.PersonId].FullName, DepartmentName(employeesById[v.PersonId]), v.From.ToString("dd.MM.yyyy"), v.To.ToString("dd.MM.yyyy"), CalendarMath.DaysInYear(v, year).Count().ToString(), DisplayNames.For(v.Type), DisplayNames.For(v.Status), v.Note }).ToArray());
    }
}
