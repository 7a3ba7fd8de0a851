/*
 * Handles three window actions: exporting a chosen report to an Excel file, importing data from a
 * JSON data file or a Word vacation schedule, and moving an employee to another department. Import
 * is guarded by the _fileOperation flag, so an import started while another runs returns at once,
 * and the finally block clears the flag on every exit after it is set. Import either replaces the
 * stored data or merges it with per-conflict choices. It then resets the filter, the selection and
 * the current-employee setting to fit the new data.
 */
using System.IO;
using System.Security;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using ZenleNor.Core;
using Windows.Management.Deployment;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace ZenleNor;

public sealed partial class MainWindow : Window
{
        private async void ExportReport_Click(object sender, RoutedEventArgs e)
        {
            var report = await ChooseReportAsync();
            if (report is null) return;
            var picker = new FileSavePicker { SuggestedFileName = report.Title };
            picker.FileTypeChoices.Add("Книга Excel", [".xlsx"]);
            // File pickers in a desktop WinUI app must be tied to the owning window's handle
            // before they are shown.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            var file = await picker.PickSaveFileAsync(); if (file is null) return;
            // The sheet title joins the organization name and the report title with " · ". The
            // status text changes only if the export succeeds; a failure is logged and shown in an
            // alert.
            try { SpreadsheetExporter.Export(file.Path, report.Rows, App.OrganizationName + " · " + report.Title, report.Headers); StatusText.Text = "Экспорт Excel: " + file.Path; }
            catch (Exception ex) { App.Store.Log(ex); await AlertAsync("Не удалось экспортировать Excel", ex.Message); }
        }
        private async Task ImportAsync()
        {
            if (_fileOperation) return;
            var picker = new FileOpenPicker { FileTypeFilter = { ".json", ".docx" } };
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            var file = await picker.PickSingleFileAsync();
            if (file is null) return;
            // The flag is set only after a file is chosen, so cancelling the picker leaves nothing
            // to reset.
            _fileOperation = true;
            try
            {
                // A Word vacation schedule is read by the importer and then goes the same way as a
                // data file.
                var schedule = file.FileType.Equals(".docx", StringComparison.OrdinalIgnoreCase) ? QualityScheduleImporter.Import(file.Path) : null;
                var incoming = schedule?.Data ?? await DataStore.ReadAsync(file.Path);
                var dialog = new ContentDialog
                {
                    Title = "Импорт JSON",
                    Content = $"Сотрудников: {incoming.Employees.Count}, отпусков: {incoming.Vacations.Count}, больничных: {incoming.SickLeaves.Count}. Перед записью создаётся проверенная резервная копия.",
                    PrimaryButtonText = "Заменить", SecondaryButtonText = "Объединить", CloseButtonText = "Отмена",
                    XamlRoot = Root.XamlRoot, DefaultButton = ContentDialogButton.Close
                };
                // For Word imports the plain summary becomes scrollable text with the warning
                // count and one warning per line appended.
                if (schedule is not null) dialog.Content = new ScrollViewer { MaxHeight = 420, Content = Label($"{dialog.Content}\nПредупреждения ({schedule.Warnings.Count}):\n{string.Join("\n", schedule.Warnings)}") };
                // None covers both Cancel and dismissal; returning here still runs finally, so the
                // flag is cleared.
                var mode = await dialog.ShowAsync(); if (mode == ContentDialogResult.None) return;
                if (mode == ContentDialogResult.Secondary)
                {
                    // Only merging is blocked in read-only mode. Replace stays allowed and clears
                    // _readOnly below.
                    if (_readOnly) { await AlertAsync("Объединение недоступно", "Сначала восстановите рабочий файл."); return; }
                    // This first merge is a preview whose report supplies the counts and the
                    // conflict list; its merged data is discarded.
                    var preview = DataMerger.Merge(App.Data, incoming);
                    var decisions = new HashSet<string>();
                    var panel = new StackPanel { Spacing = 10, Width = 520 };
                    panel.Children.Add(Label($"Новых подразделений: {preview.Report.Departments}, сотрудников: {preview.Report.Employees}, отпусков: {preview.Report.Vacations}. Больничные, рабочие годы, корректировки и история также объединяются. Конфликтов: {preview.Report.Conflicts.Count}. Без галочки сохраняется текущее значение."));
                    foreach (var conflict in preview.Report.Conflicts)
                    {
                        var box = new CheckBox { Content = Label($"Принять входящее: {conflict.Kind} · {conflict.Name}\nСейчас: {conflict.Existing}\nИз файла: {conflict.Incoming}") };
                        // decisions holds the keys of ticked conflicts, and an unticked conflict
                        // keeps the current value.
                        box.Checked += delegate { decisions.Add(conflict.Key); }; box.Unchecked += delegate { decisions.Remove(conflict.Key); };
                        panel.Children.Add(box);
                    }
                    var showMerge = await Dialog("Предпросмотр объединения", new ScrollViewer { Content = panel, MaxHeight = 500 }, "Объединить").ShowAsync();
                    if (showMerge != ContentDialogResult.Primary) return;
                    // The merge is rerun, accepting incoming values only for keys in decisions.
                    // For example, with two conflicts and one box ticked, only that one takes the
                    // file's value.
                    incoming = DataMerger.Merge(App.Data, incoming, c => decisions.Contains(c.Key)).Data;
                }
                else if (!await ConfirmAsync("Заменить текущий список?", "Текущие сведения будут заменены данными выбранного файла. Исходник сохранится в резервной копии.")) return;
                // The store is written before App.Data is swapped, so if ReplaceAsync throws, the
                // in-memory data stays unchanged, as the error message says.
                await App.Store.ReplaceAsync(incoming); App.Data = incoming; _readOnly = false; _startupError = null;
                _departmentFilter = null; _selected.Clear();
                _lastExternalWrite = File.GetLastWriteTimeUtc(App.Store.FilePath);
                // If the saved current employee is absent from the new data, the setting is
                // cleared. A failed settings save is logged and reported but does not undo the
                // import.
                if (!incoming.Employees.Any(e => e.Id == App.Settings.CurrentEmployeeId))
                {
                    App.Settings.CurrentEmployeeId = null;
                    try { App.SaveSettings(); } catch (Exception ex) { App.Store.Log(ex); NotifySaveError(ex); }
                }
                Refresh(); StatusText.Text = $"Загружено: {incoming.Employees.Count} сотрудников · {incoming.Vacations.Count} отпусков";
            }
            catch (Exception ex) { App.Store.Log(ex); await AlertAsync("Не удалось загрузить файл", "Данные не изменены. Проверьте формат и структуру файла. " + ex.Message); }
            finally { _fileOperation = false; }
        }

        private async Task MoveEmployeeAsync(Employee person)
        {
            // Returns silently when read-only, when there is no viewer, or when the viewer cannot
            // manage the employee's current department.
            if (_readOnly || Viewer == null || !AccessPolicy.CanManageEmployees(App.Data, Viewer, person.DepartmentId)) return;
            // Targets exclude the current department and any department the viewer cannot manage,
            // sorted by name.
            var departments = App.Data.Departments.Where(d => d.Id != person.DepartmentId && AccessPolicy.CanManageEmployees(App.Data, Viewer, d.Id))
                .OrderBy(d => d.Name).ToList();
            if (departments.Count == 0)
            {
                await AlertAsync("Нет подразделений", "Добавьте другое подразделение, чтобы перенести сотрудника.");
                return;
            }
            var box = new ComboBox { Header = "Новое подразделение", DisplayMemberPath = "Name", ItemsSource = departments, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch, Width = 350 };
            // The move happens only on the primary button with a Department selected.
            if (await Dialog("Перенести сотрудника", box, "Перенести").ShowAsync() == ContentDialogResult.Primary && box.SelectedItem is Department target)
                MoveEmployee(person.Id, target.Id);
        }
}
