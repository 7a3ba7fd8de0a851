/*
 * Builds and shows the modal dialogs the main window uses to add employees, leave entries and
 * leave-balance adjustments, plus simple alert and confirmation prompts. The add methods check
 * read-only state or access rules against the current Viewer, collect input in a dialog built by
 * Dialog, validate it after the primary button, then write into App.Data and record or save the
 * change. Leave entry itself is handed to EditLeaveAsync once a person is chosen. AlertAsync can
 * run before the window has a XamlRoot because it first waits for Root to load.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media;
using ZenleNor.Core;
namespace ZenleNor;

public sealed partial class MainWindow : Window
{
    async Task AddEmployeeAsync()
    {
        if (_readOnly) return;
        var viewer = Viewer;
        // With no viewer every department is offered; otherwise only those the viewer may manage,
        // sorted by name. If none remain, the method returns without showing anything.
        var departments = App.Data.Departments.Where(d => viewer is null || AccessPolicy.CanManageEmployees(App.Data, viewer, d.Id)).OrderBy(d => d.Name).ToList();
        if (departments.Count == 0) return;
        // An empty employee list makes this the first employee, which prefills the position and
        // grants the Director role.
        bool first = App.Data.Employees.Count == 0;
        var name = new TextBox { Header = "ФИО", PlaceholderText = "Иванов Иван Иванович" };
        var position = new TextBox { Header = "Должность", PlaceholderText = "Инженер", Text = first ? "Директор" : "" };
        var dept = new ComboBox { Header = "Подразделение", ItemsSource = departments, DisplayMemberPath = "Name", HorizontalAlignment = HorizontalAlignment.Stretch, SelectedIndex = 0 };
        var date = new CalendarDatePicker { Header = "Дата приёма", Date = DateTimeOffset.Now, HorizontalAlignment = HorizontalAlignment.Stretch };
        var panel = new StackPanel { Spacing = 10, Width = 410 };
        panel.Children.Add(name); panel.Children.Add(position); panel.Children.Add(dept); panel.Children.Add(date);
        if (first) panel.Children.Add(new TextBlock { Text = "Первый сотрудник получит роль директора, чтобы настроить предприятие. Выбор пользователя не является авторизацией.", TextWrapping = TextWrapping.Wrap });
        if (await Dialog("Новый сотрудник", panel, "Добавить").ShowAsync() != ContentDialogResult.Primary)
            return;
        if (string.IsNullOrWhiteSpace(name.Text) || dept.SelectedItem is not Department selected)
        { await AlertAsync("Не хватает данных", "Укажите ФИО и подразделение."); return; }
        // Duplicates are matched on trimmed names, ignoring case, within the chosen department
        // only, so the same name in another department is accepted.
        if (App.Data.Employees.Any(e => e.DepartmentId == selected.Id && string.Equals(e.FullName.Trim(), name.Text.Trim(), StringComparison.CurrentCultureIgnoreCase)))
        { await AlertAsync("Сотрудник уже есть", "В выбранном подразделении уже есть сотрудник с таким ФИО."); return; }
        // A cleared date picker falls back to today, and the color is chosen by
        // EmployeeColors.Next from the colors already in use.
        var employee = new Employee { FullName = name.Text.Trim(), Position = position.Text.Trim(), DepartmentId = selected.Id, HireDate = DateOnly.FromDateTime(date.Date?.DateTime ?? DateTime.Today), Color = EmployeeColors.Next(App.Data.Employees.Select(e=>e.Color)), ManagementRole = first ? EmployeeRole.Director : null };
        App.Data.Employees.Add(employee); App.Changed(employee.Id, "Добавлен сотрудник", employee.FullName);
        // When no user is selected yet, the new employee becomes the viewer, so the first employee
        // enters as Director.
        if (Viewer == null) SelectUser(employee.Id);
    }

    async Task AddLeaveAsync(Guid? personId, DateOnly from = default, DateOnly to = default)
    {
        if (_readOnly || Viewer == null) return;
        var people = VisibleEmployees().Where(e => AccessPolicy.CanEditVacation(App.Data, Viewer, e)).ToList();
        // Preselects the requested person; with none given, the viewer, then the first editable
        // employee; null when none is editable.
        var box = new ComboBox { Header = "Сотрудник", ItemsSource = people, DisplayMemberPath = "FullName", SelectedItem = personId.HasValue ? people.FirstOrDefault(e => e.Id == personId) : people.FirstOrDefault(e => e.Id == Viewer.Id) ?? people.FirstOrDefault(), HorizontalAlignment = HorizontalAlignment.Stretch };
        // The picker is shown only when no person was passed in. If the passed person is not
        // editable, SelectedItem is null and no editor opens.
        if (!personId.HasValue && await Dialog("Выберите сотрудника", box, "Далее").ShowAsync() != ContentDialogResult.Primary) return;
        if (box.SelectedItem is Employee selected) await EditLeaveAsync(selected, null, from, to);
    }

    async Task AddPayrollAdjustmentAsync(Employee person)
    {
        // Work-year windows are computed up to December 31 of the displayed year.
        var known = LeaveBalance.Years(App.Data, person, new DateOnly(_year, 12, 31));
        // Item 0 means no work year, so item i maps to known[i - 1].
        var year = new ComboBox { Header = "Источник остатка", HorizontalAlignment = HorizontalAlignment.Stretch }; year.Items.Add("Рабочий год не установлен"); foreach (var w in known) year.Items.Add($"{w.From:d} — {w.To:d}"); year.SelectedIndex = 0;
        var kind = new ComboBox { Header = "Вид", ItemsSource = new[] { "Основной", "Дополнительный" }, SelectedIndex = 0 };
        var days = new NumberBox { Header = "Изменение дней (+ или −)", Value = 0 };
        var reason = new TextBox { Header = "Обязательная причина", TextWrapping = TextWrapping.Wrap };
        var panel = new StackPanel { Width = 450, Spacing = 12 }; foreach (UIElement control in new UIElement[] { year, kind, days, reason }) panel.Children.Add(control);
        if (await Dialog("Корректировка остатка", panel, "Сохранить").ShowAsync() != ContentDialogResult.Primary) return;
        // The value must be finite, whole, nonzero and within ±100000, and a reason is required.
        // For example, 2.5 is rejected and -3 is accepted.
        if (!double.IsFinite(days.Value) || days.Value != Math.Truncate(days.Value) || Math.Abs(days.Value) > 100000 || days.Value == 0 || string.IsNullOrWhiteSpace(reason.Text)) { await AlertAsync("Проверьте корректировку", "Укажите ненулевое целое число дней и причину."); return; }
        var source = year.SelectedIndex > 0 ? known[year.SelectedIndex - 1] : null;
        // The chosen work year is stored if it is not already in WorkYears, so the adjustment's
        // year id points to a stored year.
        if (source != null && !App.Data.WorkYears.Any(w => w.Id == source.Id)) App.Data.WorkYears.Add(source);
        BalanceRecords.AddAdjustment(App.Data, person.Id, source?.Id, kind.SelectedIndex == 0 ? LeaveType.Annual : LeaveType.Additional, (int)days.Value, reason.Text, Viewer?.Id);
        App.Store.ScheduleSave(App.Data); Refresh();
    }

    public async Task AlertAsync(string title, string message)
    {
        // Before Root is loaded there is no XamlRoot to host the dialog, so the method waits for
        // Loaded. The handler removes itself after firing once.
        if (Root.XamlRoot == null)
        {
            var ready = new TaskCompletionSource();
            RoutedEventHandler? loaded = null;
            loaded = (_, _) => { Root.Loaded -= loaded; ready.TrySetResult(); };
            Root.Loaded += loaded;
            await ready.Task;
        }
        var dialog = new ContentDialog { Title = title, Content = message, CloseButtonText = "Понятно", XamlRoot = Root.XamlRoot };
        await dialog.ShowAsync();
    }
    async Task<bool> ConfirmAsync(string title, string message)
    {
        // Close is the default button, so pressing Enter cancels. Only the primary button returns
        // true.
        var dialog = new ContentDialog { Title = title, Content = message, PrimaryButtonText = "Продолжить", CloseButtonText = "Отмена", DefaultButton = ContentDialogButton.Close, XamlRoot = Root.XamlRoot };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }
}
