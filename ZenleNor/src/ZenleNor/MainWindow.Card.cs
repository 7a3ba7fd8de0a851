using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using ZenleNor.Core;
using static ZenleNor.CardLayout;

namespace ZenleNor;

public sealed partial class MainWindow
{
    private sealed partial class EmployeeCard
    {
        public MainWindow window;
        public Employee person;
        public TabView tabs;
        public TextBox year, sickYear, name, position, color, notes, phone, extension, photo;
        public ComboBox department, role;
        public CalendarDatePicker hire;
        public NumberBox annual, additional;
        public TextBlock error;
        public StackPanel leaveRows, sickRows;
        /// <summary>
        /// manager is true only when editable is.
        /// </summary>
        public bool manager, editable;

        /// <summary>
        /// Does nothing when no card is open.
        /// </summary>
        internal void Close() => window._closeEmployeeCard?.Invoke();

        /// <summary>
        /// Lists the vacations that ShowsVacation lets through, newest first, each with its actions.
        /// </summary>
        internal void RefreshVacations()
        {
            leaveRows.Children.Clear();
            foreach (var leave in App.Data.Vacations.Where(ShowsVacation).OrderByDescending(v => v.From))
            {
                var row = new VacationRow { leave = leave, card = this };
                // Days count both ends, so 01.07 to 14.07 shows 14 дн. An archived vacation shows
                // "Архив" in place of its status.
                leaveRows.Children.Add(Label($"{leave.From:dd.MM.yyyy} — {leave.To:dd.MM.yyyy} · {leave.To.DayNumber - leave.From.DayNumber + 1} дн. · {leave.Type.For()} · {(leave.IsArchived ? "Архив" : leave.Status.For())}\n{leave.Note}"));
                var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                if (editable) actions.Children.Add(SecondaryButton("Изменить", row.Edit));
                // Archived vacations cannot be split or have a day removed from here.
                if (editable && !leave.IsArchived) actions.Children.Add(SecondaryButton("Разделить / удалить день…", row.Split));
                actions.Children.Add(SecondaryButton("Показать в календаре", row.ShowInCalendar));
                if (editable) actions.Children.Add(SecondaryButton("Удалить…", row.Delete));
                leaveRows.Children.Add(actions);
            }
            // A placeholder stands in when the filter lets nothing through, so the list is never
            // blank.
            if (leaveRows.Children.Count == 0) leaveRows.Children.Add(Label("Отпусков нет"));
        }
    }

    private sealed partial class SickLeaveRow
    {
        internal async Task DeleteAsync()
        {
            var person = filter.card.person;
            // Declining leaves the data and the audit untouched.
            if (!await filter.card.window.ConfirmAsync("Удалить больничный?", $"{sick.From:d} — {sick.To:d}")) return;
            App.Data.SickLeaves.Remove(sick);
            App.Changed(person.Id, "Удалён больничный", $"{sick.From:d} — {sick.To:d}");
        }
    }

