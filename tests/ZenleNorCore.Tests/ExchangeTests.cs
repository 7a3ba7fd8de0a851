/*
 * Exercises the exchange paths of the core library: a Word schedule built in memory is read by
 * QualityScheduleImporter, department leaders are consolidated and then restored, a spreadsheet
 * export is reopened as a zip and its XML checked, DataMerger joins two data sets under a conflict
 * filter, and PlannerReports builds each report kind. Tests that need files get their own
 * TempDirectory, which is deleted on dispose. The others build a fresh Org, so no test sees
 * another's data.
 */
using System.IO.Compression;
using System.Xml.Linq;
using ZenleNor.Core;

namespace ZenleNorCore.Tests;

public class ExchangeTests
{
    /// <summary>
    /// Main WordprocessingML namespace; every element WriteSchedule emits is placed in it.
    /// </summary>
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    /// <summary>
    /// Writes a minimal .docx holding only word/document.xml with one table. Each row array becomes
    /// a table row, and each string becomes a cell with one paragraph, one run and one text node.
    /// In these tests a one-cell row names the unit that the rows below it belong to.
    /// </summary>
    private static void WriteSchedule(string path, params string[][] rows)
    {
        // The entry stream is declared after the archive, so it is disposed first and its content
        // is complete before the archive writes its directory.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using var stream = zip.CreateEntry("word/document.xml").Open();
        new XDocument(new XElement(W + "document", new XElement(W + "body", new XElement(W + "tbl",
            rows.Select(row => new XElement(W + "tr", row.Select(cell => new XElement(W + "tc", new XElement(W + "p", new XElement(W + "r", new XElement(W + "t", cell))))))))))).Save(stream);
    }

    /// <summary>
    /// The ОУК row is not among the imported employees, so only three names come back. The vacation
    /// count is 3: one period for the first person, two joined by "и" for the ОТК head, and none
    /// for the empty bureau row.
    /// </summary>
    [Fact]
    public void TheWordScheduleImportsTheОтк()
    {
        using var folder = new TempDirectory();
        var path = folder.File("график.docx");
        WriteSchedule(path,
            ["№", "ФИО", "Должность", "Период", "Примечание"],
            ["Директор по качеству"],
            ["1", "Орлов Олег Олегович", "Директор по качеству", "с 01.07.2027 по 14.07.2027", "14 дней"],
            ["ОТК"],
            ["2", "Белова Анна Сергеевна", "Начальник ОТК", "с 02.08.2027 по 15.08.2027 и с 01.12.27 по 07.12.2027", "14 дней, 5 дней"],
            ["БТК-1"],
            ["3", "Васильев Пётр Ильич", "Начальник БТК-1", "", ""],
            ["ОУК"],
            ["4", "Громов Илья Петрович", "Инженер", "с 01.09.2027 по 10.09.2027", ""]);

        var import = QualityScheduleImporter.Import(path);
        var data = import.Data;

        Assert.Equal(["Орлов Олег Олегович", "Белова Анна Сергеевна", "Васильев Пётр Ильич"], data.Employees.Select(e => e.FullName));
        var byName = data.Employees.ToDictionary(e => e.FullName);
        var otk = data.Departments.Single(d => d.Name == "ОТК");
        var btk = data.Departments.Single(d => d.Name == "БТК-1");
        Assert.Equal(byName["Белова Анна Сергеевна"].Id, otk.ManagerId);
        Assert.Equal(btk.Id, byName["Васильев Пётр Ильич"].DepartmentId);
        Assert.Equal((EmployeeRole?)EmployeeRole.BureauManager, byName["Васильев Пётр Ильич"].ManagementRole);
        Assert.Equal(3, data.Vacations.Count);
        // "01.12.27" has a two-digit year and draws a warning quoting it.
        Assert.Contains(import.Warnings, w => w.Contains("«27»"));
        // The note claims 14 + 5 days, but 01.12–07.12 spans 7 days, so the warning gives both
        // sums.
        Assert.Contains(import.Warnings, w => w.Contains("14 + 5") && w.Contains("14 + 7"));
        Assert.Contains(import.Warnings, w => w.StartsWith("Васильев") && w.Contains("не указаны"));

        // The import leaves the ОТК head without a management role. Consolidation makes her
        // DepartmentManager, and its Backup lets RestorePersonnelChange undo exactly that change.
        var repair = data.ConsolidateDepartmentLeaders();
        Assert.True(repair.Changed);
        Assert.Equal((EmployeeRole?)EmployeeRole.DepartmentManager, byName["Белова Анна Сергеевна"].ManagementRole);
        data.RestorePersonnelChange(repair.Backup!);
        Assert.Null(byName["Белова Анна Сергеевна"].ManagementRole);
    }

