/*
 * Handles application startup and holds process-wide state shared across the app: planner data,
 * settings and the stores that persist them. On launch, the --design-demo argument opens only a
 * design preview window. Otherwise the app checks for a portable layout, loads settings and then
 * data, and opens the main window. When loading fails, the main window still opens, but in a
 * read-only error state. SaveSettings needs OnLaunched to have created SettingsFile, and Changed
 * needs Store.
 */
using Microsoft.UI.Xaml;
using System.IO;
using WinRT;
using ZenleNor.Core;

namespace ZenleNor;

[WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.IApplicationOverrides")]
[WinRT.WinRTExposedType(typeof(global::WinRT.ZenleNorVtableClasses.ZenleNor_AppWinRTTypeDetails))]
public partial class App : Application
{
    public static MainWindow? Main { get; private set; }
    Window? _preview;
    public static PlannerData Data { get; set; } = new();
    public static PlannerSettings Settings { get; private set; } = new();
    public static DataStore? Store { get; private set; }
    public static SettingsStore? SettingsFile { get; private set; }
    /// <summary>
    /// A blank or whitespace-only setting falls back to a fixed default name; any other name is
    /// trimmed.
    /// </summary>
    public static string OrganizationName =>
        string.IsNullOrWhiteSpace(Settings.OrganizationName) ? "Dortanex" : Settings.OrganizationName.Trim();
    public static string? PortableLauncherPath { get; private set; }
    public App()
    {
        InitializeComponent();
        // Exceptions are logged only once Store exists; before that, the handler does nothing.
        UnhandledException += (_, e) => Store?.Log(e.Exception);
    }
    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        if (Environment.GetCommandLineArgs().Contains("--design-demo"))
        {
            _preview = new DesignPreviewWindow();
            _preview.Activate();
            return;
        }

        var executableDirectory = AppContext.BaseDirectory;
        // The layout is portable only if the executable's folder is named app, in any letter case,
        // and holds the marker file. For example, X\app\ with the marker puts data in X.
        var portableApp = Path.GetFileName(Path.TrimEndingDirectorySeparator(executableDirectory))
            .Equals("app", StringComparison.OrdinalIgnoreCase)
            && File.Exists(Path.Combine(executableDirectory, "portable-layout.marker"));
        var portableData = portableApp
            ? Directory.GetParent(Path.TrimEndingDirectorySeparator(executableDirectory))!.FullName
            : executableDirectory;
        // The launcher sits in the parent data folder; in a normal install this is null.
        PortableLauncherPath = portableApp ? Path.Combine(portableData, "Vacations Dortanex.exe") : null;
        // Settings are always read from the executable's directory, even when data lives in its
        // parent.
        SettingsFile = new SettingsStore(executableDirectory);
        Settings = SettingsFile.Load();
        try
        {
            Store = new DataStore(portableData, portableApp ? Path.Combine(executableDirectory, "state") : null);
            // A setting of 0 becomes 1, and 1000 becomes 365.
            Store.BackupDays = Math.Clamp(Settings.BackupDays, 1, 365);
            // These three exception types are only logged, so startup continues.
            try { LegacyStartupCleanup.RemoveOwnedEntry(PortableLauncherPath); }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
            { Store.Log(ex); }
            // The error notice is queued on the main window's dispatcher; while Main is null,
            // nothing is shown.
            Store.SaveFailed += ex => Main?.DispatcherQueue.TryEnqueue(() => Main.NotifySaveError(ex));
            var loaded = await Store.LoadAsync();
            Data = loaded.Data;
            // An empty result is written once at startup, without the replica.
            if (loaded.Source == RecoverySource.Empty)
                await Store.SaveAsync(Data, saveReplica: false);
            Main = new MainWindow();
            Main.Activate();
            Main.ApplyTheme();
            Main.InitializeSystemIntegration();
        }
        catch (FutureVersionException ex) { Main = new MainWindow(); Main.Activate(); Main.SetReadOnlyError(ex.Message); }
        catch (DataCorruptionException ex)
        {
            Main = new MainWindow(); Main.Activate(); Main.SetReadOnlyError(ex.Message);
            await Main.AlertAsync("Файл данных повреждён", $"{ex.Message}\nЗагрузка отменена. Выберите корректный файл через «Файл → Загрузить из файла».");
        }
        catch (Exception ex)
        {
            // Store is null here if its constructor threw; Main already exists if the failure came
            // after the window was created.
            Store?.Log(ex);
            if (Main is null) { Main = new MainWindow(); Main.Activate(); }
            Main.SetReadOnlyError("Не удалось открыть файл данных: " + ex.Message);
        }
    }
    public static void SaveSettings() => SettingsFile!.Save(Settings);
    /// <summary>
    /// A blank organization name in the settings takes the name that is shown instead.
    /// </summary>
    public static Task EnsureOrganizationNameLoadedAsync()
    {
        Settings.OrganizationName = OrganizationName;
        return Task.CompletedTask;
    }
    public static void ShowDesignPreview()
    {
        var app = (App)Current;
        // One preview window is reused, and Closed clears it so the next call creates a fresh one.
        if (app._preview is null)
        {
            app._preview = new DesignPreviewWindow();
            app._preview.Closed += (_, _) => app._preview = null;
        }
        app._preview.Activate();
    }
    public static void CloseDesignPreview() => ((App)Current)._preview?.Close();
    /// <summary>
    /// Records the current employee as actor, or a fixed system label when no employee matches,
    /// then schedules a save and refreshes the window.
    /// </summary>
    public static void Changed(Guid? personId, string action, string details = "")
    {
        Data.Audit.Add(new AuditEntry
        {
            ActorId = Settings.CurrentEmployeeId,
            PersonId = personId,
            Action = action,
            Details = details,
            ActorName = Data.Employees.FirstOrDefault(p => p.Id == Settings.CurrentEmployeeId)?.FullName ?? "Система"
        });
        Store!.ScheduleSave(Data);
        Main?.Refresh();
    }
}
