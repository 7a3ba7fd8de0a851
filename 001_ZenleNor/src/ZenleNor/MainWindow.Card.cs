using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using ZenleNor.Core;
using static ZenleNor.CardLayout;

namespace ZenleNor;

public sealed partial class MainWindow
{
    private sealed partial class bk
    {
        public MainWindow qc;
        public Employee person;
        public TabView tabs;
        public TextBox year, sickYear, name, position, color, notes, phone, extension, photo;
        public ComboBox department, role;
        public CalendarDatePicker hire;
        public NumberBox annual, additional;
        public TextBlock error;
        public StackPanel leaveRows, sickRows;
        public bool manager, editable;
        public Func<Task> qf, qg, qh, qi;

        internal void ql() => qc._closeEmployeeCard?.Invoke();

        /// <summary>
        /// Lists the vacations that qx lets through, newest first, each with its actions.
        /// </summary>
        internal void qw()
        {
            leaveRows.Children.Clear();
            foreach (var leave in App.Data.Vacations.Where(qx).OrderByDescending(v => v.From))
            {
                var row = new bl { leave = leave, ro = this };
                leaveRows.Children.Add(Label($"{leave.From:dd.MM.yyyy} — {leave.To:dd.MM.yyyy} · {leave.To.DayNumber - leave.From.DayNumber + 1} дн. · {leave.Type.For()} · {(leave.IsArchived ? "Архив" : leave.Status.For())}\n{leave.Note}"));
                var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                if (editable) actions.Children.Add(SecondaryButton("Изменить", row.rt));
                if (editable && !leave.IsArchived) actions.Children.Add(SecondaryButton("Разделить / удалить день…", row.rv));
                actions.Children.Add(SecondaryButton("Показать в календаре", row.rx));
                if (editable) actions.Children.Add(SecondaryButton("Удалить…", row.ry));
                leaveRows.Children.Add(actions);
            }
            if (leaveRows.Children.Count == 0) leaveRows.Children.Add(Label("Отпусков нет"));
        }
    }

    private sealed partial class bo
    {
        internal async Task sl()
        {
            var person = sf.sc.person;
            if (!await sf.sc.qc.ConfirmAsync("Удалить больничный?", $"{sick.From:d} — {sick.To:d}")) return;
            App.Data.SickLeaves.Remove(sick);
            App.Changed(person.Id, "Удалён больничный", $"{sick.From:d} — {sick.To:d}");
        }
    }

