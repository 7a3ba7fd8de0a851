/*
 * Reads a Word .docx package, takes the first table in its document.xml, and turns it into planner
 * data under a fixed tree of quality-service departments and bureaus. Rows whose first cell is not
 * a number act as section headers that switch the department for the employee rows after them. A
 * header for one of four sibling departments stops reading. Each numbered row becomes an employee,
 * with a role guessed from the position text and vacations parsed from the fourth cell. Doubtful
 * readings become warnings, while unparseable ones throw InvalidDataException. The result is
 * validated and returned with its warnings.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace ZenleNor.Core;

public static class QualityScheduleImporter
{
    /// <summary>
    /// WordprocessingML elements are namespace-qualified, so every lookup such as Word + "tbl"
    /// needs this prefix.
    /// </summary>
    private static readonly XNamespace Word = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    /// <summary>
    /// Matches one "from ... по ... to" pair with an optional "г." after the first date, e.g.
    /// "01.07.2026 г. по 14.07.2026" gives from=01.07.2026, to=14.07.2026.
    /// </summary>
    private static readonly Regex Period = new(@"(?<from>\d{1,2}\.\d{1,2}\.\d{2,4})\s*(?:г\.?)?\s*по\s*(?<to>\d{1,2}\.\d{1,2}\.\d{2,4})", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// The digit lookarounds keep a date from being found inside a longer digit run. The pattern is
    /// used only to count every date in the cell.
    /// </summary>
    private static readonly Regex Date = new(@"(?<!\d)\d{1,2}\.\d{1,2}\.\d{2,4}(?!\d)", RegexOptions.Compiled);
    /// <summary>
    /// Captures a day count written before a Russian day word, e.g. "14 дней" yields 14.
    /// </summary>
    private static readonly Regex DaysInNotes = new(@"(\d+)\s*(?:дней|дня|день|дн\.)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    public static QualityScheduleImport Import(string filePath)
    {
        // The sharing flags let the file be opened while another process still holds it open for
        // writing or deletion.
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        var entry = archive.GetEntry("word/document.xml") ?? throw new InvalidDataException("В документе нет таблицы графика отпусков.");
        // Length is the uncompressed size. Together with MaxCharactersInDocument, it caps what
        // gets loaded into memory.
        if (entry.Length > 8_000_000) throw new InvalidDataException("Таблица графика слишком велика.");

        using var xmlStream = entry.Open();
        // DTDs are prohibited and no resolver is set, so no external resources are loaded during
        // parsing.
        using var reader = XmlReader.Create(xmlStream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 8_000_000 });
        var document = XDocument.Load(reader);
        // Only the first table in the body is read.
        var table = document.Descendants(Word + "tbl").FirstOrDefault() ?? throw new InvalidDataException("Не найдена таблица сотрудников.");
        var data = new PlannerData();
        var warnings = new List<string>();

        // Builds the fixed tree: the root has order 0, five departments sit under it with orders
        // 1–5, and the five bureaus below sit under ОТК with orders 1–5. The case-insensitive keys
        // are what header rows are matched against.
        var service = AddDepartment(data, OrganizationStructure.RootName, DepartmentType.Enterprise, null, 0);
        var otk = AddDepartment(data, "ОТК", DepartmentType.Department, service.Id, 1);
        var directDepartments = new Dictionary<string, Department>(StringComparer.OrdinalIgnoreCase)
        {
            ["ОТК"] = otk,
            ["ОУК"] = AddDepartment(data, "ОУК", DepartmentType.Department, service.Id, 2),
            ["ИЛ"] = AddDepartment(data, "ИЛ", DepartmentType.Department, service.Id, 3),
            ["ОГМетр"] = AddDepartment(data, "ОГМетр", DepartmentType.Department, service.Id, 4),
            ["ОНиРР"] = AddDepartment(data, "ОНиРР", DepartmentType.Department, service.Id, 5)
        };
        foreach (var (name, index) in new[] { "БТК-1", "БТК-2", "БТК-3", "БТК-4", "БВК" }.Select((name, index) => (name, index)))
            directDepartments[name] = AddDepartment(data, name, DepartmentType.Bureau, otk.Id, index + 1);

        // Employees listed before any recognised header are placed in the root.
        var currentDepartment = service;
        var employeeCount = 0;
        foreach (var row in table.Elements(Word + "tr"))
        {
            // A cell's text is the concatenation of all its w:t runs, so text split across
            // formatting runs is rejoined.
            var cells = row.Elements(Word + "tc").Select(cell => string.Concat(cell.Descendants(Word + "t").Select(t => t.Value)).Trim()).ToArray();
            var label = string.Join(" ", cells).Trim();
            if (cells.Length == 0) continue;

            // A first cell like "3" or "3." marks an employee row; anything else is treated as a
            // header.
            if (!Regex.IsMatch(cells[0], @"^\s*\d+\.?\s*$"))
            {
                // Longer names are tried first, so a label naming both a bureau and ОТК selects
                // the bureau. The boundaries exclude letters, digits and hyphens, so "БТК-1" does
                // not match inside "БТК-12".
                var department = directDepartments
                    .Keys
                    .OrderByDescending(k => k.Length)
                    .FirstOrDefault(k => Regex.IsMatch(label, @"(?<![\p{L}\d-])" + Regex.Escape(k) + @"(?![\p{L}\d-])", RegexOptions.IgnoreCase));
                // A header naming no known unit is skipped and leaves the current department
                // unchanged.
                if (department is null) continue;
                // The first header for any of these four departments ends the table scan, so only
                // the root, ОТК and its bureaus ever receive employees.
                if (department is "ОУК" or "ИЛ" or "ОГМетр" or "ОНиРР") break;
                currentDepartment = directDepartments[department];
                continue;
            }

            // The reported number is the 1-based employee index, not the table row.
            if (cells.Length < 4) throw new InvalidDataException($"Строка {employeeCount + 1}: недостаточно ячеек.");
            var fullName = cells[1].Trim();
            if (fullName.Length < 5) throw new InvalidDataException($"Строка {employeeCount + 1}: отсутствует ФИО.");
            var position = cells[2].Trim();
            var employee = new Employee
            {
                FullName = fullName,
                Position = position,
                DepartmentId = currentDepartment.Id,
                Color = EmployeeColors.Next(data.Employees.Select(e => e.Color)),
                Notes = cells.ElementAtOrDefault(4) ?? "",
                AdditionalLeaveDays = (cells.ElementAtOrDefault(4) ?? "").Contains("группе инвалидности", StringComparison.OrdinalIgnoreCase) ? 1 : 0
            };
            // The checks run in this order and the first match sets the role.
            if (position.Contains("Зам. директора", StringComparison.OrdinalIgnoreCase)) employee.ManagementRole = EmployeeRole.DeputyDirector;
            else if (position.Contains("Директор по качеству", StringComparison.OrdinalIgnoreCase)) employee.ManagementRole = EmployeeRole.Director;
            else if (position.Contains("Начальник БТК", StringComparison.OrdinalIgnoreCase) || position.Contains("Начальник БВК", StringComparison.OrdinalIgnoreCase)) employee.ManagementRole = EmployeeRole.BureauManager;
            data.Employees.Add(employee);
            employeeCount++;
            if (employee.ManagementRole == EmployeeRole.Director) service.ManagerId = employee.Id;
            // A bureau head manages whichever department the last header selected, and a later
            // match overwrites an earlier one.
            if (employee.ManagementRole == EmployeeRole.BureauManager) currentDepartment.ManagerId = employee.Id;
            // "Зам." is excluded so that a deputy head of ОТК does not replace the head as its
            // manager.
            if (position.Contains("Начальник ОТК", StringComparison.OrdinalIgnoreCase) && !position.Contains("Зам.", StringComparison.OrdinalIgnoreCase))
                otk.ManagerId = employee.Id;

            AddVacations(data, employee, cells[3], warnings);
        }

        if (employeeCount == 0) throw new InvalidDataException("В документе не найдено ни одного сотрудника.");
        PlannerValidation.Validate(data);
        return new QualityScheduleImport(data, warnings);
    }

    private static Department AddDepartment(PlannerData data, string name, DepartmentType type, Guid? parentId, int order)
    {
        var department = new Department { Name = name, Type = type, ParentId = parentId, Order = order };
        data.Departments.Add(department);
        return department;
    }

    /// <summary>
    /// A blank dates cell only warns, so the employee is kept without vacations.
    /// </summary>
    private static void AddVacations(PlannerData data, Employee employee, string text, List<string> warnings)
    {
        if (string.IsNullOrWhiteSpace(text)) { warnings.Add(employee.FullName + ": даты отпуска в документе не указаны."); return; }

        // Опечатка «2027» встречается как «202г.7»; год устанавливается однозначно.
        var normalized = Regex.Replace(text, @"202\s*г\.\s*7", "2027", RegexOptions.IgnoreCase);
        // The warning is added only when the typo replacement actually changed the text.
        if (!string.Equals(normalized, text, StringComparison.Ordinal)) warnings.Add(employee.FullName + ": опечатка года «202г.7» прочитана как 2027.");
        var periods = Period.Matches(normalized);
        var dates = Date.Matches(normalized);
        // Every date must belong to a period: "01.07.2026 по 14.07.2026, 03.08.2026" has 1 period
        // and 3 dates, 3 ≠ 2, so it throws.
        if (periods.Count == 0 || dates.Count != periods.Count * 2)
            throw new InvalidDataException("Не удалось однозначно разобрать даты для " + employee.FullName + ": " + text);

        var calendarDays = new List<int>();
        foreach (Match match in periods)
        {
            var from = ParseDate(match.Groups["from"].Value, employee.FullName, warnings);
            var to = ParseDate(match.Groups["to"].Value, employee.FullName, warnings);
            if (from > to) throw new InvalidDataException("Начало отпуска позже окончания: " + employee.FullName + ", " + match.Value);
            // The bounds are inclusive, so two periods of the same employee sharing even one day
            // are rejected.
            if (data.Vacations.Any(v => v.PersonId == employee.Id && from <= v.To && to >= v.From))
                throw new InvalidDataException("Пересекающиеся интервалы одного сотрудника: " + employee.FullName + ", " + match.Value);
            data.Vacations.Add(new Vacation { PersonId = employee.Id, From = from, To = to, Year = from.Year });
            // The count is inclusive: 01.07 to 14.07 gives 14 days.
            calendarDays.Add(to.DayNumber - from.DayNumber + 1);
        }

        var accountedDays = DaysInNotes.Matches(employee.Notes).Select(m => int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        // The check runs only when the notes give at least one count per period. The first counts
        // are then compared in order with the date lengths, e.g. a note of "14 дней" against
        // 01.07–15.07 (15 days) only adds a warning.
        if (accountedDays.Length >= periods.Count && !accountedDays.Take(periods.Count).SequenceEqual(calendarDays))
            warnings.Add($"{employee.FullName}: в примечании по периодам {string.Join(" + ", accountedDays.Take(periods.Count))} дн., по датам {string.Join(" + ", calendarDays)} календарных дн. Сохранены даты и исходное примечание.");
    }

    private static DateOnly ParseDate(string value, string person, List<string> warnings)
    {
        // The Period pattern guarantees three dot-separated numeric parts.
        var parts = value.Split('.');
        var year = int.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture);
        // Only a two-digit "27" is expanded. Other two-digit years fall below 2020 and throw, e.g.
        // "5.7.26".
        if (year == 27) { year = 2027; warnings.Add(person + ": год «27» прочитан как 2027 (" + value + ")."); }
        if (year is < 2020 or > 2100) throw new InvalidDataException("Неизвестный год в отпуске " + person + ": " + value);
        // Padding turns "5.7.2027" into "05.07.2027" for the exact format. Impossible dates such
        // as 31.02 fail and throw.
        if (!DateOnly.TryParseExact($"{parts[0].PadLeft(2, '0')}.{parts[1].PadLeft(2, '0')}.{year}", "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var result))
            throw new InvalidDataException("Некорректная дата отпуска " + person + ": " + value);
        return result;
    }
}