    /// <summary>
    /// A period followed by a bare date after a comma cannot be read. The whole import throws
    /// instead of returning a warning.
    /// </summary>
    [Fact]
    public void AScheduleWithUnclearDatesIsRefused()
    {
        using var folder = new TempDirectory();
        var path = folder.File("график.docx");
        WriteSchedule(path, ["ОТК"], ["1", "Белова Анна Сергеевна", "Инженер", "с 02.08.2027 по 15.08.2027, 20.08.2027", ""]);

        Assert.Throws<InvalidDataException>(() => QualityScheduleImporter.Import(path));
    }

    /// <summary>
    /// In ОТК the head is the only DepartmentManager and becomes its manager. In БТК-1 the bureau
    /// role holder becomes its manager. ОУК has two holders, so it stays without one. A second run
    /// finds nothing to change, and restoring clears the new managers while the root keeps the
    /// director it had before.
    /// </summary>
    [Fact]
    public void ConsolidationNamesTheOnlyRoleHolderAsManager()
    {
        var org = new Org();
        org.Root.ManagerId = org.Director.Id;
        org.Worker.ManagementRole = EmployeeRole.BureauManager;
        org.Person("Дмитриева Ольга", org.Ouk, EmployeeRole.DepartmentManager, "#E87BA4");
        org.Person("Егоров Максим", org.Ouk, EmployeeRole.DepartmentManager, "#008300");

        var repair = org.Data.ConsolidateDepartmentLeaders();

        Assert.Equal((org.Head.Id, org.Worker.Id, (Guid?)null), (org.Otk.ManagerId, org.Btk.ManagerId, org.Ouk.ManagerId));
        Assert.False(org.Data.ConsolidateDepartmentLeaders().Changed);
        org.Data.RestorePersonnelChange(repair.Backup!);
        Assert.Equal(((Guid?)null, (Guid?)null, (Guid?)org.Director.Id), (org.Otk.ManagerId, org.Btk.ManagerId, org.Root.ManagerId));
    }

    /// <summary>
    /// The check reads text from t elements inside each row, so the cell text must sit in the sheet
    /// itself.
    /// </summary>
    [Fact]
    public void TheSpreadsheetReadsBack()
    {
        using var folder = new TempDirectory();
        var path = folder.File("отчёт.xlsx");
        var title = "Отпуска: ОТК/БТК [2027] · Dortanex, сводный график";

        SpreadsheetExporter.Export(path, [["Белова А. С.", "ОТК"], ["Васильев П. И.", "БТК-1"]], title, ["ФИО", "Подразделение"]);

        using var zip = ZipFile.OpenRead(path);
        XNamespace s = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        var sheet = XDocument.Load(zip.GetEntry("xl/worksheets/sheet1.xml")!.Open());
        var rows = sheet.Descendants(s + "row").Select(r => r.Descendants(s + "t").Select(t => t.Value).ToArray()).ToArray();
        Assert.Equal([[title], ["ФИО", "Подразделение"], ["Белова А. С.", "ОТК"], ["Васильев П. И.", "БТК-1"]], rows);
        var name = XDocument.Load(zip.GetEntry("xl/workbook.xml")!.Open()).Descendants(s + "sheet").Single().Attribute("name")!.Value;
        // ":", "/", "[" and "]" become spaces and the name is cut to 31 characters, the
        // spreadsheet limit for sheet names; "·" is kept.
        Assert.Equal("Отпуска  ОТК БТК  2027  · Dorta", name);
        Assert.NotNull(zip.GetEntry("[Content_Types].xml"));
    }

