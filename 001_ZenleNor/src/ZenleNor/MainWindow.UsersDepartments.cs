using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using ZenleNor.Core;
namespace ZenleNor;
public sealed partial class MainWindow
{
    /// <summary>
    /// Users are sorted by username; departments keep their stored order, so the list matches the
    /// Order values assigned on creation.
    /// </summary>
    private void FillL2() { Users.ItemsSource = App.Data.Users.OrderBy(u => u.Username).Select(u => $"{u.Username} · {u.Role}").ToList(); Departments.ItemsSource = App.Data.Departments.Select(d => $"{d.Name} · {d.Type}").ToList(); }
    /// <summary>
    /// Builds the settings dialog from the current values and writes them back only when the
    /// primary button is pressed and the organisation name is not blank.
    /// </summary>
    private async void Settings(object s, RoutedEventArgs e)
    {
        var name = new TextBox { Header = "Название", Text = App.Data.Settings.OrganizationName };
        // The combo holds raw integers 0–2, so SelectedItem must be set as an int to match an
        // item; the value is cast back to AppTheme on save.
        var theme = new ComboBox { Header = "Тема", ItemsSource = new[] { 0, 1, 2 }, SelectedItem = (int)App.Data.Settings.Theme };
        var defaultSickProvider = new CheckBox { Content = "Создавать больничные из отсутствий", IsChecked = App.Data.Settings.DefaultSickLeaveProvider == SickLeaveProvider.Built };
        var backdrop = new CheckBox { Content = "Использовать свежий Acrylic-эффект", IsChecked = App.Data.Settings.UseAcrylicBackdrop };
        var retention = new NumberBox { Header = "Хранить логи, дней", Minimum = 7, Maximum = 3650, Value = App.Data.Settings.LogRetentionDays, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline };
        var themeColor = new ColorPicker { Color = BrushFor(App.Data.Settings.ThemeColor).Color, IsAlphaEnabled = false };
        // First throws if the stored language code is not among Loc.Languages, so every saved code
        // must have a matching entry.
        var langs = new ComboBox { Header = "Язык", ItemsSource = Loc.Languages.ToList(), DisplayMemberPath = "Display", SelectedItem = Loc.Languages.First(l => l.Code == App.Data.Settings.Language) };
        var session = new NumberBox { Header = "Сессия, минут", Minimum = 5, Maximum = 180, Value = App.Data.Settings.SessionTimeoutMinutes, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline };
        // SelectedIndex is the LockType value cast to int, so the item order here must follow the
        // enum order.
        var lockType = new ComboBox
        {
            Header = "Тип блокировки",
            ItemsSource = new[] { "Только экран", "Полная блокировка" },
            SelectedIndex = (int)App.Data.Settings.LockType
        };
        var reset = new Button { Content = "Сбросить макет навигации" };
        var resetLayout = false;
        // Reset only changes the controls, plus a flag; nothing is stored until the dialog is
        // confirmed. Language and session timeout are left as they are.
        void Reset()
        {
            name.Text = "Dortanex";
            theme.SelectedIndex = 0;
            defaultSickProvider.IsChecked = true;
            backdrop.IsChecked = false;
            retention.Value = 30;
            themeColor.Color = BrushFor("#316C8C").Color;
            lockType.SelectedIndex = 0;
            // Navigation is reset after the save succeeds, not when the button is clicked, so
            // cancelling the dialog leaves the layout alone.
            resetLayout = true;
        }
        reset.Click += (_, _) => Reset();
        var panel = new StackPanel { Spacing = 10, Width = 400, Children = { name, theme, themeColor, langs, session, lockType, defaultSickProvider, backdrop, retention, reset } };
        var result = await Dialog(Loc.T("nav.settings"), panel).ShowAsync();
        // A blank name discards every other change in the dialog, not only the name.
        if (result != ContentDialogResult.Primary || string.IsNullOrWhiteSpace(name.Text)) return;
        // These snapshots feed the rollback below if saving or applying throws.
        var previousTheme = App.Data.Settings.Theme;
        var previousSickLeaveProvider = App.Data.Settings.DefaultSickLeaveProvider;
        var previousBackdrop = App.Data.Settings.UseAcrylicBackdrop;
        var previousRetention = App.Data.Settings.LogRetentionDays;
        var previousThemeColor = App.Data.Settings.ThemeColor;
        // This snapshot is taken from App.Language rather than from Settings.Language, and it is
        // what the catch block writes back into Settings.Language.
        var previousLanguage = App.Language;
        var previousSession = App.Data.Settings.SessionTimeoutMinutes;
        var previousLockType = App.Data.Settings.LockType;

        App.Data.Settings.OrganizationName = name.Text.Trim();
        App.Data.Settings.Theme = (AppTheme)(int)theme.SelectedItem;
        // An unchecked box means OneC, so only the two providers Built and OneC can come from this
        // dialog.
        App.Data.Settings.DefaultSickLeaveProvider = defaultSickProvider.IsChecked == true ? SickLeaveProvider.Built : SickLeaveProvider.OneC;
        App.Data.Settings.UseAcrylicBackdrop = backdrop.IsChecked == true;
        // The NumberBox limits are 7–3650 days and 5–180 minutes; the cast truncates any
        // fractional value.
        App.Data.Settings.LogRetentionDays = (int)retention.Value;
        // The colour is saved as Color.ToString() and read back through BrushFor, so BrushFor has
        // to accept that format as well as "#316C8C".
        App.Data.Settings.ThemeColor = themeColor.Color.ToString();
        App.Data.Settings.Language = ((Localization.Lang)langs.SelectedItem).Code;
        App.Data.Settings.SessionTimeoutMinutes = (int)session.Value;
        App.Data.Settings.LockType = (LockType)lockType.SelectedIndex;

        try
        {
            // Saving comes before App.Apply so the theme and backdrop are only applied once the
            // data is stored.
            await SaveDataAsync(changedCategories: ChangeCategory.SettingsAndPermission);
            App.Apply(this);
            if (resetLayout) await Navigation.ResetAsync(Viewer);
        }
        catch
        {
            App.Data.Settings.Theme = previousTheme;
            App.Data.Settings.DefaultSickLeaveProvider = previousSickLeaveProvider;
            App.Data.Settings.UseAcrylicBackdrop = previousBackdrop;
            App.Data.Settings.LogRetentionDays = previousRetention;
            App.Data.Settings.ThemeColor = previousThemeColor;
            App.Data.Settings.Language = previousLanguage;
            App.Data.Settings.SessionTimeoutMinutes = previousSession;
            App.Data.Settings.LockType = previousLockType;
            App.Apply(this);
            throw;
        }
    }