    /// <summary>
    /// The employee card: an overlay over the window with five tabs, open until Close, Escape or an
    /// action closes it; an action opens it again (EmployeeCard.Run). Viewers who may not edit see
    /// the fields disabled.
    /// </summary>
    private Task ShowEmployeeAsync(Employee person)
    {
        // Only one card is open at a time, and a second call while one is open does nothing.
        if (_cardOpen) return Task.CompletedTask;
        var viewer = Viewer;
        var card = new EmployeeCard { window = this, person = person, tabs = new TabView { TabWidthMode = TabViewWidthMode.Equal, IsAddTabButtonVisible = false } };
        // Editing needs a writable window, a known viewer and the right to edit this person's
        // vacations.
        card.editable = !_readOnly && viewer is not null && AccessPolicy.CanEditVacation(App.Data, viewer, person);
        // editable already requires a viewer, so viewer! holds here and in the fields below.
        card.manager = card.editable && AccessPolicy.CanManageEmployees(App.Data, viewer!, person.DepartmentId);
        StackPanel Tab(string header)
        {
            var panel = new StackPanel { Spacing = 12, Padding = new Thickness(0, 16, 12, 16) };
            card.tabs.TabItems.Add(new TabViewItem { Header = header, IsClosable = false, Content = new ScrollViewer { Content = panel } });
            return panel;
        }
        // A tab with a year box, the add button for those who may edit, and the list it returns.
        StackPanel YearTab(string header, string add, Action addAction, out TextBox year)
        {
            var panel = Tab(header);
            // The year box starts at the year the window shows.
            year = new TextBox { Header = "Год", Text = _year.ToString(Russian), Width = 120, HorizontalAlignment = HorizontalAlignment.Left };
            panel.Children.Add(year);
            if (card.editable) panel.Children.Add(ActionButton(add, addAction));
            var rows = new StackPanel { Spacing = 6 };
            panel.Children.Add(rows);
            return rows;
        }

        var main = Tab("Основные сведения");
        card.error = Err();
        card.name = Txt(person.FullName); card.position = Txt(person.Position); card.color = Txt(person.Color); card.notes = Txt(person.Notes);
        card.phone = Txt(person.MobilePhone); card.extension = Txt(person.InternalPhone); card.photo = Txt(person.Photo);
        // The list holds the person's own department so it can be shown selected. A manager also
        // gets each department the viewer may manage, and only a manager may change the choice.
        card.department = BoundBox(App.Data.Departments.Where(d => d.Id == person.DepartmentId || card.manager && AccessPolicy.CanManageEmployees(App.Data, viewer!, d.Id)).OrderBy(d => d.Name).ToArray(), "Name", d => d.Id == person.DepartmentId, box => box.IsEnabled = card.manager);
        card.hire = DateFieldAllowEmpty(person.HireDate);
        card.annual = new NumberBox { Value = person.AnnualLeaveDays, Minimum = 0, Maximum = 365, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline };
        card.additional = new NumberBox { Value = person.AdditionalLeaveDays, Minimum = 0, Maximum = 365, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline };
        // The index is role + 1 to match RoleNames, which holds only while EmployeeRole's values
        // run 0, 1, 2… without gaps. Changing the role also needs the right to manage departments.
        card.role = new ComboBox { ItemsSource = RoleNames(), SelectedIndex = person.ManagementRole is { } held ? (int)held + 1 : 0, HorizontalAlignment = HorizontalAlignment.Stretch, IsEnabled = card.manager && AccessPolicy.CanManageDepartments(viewer!) };
        // These fields change only for those who may manage the employee.
        foreach (var field in new Control[] { card.name, card.position, card.color, card.notes, card.hire, card.annual, card.additional }) field.IsEnabled = card.manager;
        // Contact and photo fields are open to anyone who may edit this card.
        foreach (var field in new Control[] { card.phone, card.extension, card.photo }) field.IsEnabled = card.editable;
        // With two columns, each pair of labels sits above its pair of fields.
        main.Children.Add(Section("Сотрудник", "", card.error,
            Grid(2, Label("ФИО"), Label("Должность"), card.name, card.position, Label("Подразделение"), Label("Роль"), card.department, card.role,
                Label("Дата приёма"), Label("Цвет (#RRGGBB)"), card.hire, card.color, Label("Основной отпуск, дн."), Label("Дополнительный отпуск, дн."), card.annual, card.additional,
                Label("Мобильный телефон"), Label("Внутренний телефон"), card.phone, card.extension),
            Label("Заметки"), card.notes));
        var avatar = new PersonPicture { DisplayName = person.FullName, Width = 96, Height = 96, HorizontalAlignment = HorizontalAlignment.Left };
        // The photo is looked up in the Avatars folder beside the data file. With no photo the
        // path is null, File.Exists returns false, and no picture is loaded.
        var photoFile = person.Photo is null ? null : Path.Combine(Path.GetDirectoryName(App.Store!.FilePath)!, "Avatars", person.Photo);
        if (File.Exists(photoFile)) avatar.ProfilePicture = new BitmapImage(new Uri(photoFile));
        var photo = Section("Фотография", "JPG или PNG; файл хранится в папке Avatars рядом с файлом данных.", avatar, Label("Файл фотографии"), card.photo);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        if (card.editable)
        {
            photo.Children.Add(SecondaryButton("Загрузить фотографию…", async () => await UploadPhotoAsync(person, card.photo, card.error, () =>
            {
                person.Photo = card.photo.Text;
                App.Changed(person.Id, "Изменена фотография сотрудника", card.photo.Text);
                return Task.CompletedTask;
            }, avatar, avatar)));
            // This clears only the field and the preview.
            photo.Children.Add(SecondaryButton("Убрать фотографию", () => { card.photo.Text = ""; avatar.ProfilePicture = null; }));
            buttons.Children.Add(ActionButton("Сохранить сведения", card.Save));
        }
        if (card.manager)
        {
            buttons.Children.Add(SecondaryButton("Перенести…", () => card.Run(() => MoveEmployeeAsync(person))));
            buttons.Children.Add(SecondaryButton("Удалить сотрудника…", () => card.Run(() => DeleteEmployeeAsync(person))));
        }
        main.Children.Add(photo);
        main.Children.Add(buttons);

        card.leaveRows = YearTab("Отпуска", "Добавить отпуск", card.AddVacation, out card.year);
        card.year.TextChanged += card.Year_TextChanged;
        card.RefreshVacations();

        var balancePanel = Tab("Баланс");
        // The balance is taken as of 31 December of the year the window shows.
        var balance = LeaveBalance.Calculate(App.Data, person, new DateOnly(_year, 12, 31));
        balancePanel.Children.Add(Label($"По рабочим годам на 31.12.{_year}"));
        foreach (var type in new[] { LeaveType.Annual, LeaveType.Additional })
        {
            var lines = Section(type.For());
            foreach (var line in balance.Lines.Where(new BalanceTypeFilter { type = type }.Matches))
                lines.Children.Add(Label($"{(line.From is null ? "Рабочий год не установлен" : $"{line.From:dd.MM.yyyy} — {line.To:dd.MM.yyyy}")}: норма {line.Entitlement}, корректировка {line.Adjustment}, факт {line.Used}, план {line.Planned}, остаток {line.Remaining}, после плана {line.AfterPlan}"));
            balancePanel.Children.Add(lines);
        }
        // Each warning gets its own block in the danger colour.
        foreach (var warning in balance.Warnings) { var text = Err(); text.Text = warning; balancePanel.Children.Add(text); }
        if (card.manager)
        {
            balancePanel.Children.Add(ActionButton("Корректировка остатка…", card.AdjustBalance));
            balancePanel.Children.Add(ActionButton("Рабочие годы…", card.EditWorkYears));
        }

        card.sickRows = YearTab("Больничные", "Внести больничный", card.AddSickLeave, out card.sickYear);
        card.sickYear.TextChanged += card.SickYear_TextChanged;
        card.RefreshSickLeaves();

        var history = Tab("История");
        foreach (var entry in App.Data.Audit.Where(card.IsAboutPerson).OrderByDescending(a => a.At))
            history.Children.Add(Label($"{entry.At.ToLocalTime():dd.MM.yyyy HH:mm} · {entry.ActorName} · {entry.Action}\n{entry.Details}"));
        if (history.Children.Count == 0) history.Children.Add(Label("Записей нет"));

        // The card reopens on the tab last chosen for this person, or on the first tab.
        card.tabs.SelectedIndex = _employeeTabs.GetValueOrDefault(person.Id);
        card.tabs.SelectionChanged += card.Tabs_SelectionChanged;
        var close = new Button { Content = "Закрыть", VerticalAlignment = VerticalAlignment.Top };
        var header = new Grid { ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto } } };
        header.Children.Add(new TextBlock { Text = person.FullName, Style = (Style)Application.Current.Resources["TitleTextBlockStyle"], TextWrapping = TextWrapping.Wrap });
        header.Children.Add(close);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(close, 1);
        var layout = new Grid { RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition() }, Children = { header, card.tabs } };
        Microsoft.UI.Xaml.Controls.Grid.SetRow(card.tabs, 1);
        var overlay = new Grid { Background = (Brush)Application.Current.Resources["SolidBackgroundFillColorBaseBrush"], Padding = new Thickness(24), Children = { layout } };

        // The window's own content is hidden under the card and comes back as it was.
        var underlying = Root.Children.Select(child => (child, child.Visibility)).ToArray();
        void Close()
        {
            // Clearing the hook first makes later window-level closes do nothing until another
            // card opens.
            _closeEmployeeCard = null;
            Root.Children.Remove(overlay);
            foreach (var (child, visibility) in underlying) child.Visibility = visibility;
            _cardOpen = false;
        }
        close.Click += (_, _) => Close();
        // _cardOpen stays set until Close runs, which blocks any second card.
        _cardOpen = true;
        _closeEmployeeCard = Close;
        // Collapsing must come after the snapshot above, or Close would bring every child back
        // collapsed.
        foreach (var (child, _) in underlying) child.Visibility = Visibility.Collapsed;
        Root.Children.Add(overlay);
        overlay.Loaded += card.Overlay_Loaded;
        // Focus is queued so it runs once the overlay is in the visual tree.
        DispatcherQueue.TryEnqueue(card.FocusFirstField);
        // The returned task is complete at once, and the card stays open after it.
        return Task.CompletedTask;
    }
}