    /// <summary>
    /// The incoming data is a deep copy made by a JSON round trip, changed in three ways: one
    /// position edited, one vacation note edited and one newcomer added. The newcomer reuses the
    /// head's colour.
    /// </summary>
    [Fact]
    public void AMergeTakesTheTickedConflictAndKeepsTheOther()
    {
        var org = new Org();
        var leave = org.Leave(org.Worker, "2027-07-01", "2027-07-14");
        var incoming = System.Text.Json.JsonSerializer.Deserialize<PlannerData>(System.Text.Json.JsonSerializer.Serialize(org.Data))!;
        incoming.Employees.Single(e => e.Id == org.Worker.Id).Position = "Ведущий инженер";
        incoming.Vacations.Single().Note = "Перенесён";
        var newcomer = new Employee { FullName = "Жуков Артём", DepartmentId = org.Otk.Id, Color = org.Head.Color };
        incoming.Employees.Add(newcomer);

        // Without a selector the merge only reports. The conflicts come in the order Сотрудник
        // then Отпуск.
        var preview = DataMerger.Merge(org.Data, incoming);
        // The selector accepts only employee conflicts, so the edited position is taken and the
        // edited vacation note is not.
        var merged = DataMerger.Merge(org.Data, incoming, c => c.Kind == "Сотрудник").Data;

        Assert.Equal(["Сотрудник", "Отпуск"], preview.Report.Conflicts.Select(c => c.Kind));
        Assert.Equal(1, preview.Report.Employees);
        Assert.Contains(org.Worker.FullName, preview.Report.Conflicts[0].Existing);
        Assert.Equal("Ведущий инженер", merged.Employees.Single(e => e.Id == org.Worker.Id).Position);
        Assert.Equal("", merged.Vacations.Single(v => v.Id == leave.Id).Note);
        // The newcomer's colour clashed with the head's and is changed during the merge.
        Assert.NotEqual(org.Head.Color, merged.Employees.Single(e => e.Id == newcomer.Id).Color);
        // The existing data keeps its old position, so Merge returns new data rather than editing
        // the old.
        Assert.Equal("Инженер", org.Worker.Position);
    }

    /// <summary>
    /// The four Build calls use kinds 0 to 3. The 28.12.2026–10.01.2027 leave shows 10 days in the
    /// 2027 schedule, and the 30.12.2027–04.01.2028 sick leave counts 2 days in 2027. The archived
    /// leave and the leave of a person outside the shown set produce no schedule row.
    /// </summary>
    [Fact]
    public void EachReportKindListsItsRows()
    {
        var org = new Org();
        org.Worker.HireDate = new DateOnly(2026, 3, 1);
        org.Leave(org.Worker, "2026-12-28", "2027-01-10", LeaveStatus.Used);
        org.Leave(org.Outsider, "2027-05-01", "2027-05-03");
        org.Data.Vacations.Add(new Vacation { PersonId = org.Head.Id, From = new(2027, 6, 1), To = new(2027, 6, 2), Year = 2027, IsArchived = true });
        org.Data.SickLeaves.Add(new SickLeave { PersonId = org.Worker.Id, From = new(2027, 12, 30), To = new(2028, 1, 4), Note = "ОРВИ" });
        var shown = new HashSet<Guid> { org.Worker.Id, org.Head.Id };

        var schedule = PlannerReports.Build(org.Data, 2027, 0, shown);
        var staff = PlannerReports.Build(org.Data, 2027, 1);
        var sick = PlannerReports.Build(org.Data, 2027, 2);
        var balance = PlannerReports.Build(org.Data, 2027, 3, shown);

        Assert.Equal(["Васильев Пётр Ильич", "БТК-1", "28.12.2026", "10.01.2027", "10", "Основной", "Использован", ""], Assert.Single(schedule.Rows));
        Assert.Equal(4, staff.Rows.Count);
        Assert.Equal("01.03.2026", staff.Rows.Single(r => r[0] == org.Worker.FullName)[3]);
        Assert.Equal("2", Assert.Single(sick.Rows)[4]);
        Assert.All(balance.Rows, row => Assert.Equal(balance.Headers.Length, row.Length));
        // The first work year runs from the hire date to the day before its anniversary.
        var firstYear = balance.Rows.Single(r => r[0] == org.Worker.FullName && r[2] == "01.03.2026 — 28.02.2027" && r[3] == "Основной");
        Assert.Equal(["28", "0", "14", "0", "14", "14"], firstYear[4..10]);
    }
}
