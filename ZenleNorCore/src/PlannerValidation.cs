/*
 * Checks loaded planner data and throws on the first problem it finds. A file version newer than
 * PlannerData.CurrentVersion raises FutureVersionException, an IOException; every other failure
 * raises InvalidDataException. The checks run in this order: version, required sections,
 * departments and their parent chains, employees, department managers, vacations, and finally
 * BalanceRecords.Validate. Later checks rely on earlier ones, because they look up the department
 * dictionary and the employee id set built from data that has already passed.
 */
namespace ZenleNor.Core;

public sealed class FutureVersionException(int version) : IOException(
    $"Файл создан в более новой версии ({version}). Обновите приложение.");

public static class PlannerValidation
{
    public static void Validate(PlannerData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (data.Meta is null || data.Meta.Version < 0)
            throw new InvalidDataException("Версия файла некорректна.");
        if (data.Meta.Version > PlannerData.CurrentVersion)
            throw new FutureVersionException(data.Meta.Version);
        if (data.Departments is null || data.Employees is null || data.Vacations is null || data.Audit is null)
            throw new InvalidDataException("В файле отсутствуют обязательные разделы.");
        // Duplicate ids show up when the distinct count differs from the total. This check must
        // pass before ToDictionary, which would throw on a duplicate key.
        if (data.Departments.Any(d => d.Id == Guid.Empty || string.IsNullOrWhiteSpace(d.Name) || !Enum.IsDefined(d.Type)) ||
            data.Departments.Select(d => d.Id).Distinct().Count() != data.Departments.Count)
            throw new InvalidDataException("Повторяющиеся или некорректные подразделения.");

        var departments = data.Departments.ToDictionary(d => d.Id);
        foreach (var department in data.Departments)
        {
            var seen = new HashSet<Guid> { department.Id }; var current = department;
            // Walks each department up to its root. A repeated id means a cycle: for A→B→A, seen
            // holds A, then B is added, then adding A fails. A parent id that is not in the file
            // fails too.
            while (current.ParentId is Guid parent)
                if (!seen.Add(parent) || !departments.TryGetValue(parent, out current!))
                    throw new InvalidDataException("Циклическая или отсутствующая связь подразделений.");
        }

        if (data.Employees.Any(e => e.Id == Guid.Empty || string.IsNullOrWhiteSpace(e.FullName) ||
            !departments.ContainsKey(e.DepartmentId) || e.MobilePhone is null || e.InternalPhone is null ||
            e.AnnualLeaveDays < 0 || e.AdditionalLeaveDays < 0 ||
            !IsColor(e.Color) || !IsPortablePhoto(e.Photo) ||
            e.ManagementRole is { } role && !Enum.IsDefined(role)) ||
            data.Employees.Select(e => e.Id).Distinct().Count() != data.Employees.Count)
            throw new InvalidDataException("Некорректный сотрудник.");

        var people = data.Employees.Select(e => e.Id).ToHashSet();
        if (data.Departments.Any(d => d.ManagerId is { } id && !people.Contains(id)))
            throw new InvalidDataException("Руководитель подразделения не найден.");

        if (data.Vacations.Any(v => v.Id == Guid.Empty || !people.Contains(v.PersonId) || v.From > v.To ||
            v.Year != v.From.Year || v.Note is null || !Enum.IsDefined(v.Type) || !Enum.IsDefined(v.Status)) ||
            data.Vacations.Select(v => v.Id).Distinct().Count() != data.Vacations.Count)
            throw new InvalidDataException("Некорректный отпуск.");

        BalanceRecords.Validate(data);
    }

    /// <summary>
    /// Null means there is no photo and is valid. Otherwise the path must be relative, contain no
    /// colon, and have no ".", ".." or empty segments, so "photos/a.jpg" passes while "../a.jpg",
    /// "a//b.jpg" and "dir/" fail.
    /// </summary>
    public static bool IsPortablePhoto(string? path) => path is null || (
        !string.IsNullOrWhiteSpace(path) && !Path.IsPathRooted(path) && !path.Contains(':') &&
        !path.Split('/', '\\').Any(part => part is "." or ".." or ""));

    /// <summary>
    /// Only a '#' followed by exactly six hex digits of either case passes, so "#1A2b3C" is
    /// accepted and "#FFF" is not.
    /// </summary>
    public static bool IsColor(string? color) => color is { Length: 7 } &&
        color[0] == '#' && color[1..].All(Uri.IsHexDigit);
}