    /// <summary>
    /// The employee card: an overlay over the window with five tabs, open until Close, Escape or an
    /// action closes it; an action opens it again (bk.qp). Viewers who may not edit see the
    /// fields disabled.
    /// </summary>
    private Task ShowEmployeeAsync(Employee person)
    {
        if (_cardOpen) return Task.CompletedTask;
        var viewer = Viewer;
        var c = new bk { qc = this, person = person, tabs = new TabView { TabWidthMode = TabViewWidthMode.Equal, IsAddTabButtonVisible = false } };
        c.editable = !_readOnly && viewer is not null && AccessPolicy.CanEditVacation(App.Data, viewer, person);
        c.manager = c.editable && AccessPolicy.CanManageEmployees(App.Data, viewer!, person.DepartmentId);
        StackPanel Tab(string header)
        {
            var panel = new StackPanel { Spacing = 12, Padding = new Thickness(0, 16, 12, 16) };
            c.tabs.TabItems.Add(new TabViewItem { Header = header, IsClosable = false, Content = new ScrollViewer { Content = panel } });
            return panel;
        }
        // A tab with a year box, the add button for those who may edit, and the list it returns.
        StackPanel YearTab(string header, string add, Action addAction, out TextBox year)
        {
            var panel = Tab(header);
            year = new TextBox { Header = "Год", Text = _year.ToString(Russian), Width = 120, HorizontalAlignment = HorizontalAlignment.Left };
            panel.Children.Add(year);
            if (c.editable) panel.Children.Add(ActionButton(add, addAction));
            var rows = new StackPanel { Spacing = 6 };
            panel.Children.Add(rows);
            return rows;
        }

        var main = Tab("Основные сведения");
        c.error = Err();
        c.name = Txt(person.FullName); c.position = Txt(person.Position); c.color = Txt(person.Color); c.notes = Txt(person.Notes);
        c.phone = Txt(person.MobilePhone); c.extension = Txt(person.InternalPhone); c.photo = Txt(person.Photo);
        c.department = BoundBox(App.Data.Departments.Where(d => d.Id == person.DepartmentId || c.manager && AccessPolicy.CanManageEmployees(App.Data, viewer!, d.Id)).OrderBy(d => d.Name).ToArray(), "Name", d => d.Id == person.DepartmentId, box => box.IsEnabled = c.manager);
        c.hire = DateFieldAllowEmpty(person.HireDate);
        c.annual = new NumberBox { Value = person.AnnualLeaveDays, Minimum = 0, Maximum = 365, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline };
        c.additional = new NumberBox { Value = person.AdditionalLeaveDays, Minimum = 0, Maximum = 365, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline };
        c.role = new ComboBox { ItemsSource = RoleNames(), SelectedIndex = person.ManagementRole is { } held ? (int)held + 1 : 0, HorizontalAlignment = HorizontalAlignment.Stretch, IsEnabled = c.manager && AccessPolicy.CanManageDepartments(viewer!) };
        foreach (var field in new Control[] { c.name, c.position, c.color, c.notes, c.hire, c.annual, c.additional }) field.IsEnabled = c.manager;
        foreach (var field in new Control[] { c.phone, c.extension, c.photo }) field.IsEnabled = c.editable;
        main.Children.Add(Section("Сотрудник", "", c.error,
            Grid(2, Label("ФИО"), Label("Должность"), c.name, c.position, Label("Подразделение"), Label("Роль"), c.department, c.role,
                Label("Дата приёма"), Label("Цвет (#RRGGBB)"), c.hire, c.color, Label("Основной отпуск, дн."), Label("Дополнительный отпуск, дн."), c.annual, c.additional,
                Label("Мобильный телефон"), Label("Внутренний телефон"), c.phone, c.extension),
            Label("Заметки"), c.notes));
        var avatar = new PersonPicture { DisplayName = person.FullName, Width = 96, Height = 96, HorizontalAlignment = HorizontalAlignment.Left };
        var photoFile = person.Photo is null ? null : Path.Combine(Path.GetDirectoryName(App.Store!.FilePath)!, "Avatars", person.Photo);
        if (File.Exists(photoFile)) avatar.ProfilePicture = new BitmapImage(new Uri(photoFile));
        var photo = Section("Фотография", "JPG или PNG; файл хранится в папке Avatars рядом с файлом данных.", avatar, Label("Файл фотографии"), c.photo);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        if (c.editable)
        {
            photo.Children.Add(SecondaryButton("Загрузить фотографию…", async () => await UploadPhotoAsync(person, c.photo, c.error, () =>
            {
                person.Photo = c.photo.Text;
                App.Changed(person.Id, "Изменена фотография сотрудника", c.photo.Text);
                return Task.CompletedTask;
            }, avatar, avatar)));
            photo.Children.Add(SecondaryButton("Убрать фотографию", () => { c.photo.Text = ""; avatar.ProfilePicture = null; }));
            buttons.Children.Add(ActionButton("Сохранить сведения", c.rk));
        }
        if (c.manager)
        {
            buttons.Children.Add(SecondaryButton("Перенести…", () => c.qp(() => MoveEmployeeAsync(person))));
            buttons.Children.Add(SecondaryButton("Удалить сотрудника…", () => c.qp(() => DeleteEmployeeAsync(person))));
        }
        main.Children.Add(photo);
        main.Children.Add(buttons);

        c.leaveRows = YearTab("Отпуска", "Добавить отпуск", c.qz, out c.year);
        c.year.TextChanged += c.qy;
        c.qw();

        var balancePanel = Tab("Баланс");
        var balance = LeaveBalance.Calculate(App.Data, person, new DateOnly(_year, 12, 31));
        balancePanel.Children.Add(Label($"По рабочим годам на 31.12.{_year}"));
        foreach (var type in new[] { LeaveType.Annual, LeaveType.Additional })
        {
            var lines = Section(type.For());
            foreach (var line in balance.Lines.Where(new bm { type = type }.sb))
                lines.Children.Add(Label($"{(line.From is null ? "Рабочий год не установлен" : $"{line.From:dd.MM.yyyy} — {line.To:dd.MM.yyyy}")}: норма {line.Entitlement}, корректировка {line.Adjustment}, факт {line.Used}, план {line.Planned}, остаток {line.Remaining}, после плана {line.AfterPlan}"));
            balancePanel.Children.Add(lines);
        }
        foreach (var warning in balance.Warnings) { var text = Err(); text.Text = warning; balancePanel.Children.Add(text); }
        if (c.manager)
        {
            balancePanel.Children.Add(ActionButton("Корректировка остатка…", c.rb));
            balancePanel.Children.Add(ActionButton("Рабочие годы…", c.rd));
        }

        c.sickRows = YearTab("Больничные", "Внести больничный", c.rh, out c.sickYear);
        c.sickYear.TextChanged += c.rg;
        c.rf();

        var history = Tab("История");
        foreach (var entry in App.Data.Audit.Where(c.rj).OrderByDescending(a => a.At))
            history.Children.Add(Label($"{entry.At.ToLocalTime():dd.MM.yyyy HH:mm} · {entry.ActorName} · {entry.Action}\n{entry.Details}"));
        if (history.Children.Count == 0) history.Children.Add(Label("Записей нет"));

        c.tabs.SelectedIndex = _employeeTabs.GetValueOrDefault(person.Id);
        c.tabs.SelectionChanged += c.rl;
        var close = new Button { Content = "Закрыть", VerticalAlignment = VerticalAlignment.Top };
        var header = new Grid { ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto } } };
        header.Children.Add(new TextBlock { Text = person.FullName, Style = (Style)Application.Current.Resources["TitleTextBlockStyle"], TextWrapping = TextWrapping.Wrap });
        header.Children.Add(close);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(close, 1);
        var layout = new Grid { RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition() }, Children = { header, c.tabs } };
        Microsoft.UI.Xaml.Controls.Grid.SetRow(c.tabs, 1);
        var overlay = new Grid { Background = (Brush)Application.Current.Resources["SolidBackgroundFillColorBaseBrush"], Padding = new Thickness(24), Children = { layout } };

        // The window's own content is hidden under the card and comes back as it was.
        var underlying = Root.Children.Select(child => (child, child.Visibility)).ToArray();
        void Close()
        {
            _closeEmployeeCard = null;
            Root.Children.Remove(overlay);
            foreach (var (child, visibility) in underlying) child.Visibility = visibility;
            _cardOpen = false;
        }
        close.Click += (_, _) => Close();
        _cardOpen = true;
        _closeEmployeeCard = Close;
        foreach (var (child, _) in underlying) child.Visibility = Visibility.Collapsed;
        Root.Children.Add(overlay);
        overlay.Loaded += c.rm;
        DispatcherQueue.TryEnqueue(c.rn);
        return Task.CompletedTask;
    }
}
