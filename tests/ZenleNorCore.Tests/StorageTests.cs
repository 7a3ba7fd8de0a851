/*
 * Checks DataStore persistence. It covers a save and load round trip with a replica under state,
 * an empty start, refusal of corrupt and newer files, migration of a version 2 file, dated backups
 * and their pruning, the backup kept on replace, the background save with its failure event, the
 * error log, and SettingsStore defaults. Every test works in its own TempDirectory.
 */
using ZenleNor.Core;

namespace ZenleNorCore.Tests;

public class StorageTests
{
    /// <summary>
    /// Employees keep their order, enums are written by name under camelCase keys, and the replica
    /// in state is identical to the main file. CalendarDays for 1–3 February is 3.
    /// </summary>
    [Fact]
    public async Task SavedDataLoadsBackWithItsReplica()
    {
        using var folder = new TempDirectory();
        var org = new Org();
        org.Leave(org.Worker, "2027-07-01", "2027-07-14");
        org.Data.SickLeaves.Add(new SickLeave { PersonId = org.Worker.Id, From = new(2027, 2, 1), To = new(2027, 2, 3) });
        var store = new DataStore(folder.Path);

        await store.SaveAsync(org.Data);
        var loaded = await store.LoadAsync();

        Assert.Equal(RecoverySource.Primary, loaded.Source);
        Assert.Equal(["Орлов Олег Олегович", "Белова Анна Сергеевна", "Васильев Пётр Ильич", "Громов Илья Петрович"], loaded.Data.Employees.Select(e => e.FullName));
        Assert.Equal(EmployeeRole.DepartmentManager, loaded.Data.Employees[1].ManagementRole);
        Assert.Equal(new DateOnly(2027, 7, 14), Assert.Single(loaded.Data.Vacations).To);
        Assert.Equal(3, Assert.Single(loaded.Data.SickLeaves).CalendarDays);
        Assert.Contains("\"managementRole\": \"Director\"", File.ReadAllText(store.FilePath));
        Assert.Equal(File.ReadAllText(store.FilePath), File.ReadAllText(folder.File("state/vacations.json")));
    }

    /// <summary>
    /// With no file the source is Empty. With saveReplica false, not even the state folder is
    /// created.
    /// </summary>
    [Fact]
    public async Task WithoutAFileTheStartIsEmpty()
    {
        using var folder = new TempDirectory();
        var store = new DataStore(folder.Path);

        var loaded = await store.LoadAsync();
        await store.SaveAsync(loaded.Data, saveReplica: false);

        Assert.Equal(RecoverySource.Empty, loaded.Source);
        Assert.Empty(loaded.Data.Employees);
        Assert.True(File.Exists(store.FilePath));
        Assert.False(Directory.Exists(folder.File("state")));
    }

    /// <summary>
    /// Malformed JSON, a document without meta, and a version 3 document holding one bare
    /// department each raise DataCorruptionException.
    /// </summary>
    [Theory]
    [InlineData("{ not json")]
    [InlineData("{\"departments\": []}")]
    [InlineData("{\"meta\": {\"version\": 3}, \"departments\": [{\"id\": \"00000000-0000-0000-0000-000000000000\", \"name\": \"ОТК\", \"type\": \"Department\"}]}")]
    public async Task AnUnreadableOrInvalidFileIsReportedAsCorrupt(string content)
    {
        using var folder = new TempDirectory();
        var store = new DataStore(folder.Path);
        File.WriteAllText(store.FilePath, content);

        await Assert.ThrowsAsync<DataCorruptionException>(store.LoadAsync);
    }

    /// <summary>
    /// The unknown leave type would not deserialize, yet the error is FutureVersionException, so
    /// the version is checked before the content is read.
    /// </summary>
    [Fact]
    public async Task ANewerVersionIsRefused()
    {
        using var folder = new TempDirectory();
        var store = new DataStore(folder.Path);
        File.WriteAllText(store.FilePath, "{\"meta\": {\"version\": 4}, \"vacations\": [{\"type\": \"Sabbatical\"}]}");

        var error = await Assert.ThrowsAsync<FutureVersionException>(store.LoadAsync);
        Assert.Contains("(4)", error.Message);
    }

    /// <summary>
    /// The position becomes the DepartmentManager role, contacts.phone becomes MobilePhone and
    /// Approved becomes Planned. The Sick-typed vacation becomes a 5-day sick leave, and
    /// carriedLeaveDays becomes a 5-day balance adjustment. A system audit entry records the
    /// import.
    /// </summary>
    [Fact]
    public async Task AVersionTwoFileIsMigratedOnLoad()
    {
        using var folder = new TempDirectory();
        var store = new DataStore(folder.Path);
        const string department = "11111111-1111-1111-1111-111111111111", person = "22222222-2222-2222-2222-222222222222";
        File.WriteAllText(store.FilePath, $$"""
            {"meta": {"version": 2, "updatedAt": "2026-01-10T00:00:00+00:00"},
             "departments": [{"id": "{{department}}", "name": "ОТК", "type": "Department"}],
             "employees": [{"id": "{{person}}", "fullName": "Белова Анна", "departmentId": "{{department}}", "position": "Начальник отдела",
                            "color": "#2A78D6", "contacts": {"phone": "+7 900"}, "carriedLeaveDays": 5}],
             "vacations": [
               {"id": "33333333-3333-3333-3333-333333333333", "personId": "{{person}}", "from": "2026-07-01", "to": "2026-07-14", "year": 2026, "type": "Annual", "status": "Approved"},
               {"id": "44444444-4444-4444-4444-444444444444", "personId": "{{person}}", "from": "2026-03-02", "to": "2026-03-06", "year": 2026, "type": "Sick", "status": "Planned"}],
             "audit": [{"id": "55555555-5555-5555-5555-555555555555", "action": "Отпуск утверждён", "details": "", "actorName": ""}]}
            """);

        var data = (await store.LoadAsync()).Data;

        var employee = Assert.Single(data.Employees);
        Assert.Equal((EmployeeRole?)EmployeeRole.DepartmentManager, employee.ManagementRole);
        Assert.Equal("+7 900", employee.MobilePhone);
        Assert.Equal(PlannerData.CurrentVersion, data.Meta.Version);
        Assert.Equal(LeaveStatus.Planned, Assert.Single(data.Vacations).Status);
        Assert.Equal(5, Assert.Single(data.SickLeaves).CalendarDays);
        Assert.Equal(5, Assert.Single(data.BalanceAdjustments).Days);
        Assert.Contains(data.Audit, a => a.Action == "Импортирована историческая запись" && a.ActorName == "Система");
    }