    /// <summary>
    /// A null Viewer skips the department permission check; only read-only mode blocks it.
    /// </summary>
    private async void AddDepartment(object s, RoutedEventArgs e)
    {
        if (_readOnly || (Viewer is not null && !AccessPolicy.CanManageDepartments(Viewer))) return;
        var name = new TextBox { Header = "Название подразделения", PlaceholderText = "Например, ОТК" };
        // Guid.Empty marks the "no parent" entry and becomes ParentId null when the department is
        // saved.
        var noParent = new Department { Id = Guid.Empty, Name = "Без вышестоящего (верхний уровень)" };
        var departments = new List<Department> { noParent };
        departments.AddRange(App.Data.Departments.OrderBy(d => d.Name));
        var parent = new ComboBox { Header = "Подчиняется", DisplayMemberPath = "Name", ItemsSource = departments, HorizontalAlignment = HorizontalAlignment.Stretch, SelectedItem = App.Data.Departments.FirstOrDefault(d => d.Id == _departmentFilter) ?? noParent };
        // Type index 0 is used for top-level departments and 1 for any child; changing the parent
        // resets a type the user picked by hand.
        var type = new ComboBox { Header = "Тип подразделения", ItemsSource = new[] { "Руководство", "Отдел", "Бюро", "Группа" }, SelectedIndex = parent.SelectedItem == noParent ? 0 : 1, HorizontalAlignment = HorizontalAlignment.Stretch };
        parent.SelectionChanged += (_, _) => type.SelectedIndex = parent.SelectedItem == noParent ? 0 : 1;
        var panel = new StackPanel { Spacing = 10, Width = 400, Children = { name, parent, type } };
        if (await Dialog("Новое подразделение", panel, "Добавить").ShowAsync() != ContentDialogResult.Primary) return;
        if (string.IsNullOrWhiteSpace(name.Text) || parent.SelectedItem is not Department selectedParent || type.SelectedIndex < 0)
        {
            await AlertAsync("Проверьте подразделение", "Укажите название, тип и подчинение.");
            return;
        }
        var parentId = selectedParent.Id == Guid.Empty ? null : (Guid?)selectedParent.Id;
        // Names must be unique only among siblings with the same parent, ignoring case, after
        // trimming.
        if (App.Data.Departments.Any(d => d.ParentId == parentId && d.Name.Equals(name.Text.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            await AlertAsync("Подразделение существует", "На выбранном уровне уже есть подразделение с таким названием.");
            return;
        }
        // Order is set to the current count, so a new department goes after all existing ones.
        var department = new Department { Name = name.Text.Trim(), Type = (DepartmentType)type.SelectedIndex, ParentId = parentId, Order = App.Data.Departments.Count };
        App.Data.Departments.Add(department);
        App.Changed(null, "Создано подразделение", department.Name);
    }
    private async void EditDepartment(object s, RoutedEventArgs e)
    {
        if (_departmentFilter is null || _readOnly) return;
        var department = App.Data.Departments.First(d => d.Id == _departmentFilter);
        var viewer = Viewer;
        if (viewer is not null && !AccessPolicy.CanManageDepartments(viewer)) return;
        // The department and its descendants are left out of the parent list so it cannot be
        // placed under itself and create a cycle.
        var descendants = Descendants(App.Data, department.Id);
        var name = new TextBox { Header = "Название", Text = department.Name };
        // A top-level department has no parent in the list, so SelectedItem is null and saving
        // keeps ParentId null.
        var parent = new ComboBox { Header = "Подчиняется", DisplayMemberPath = "Name", ItemsSource = App.Data.Departments.Where(d => !descendants.Contains(d.Id)).OrderBy(d => d.Name).ToList(), HorizontalAlignment = HorizontalAlignment.Stretch, SelectedItem = App.Data.Departments.FirstOrDefault(d => d.Id == department.ParentId) };
        var types = new[] { "Руководитель", "Отдел", "Бюро", "Группа" };
        var type = new ComboBox { Header = "Тип", ItemsSource = types, SelectedIndex = (int)department.Type, HorizontalAlignment = HorizontalAlignment.Stretch };
        var panel = new StackPanel { Spacing = 10, Width = 380, Children = { name, parent, type } };
        var result = await Dialog("Редактирование подразделения", panel, Loc.T("common.save"), Loc.T("common.cancel"), Loc.T("common.delete")).ShowAsync();
        if (result == ContentDialogResult.Secondary)
        {
            if (await ConfirmAsync("Удалить подразделение?", department.Name))
            {
                // Only this department is removed; its children and employees keep their ids.
                App.Data.Departments.Remove(department);
                _departmentFilter = null;
                App.Changed(null, "Удалено подразделение", department.Name);
            }
            return;
        }
        if (result != ContentDialogResult.Primary || string.IsNullOrWhiteSpace(name.Text)) return;
        // If the parent combo is left empty the department becomes top-level.
        var parentId = parent.SelectedItem is Department d && d.Id != Guid.Empty ? (Guid?)d.Id : null;
        if (App.Data.Departments.Any(d => d.Id != department.Id && d.ParentId == parentId && d.Name.Equals(name.Text.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            await AlertAsync("Подразделение существует", "На выбранном уровне уже есть подразделение с таким названием.");
            return;
        }
        department.Name = name.Text.Trim();
        department.ParentId = parentId;
        department.Type = (DepartmentType)type.SelectedIndex;
        App.Changed(null, "Изменено подразделение", department.Name);
    }
    private async void AddPerson(object s, RoutedEventArgs e)
    {
        if (_readOnly) return;
        var viewer = Viewer;
        // A null viewer cannot add people here, even though the department filter below still
        // allows a null viewer.
        if (viewer is null || !viewer.Questionnaire.IsComplete())
        {
            await AlertAsync("Анкета не заполнена", "Добавление сотрудника доступно только после заполнения полной анкеты.");
            return;
        }
        var allowed = App.Data.Departments.Where(d => viewer is null || AccessPolicy.CanManageEmployees(App.Data, viewer, d.Id)).OrderBy(d => d.Name).ToList();
        var name = new TextBox { Header = "Фамилия и имя", PlaceholderText = "Например, Иванов Пётр" };
        var department = new ComboBox
        {
            Header = "Подразделение",
            DisplayMemberPath = "Name",
            ItemsSource = allowed,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            SelectedItem = App.Data.Departments.FirstOrDefault(d => d.Id == _departmentFilter) ?? allowed.FirstOrDefault()
        };
        var panel = new StackPanel { Spacing = 10, Width = 380, Children = { name, department } };
        if (await Dialog("Новый сотрудник", panel, "Добавить").ShowAsync() != ContentDialogResult.Primary) return;
        if (string.IsNullOrWhiteSpace(name.Text) || department.SelectedItem is not Department selected)
        {
            await AlertAsync("Проверьте данные", "Укажите фамилию, имя и подразделение сотрудника.");
            return;
        }
        if (App.Data.People.Any(p => p.DepartmentId == selected.Id && p.FullName.Equals(name.Text.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            await AlertAsync("Сотрудник существует", "В этом подразделении уже есть сотрудник с таким ФИО.");
            return;
        }
        var person = new Employee { FullName = name.Text.Trim(), DepartmentId = selected.Id, Position = "Сотрудник", HireDate = DateOnly.FromDateTime(DateTime.Today) };
        DateOnly today = DateOnly.FromDateTime(DateTime.Today);
        // A default calendar-year work year is created with the person. It is inherited when an
        // older balance exists before 1 January of this year.
        var year = new LeaveWorkYear { PersonId = person.Id, From = new DateOnly(today.Year, 1, 1), To = new DateOnly(today.Year, 12, 31), IsDefault = true, IsInherited = HasOlderBalance(person.Id, new DateOnly(today.Year, 1, 1)) };
        // The person and the work year are added together so the person never exists without a
        // default year.
        App.Data.People.Add(person); App.Data.LeaveWorkYears.Add(year); App.Changed(person.Id, "Создан", person.FullName, person.FullName);
    }
    private async void EditPerson(object s, RoutedEventArgs e)
    {
        if (Selected is null || _readOnly) return;
        var person = App.Data.People.First(p => p.Id == Selected);
        var viewer = Viewer;
        if (!CanManagePerson(person, viewer)) return;

        var name = new TextBox { Header = "Фамилия и имя", Text = person.FullName };
        var position = new TextBox { Header = "Должность", Text = person.Position };
        var hireDate = RequiredDatePicker(person.HireDate.ToDateTime(TimeOnly.MinValue));
        var department = new ComboBox
        {
            Header = "Подразделение",
            DisplayMemberPath = "Name",
            ItemsSource = App.Data.Departments
                .Where(d => d.Id != person.DepartmentId && AccessPolicy.CanManageEmployees(App.Data, viewer, d.Id))
                .OrderBy(d => d.Name)
                .ToList(),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        var panel = new StackPanel { Spacing = 10, Width = 380, Children = { name, position, hireDate, department } };
        var result = await Dialog("Редактирование сотрудника", panel, Loc.T("common.save"), Loc.T("common.cancel"), Loc.T("common.delete")).ShowAsync();
        if (result == ContentDialogResult.Secondary)
        {
            if (await ConfirmAsync("Удалить сотрудника?", person.FullName))
            {
                RemovePerson(person);
                App.Changed(null, "Удалён сотрудник", person.FullName);
            }
            return;
        }
        if (result != ContentDialogResult.Primary || string.IsNullOrWhiteSpace(name.Text)) return;
        string trimmed = name.Text.Trim();
        // The duplicate check uses the target department, or the current one when none is picked.
        if (App.Data.People.Any(p => p.Id != person.Id && p.DepartmentId == (department.SelectedItem is Department selected ? selected.Id : person.DepartmentId) && p.FullName.Equals(trimmed, StringComparison.OrdinalIgnoreCase)))
        {
            await AlertAsync("Сотрудник существует", "В этом подразделении уже есть сотрудник с таким ФИО.");
            return;
        }
        person.FullName = name.Text.Trim();
        person.Position = position.Text.Trim();
        person.HireDate = Date(hireDate);
        if (department.SelectedItem is Department d) person.DepartmentId = d.Id;
        App.Changed(person.Id, "Изменён сотрудник", person.FullName);
    }
    private async void ArchivePerson(object s, RoutedEventArgs e)
    {
        // Confirmation comes before the permission check, so a user without rights still sees the
        // prompt and then nothing happens.
        if (Selected is null || _readOnly || !await ConfirmAsync("Архивировать сотрудника?")) return;
        var person = App.Data.People.First(p => p.Id == Selected);
        var viewer = Viewer;
        if (!CanManagePerson(person, viewer)) return;
        person.IsArchived = true;
        App.Changed(person.Id, "Сотрудник архивирован");
        Selected = null;
        ShowToast("Сотрудник архивирован");
    }
}