    /// <summary>
    /// With BackupDays at 2, the three 2020 copies and today's copy are pruned to the two newest
    /// dated ones, listed newest first after vacations.last.json. The last copy holds the data from
    /// before the second save, with four employees.
    /// </summary>
    [Fact]
    public async Task BackupsKeepTheLastAndTheNewestDatedCopies()
    {
        using var folder = new TempDirectory();
        var store = new DataStore(folder.Path) { BackupDays = 2 };
        var org = new Org();
        await store.SaveAsync(org.Data);
        Directory.CreateDirectory(store.BackupDirectory);
        foreach (var day in new[] { "2020-01-01", "2020-01-02", "2020-01-03" }) File.WriteAllText(Path.Combine(store.BackupDirectory, $"vacations.{day}.json"), "{}");

        org.Data.Employees.Remove(org.Outsider);
        await store.SaveAsync(org.Data);

        Assert.Equal(["vacations.last.json", $"vacations.{DateTime.Today:yyyy-MM-dd}.json", "vacations.2020-01-03.json"], store.Backups().Select(Path.GetFileName));
        var previous = await DataStore.ReadAsync(store.Backups()[0]);
        Assert.Equal(4, previous.Employees.Count);
    }

    /// <summary>
    /// The file being replaced is kept as a backup whose name contains "_".
    /// </summary>
    [Fact]
    public async Task ReplacingKeepsTheReplacedFileAsABackup()
    {
        using var folder = new TempDirectory();
        var store = new DataStore(folder.Path);
        var org = new Org();
        await store.SaveAsync(org.Data);

        await store.ReplaceAsync(new PlannerData());

        Assert.Empty((await store.LoadAsync()).Data.Employees);
        Assert.Contains(store.Backups(), path => Path.GetFileName(path).Contains('_') && DataStore.ReadAsync(path).Result.Employees.Count == 4);
    }

    /// <summary>
    /// The save is pending as soon as it is scheduled. The loop polls at most 100 × 50 ms. For the
    /// broken store a directory sits at the file path, so the write fails, SaveFailed fires and the
    /// save stays pending.
    /// </summary>
    [Fact]
    public async Task AScheduledSaveIsWrittenAndAFailedOneStaysPending()
    {
        using var folder = new TempDirectory();
        var store = new DataStore(folder.Path);
        var org = new Org();

        store.ScheduleSave(org.Data);
        Assert.True(store.IsSavePending);
        for (var i = 0; i < 100 && store.IsSavePending; i++) await Task.Delay(50);
        Assert.False(store.IsSavePending);
        Assert.Equal(4, (await store.LoadAsync()).Data.Employees.Count);

        var broken = new DataStore(folder.File("blocked"));
        Directory.CreateDirectory(broken.FilePath);
        var failed = new TaskCompletionSource<Exception>();
        broken.SaveFailed += error => failed.TrySetResult(error);
        broken.ScheduleSave(org.Data);
        Assert.NotNull(await failed.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.True(broken.IsSavePending);
    }

    /// <summary>
    /// The second constructor argument is the folder where errors.log is written. Each logged
    /// exception is added to it.
    /// </summary>
    [Fact]
    public void TheErrorLogCollectsExceptions()
    {
        using var folder = new TempDirectory();
        var store = new DataStore(folder.Path, folder.File("app-state"));

        store.Log(new InvalidOperationException("первая"));
        store.Log(new IOException("вторая"));

        var log = File.ReadAllText(folder.File("app-state/errors.log"));
        Assert.Contains("первая", log);
        Assert.Contains("вторая", log);
    }

    /// <summary>
    /// Without a file Load returns defaults, with BackupDays 30. A second instance reads back all
    /// four saved values.
    /// </summary>
    [Fact]
    public void SettingsAreSavedAndLoadedWithDefaultsWhenMissing()
    {
        using var folder = new TempDirectory();
        var file = new SettingsStore(folder.Path);
        Assert.Equal(30, file.Load().BackupDays);
        var id = Guid.NewGuid();

        file.Save(new PlannerSettings { CurrentEmployeeId = id, Theme = "Dark", BackupDays = 7, CalendarMode = 3 });
        var settings = new SettingsStore(folder.Path).Load();

        Assert.Equal((id, "Dark", 7, 3), (settings.CurrentEmployeeId!.Value, settings.Theme, settings.BackupDays, settings.CalendarMode));
    }
}
