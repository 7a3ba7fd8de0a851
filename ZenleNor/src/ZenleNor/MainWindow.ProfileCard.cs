/*
 * Builds and shows a full-window employee card over the main view, with tabs for personal data,
 * work, annual leave, sick leave and history. The card is gated by AccessPolicy: people the viewer
 * may not see get an alert, and only managers of the employee's department get editable fields and
 * save or delete buttons. The overlay hides the window's other children until Close restores them,
 * and ShowEmployeeCard does not return until then. Edits go through a local Action helper that
 * reports exceptions in the card and then refreshes the window and reopens the card.
 * UploadPhotoAsync copies a picked image into the Avatars folder beside the data file.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using WinRT.Interop;
using ZenleNor.Core;
using static ZenleNor.CardLayout;
namespace ZenleNor;

public sealed partial class MainWindow
{
    /// <summary>
    /// Opens the sick-leave editor for the employee selected in settings. It opens when that
    /// employee is not found, when the viewer is that employee, or when the viewer may edit that
    /// employee's vacations; otherwise it shows an alert.
    /// </summary>
    async Task ShowAddSickLeaveAll()
    {
        var personId = App.Settings.CurrentEmployeeId;
        var person = App.Data.Employees.FirstOrDefault(e => e.Id == personId);
        if (person is null || Viewer.Id == person.Id)
            await EditSickLeave(person);
        else if (AccessPolicy.CanEditVacation(App.Data, Viewer, person))
            await EditSickLeave(person);
        else
            await AlertAsync("Внести больничный", "Выберите своего сотрудника в меню «Сотрудник».");
    }

    /// <summary>
    /// Only one card can be open at a time: a second call returns at once while _cardOpen is set.
    /// </summary>
    async Task ShowEmployeeCard(Employee person)
    {
        if (_cardOpen)
            return;
        // With no Viewer the visibility check is skipped and the card opens.
        if (Viewer is not null && !AccessPolicy.CanSee(App.Data, Viewer, person))
        {
            await AlertAsync("Карточка сотрудника",
                "Данные сотрудника доступны председателю администрации, своего подразделения и коллеге по отпуску. Личные данные видят только сам сотрудник и председатель администрации.");
            return;
        }
        _cardOpen = true;
        var manager = AccessPolicy.CanManageEmployees(App.Data, Viewer, person.DepartmentId);
        var editable = AccessPolicy.CanEditVacation(App.Data, Viewer, person);
        // The focused control is remembered so Close can give focus back to it.
        var previousFocus = FocusManager.GetFocusedElement(Root.XamlRoot) as Control;
        // Completed by Close; the final await on it keeps this method running until the card is
        // dismissed.
        var completion = new TaskCompletionSource();
        var overlay = new Grid { Background = BrushFor(App.Settings.AccentColor), Padding = new Thickness(30) };
        // Each child of Root is paired with its current visibility so Close can restore exactly
        // what was visible, not just make everything visible.
        var underlying = Root.Children.Select(c => (c, c.Visibility)).ToArray();
        // Can run more than once, from the Escape key and the close button. TrySetResult does not
        // throw on a second call.
        void Close()
        {
            // Cleared first so code outside the card cannot call this closer after the card is
            // gone.
            _closeEmployeeCard = null;
            Root.Children.Remove(overlay);
            foreach (var (item, visibility) in underlying)
                item.Visibility = visibility;
            _cardOpen = false;
            previousFocus?.Focus(FocusState.Programmatic);
            completion.TrySetResult();
        }
        _closeEmployeeCard = Close;
        var tabs = new TabView { TabWidthMode = TabViewWidthMode.Equal, IsAddTabButtonVisible = false };
        StackPanel CreateTab(string name)
        {
            var panel = new StackPanel { Spacing = 16, Padding = new Thickness(0, 18, 0, 20) };
            tabs.TabItems.Add(new TabViewItem
            {
                Header = name,
                IsClosable = false,
                Content = new ScrollViewer
                {
                    Content = panel,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
                }
            });
            return panel;
        }
        var personalTab = CreateTab("Личное");
        var workTab = CreateTab("Работа");
        var annualTab = CreateTab("Ежегодный");
        var sickTab = CreateTab("Больничные");
        var historyTab = CreateTab("История");
        TextBox photo;
        var avatar = new PersonPicture() { Width = 236, Height = 172, DisplayName = person.FullName, ProfilePicture = null, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(30, 34, 30, 22) };
        var headerAvatar = new PersonPicture { DisplayName = person.FullName, Width = 52, Height = 52 };
        // The photo path is built from the data file's folder, matching where UploadPhotoAsync
        // writes. File.Exists returns false for a null path, so an employee without a photo keeps
        // the initials picture.
        var photoFile = person.Photo is null ? null : Path.Combine(Path.GetDirectoryName(App.Store!.FilePath)!, "Avatars", person.Photo);
        if (File.Exists(photoFile)) avatar.ProfilePicture = headerAvatar.ProfilePicture = new BitmapImage(new Uri(photoFile));
        var error = Err();
        // Runs an edit and, if it succeeds, refreshes the main view and departments and reopens
        // the card so it shows fresh data. The reopen only takes effect if the action already
        // closed this card, because ShowEmployeeCard returns early while _cardOpen is true.
        // Because this is async void, every exception must be caught here; the message appears in
        // the card's error line.
        async void Action(Func<Task> action)
        {
            error.Text = "";
            try
            {
                await action();
                Refresh();
                PopulateDepartments();
                await ShowEmployeeCard(person);
            }
            catch (Exception ex)
            {
                error.Text = ex.Message;
            }
        }
        var photoButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        photo = Txt(person.Photo);
        photoButtons.Children.Add(SecondaryButton("Добавить фотографию", async () => await UploadPhotoAsync(person, photo, error, () => App.Store!.FlushAsync(App.Data), avatar, headerAvatar)));
        photoButtons.Children.Add(SecondaryButton("Удалить фотографию", () => { photo.Text = ""; avatar.ProfilePicture = null; headerAvatar.ProfilePicture = null; }));
        var name = Txt(person.FullName);
        // The department list offers only departments the viewer may manage, with the employee's
        // current department preselected.
        var department = BoundBox(App.Data.Departments.Where(d => AccessPolicy.CanManageEmployees(App.Data, Viewer, d.Id)).ToArray(), "Name", d => d.Id == person.DepartmentId, (ComboBox c) => { });
        var color = Txt(person.Color);
        var form = Section("Профиль",
            "Профиль объединяет основные сведения, рабочие данные и фотографию сотрудника.",
            Grid(3, Label("ФИО"), Label("Подразделение"), Label("Цвет")),
            Grid(3, name, department, color), error);
        var profilePanel = Section("Основное");
        profilePanel.Children.Add(form);
        personalTab.Children.Add(profilePanel);
        var phone = Txt(person.MobilePhone);
        var extension = Txt(person.InternalPhone);
        var hire = DateFieldAllowEmpty(person.HireDate);
        var position = Txt(person.Position);
        var notes = Txt(person.Notes);
        // Index 0 stands for no management role; a held role maps to its enum value plus one, so a
        // role with value 0 selects index 1.
        var role = new ComboBox { ItemsSource = RoleNames(), SelectedIndex = person.ManagementRole is { } held ? (int)held + 1 : 0, MinWidth = 240 };
        var annual = new NumberBox { Value = person.AnnualLeaveDays, Minimum = 0, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline };
        var additional = new NumberBox { Value = person.AdditionalLeaveDays, Minimum = 0, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline };
        // The newer card's closure saves the fields and splits or deletes a vacation.
        var card = new EmployeeCard { window = this, person = person, tabs = tabs, name = name, department = department, color = color, hire = hire, position = position, notes = notes, role = role, annual = annual, additional = additional, phone = phone, extension = extension, photo = photo, error = error, manager = manager };
        void Save()
        {
            error.Text = "";
            // The fields are checked and saved as the card saves them; the card closes after a save.
            Action(() => { card.Save(); return Task.CompletedTask; });
        }
        // Save, delete and the photo controls are added only for someone who manages the
        // employee's department.
        if (manager)
            personalTab.Children.Add(ActionButton("Сохранить", Save));
        if (manager)
            personalTab.Children.Add(SecondaryButton("Удалить сотрудника", () => Action(() => DeleteEmployeeAsync(person))));
        if (manager)
            personalTab.Children.Add(Section("Фотография", "Выберите JPG или PNG. Изображение сохраняется в папке Avatars рядом с файлом данных.", photoButtons));
        var personalPanel = Section("Личное", "Контакты, даты начала работы и связанные внутренние отметки доступны председателю администрации.");
        if (manager)
        {
            var personalControls = Grid(3, Label("Телефон"), Label("Добавочный"), Label("Дата найма"), phone, extension, hire);
            var detailsForm = Grid(2, Label("Должность"), Label("Заметки"), position, notes);
            personalPanel.Children.Add(personalControls);
            personalPanel.Children.Add(detailsForm);
        }
        else
        {
            // Viewers who are not managers get read-only text instead of input boxes.
            foreach (var item in new (string Label, string? Value)[]
            {
                ("Должность", person.Position), ("Телефон", person.MobilePhone), ("Добавочный", person.InternalPhone), ("Заметки", person.Notes)
            })
            {
                var value = Read(item.Label, item.Value);
                value.TextWrapping = TextWrapping.Wrap;
                personalPanel.Children.Add(value);
            }
            foreach (var item in new (string Label, string? Value)[]
            {
                ("Дата найма", person.HireDate?.ToString("dd.MM.yyyy"))
            })
                personalPanel.Children.Add(Read(item.Label, item.Value));
        }
        personalTab.Children.Add(personalPanel);

        var workPanel = Section("Работа");
        var current = App.Data.Departments.FirstOrDefault(d => d.Id == person.DepartmentId);
        if (manager)
        {
            workPanel.Children.Add(Grid(3, Label("Права доступа"), Label("Ежегодный отпуск, дн."), Label("Дополнительный отпуск, дн."), role, annual, additional));
        }
        else
        {
            workPanel.Children.Add(Read("Подразделение", current?.Name ?? "Не выбрано"));
            workPanel.Children.Add(Read("Права доступа", RoleText(person.ManagementRole)));
        }
        workPanel.Children.Add(Read("Отображаемый цвет", person.Color));
        workTab.Children.Add(workPanel);
        // With no current department the lookup matches no employee, so both supervisor lines fall
        // back to their empty text.
        var lead = App.Data.Employees.FirstOrDefault(x => x.Id == current?.ManagerId);
        workPanel.Children.Add(Read("Руководитель подразделения", lead is null ? "Не назначен" : DisplayNames.Position(lead.Position) + ": " + lead.FullName));
        workPanel.Children.Add(Read("Непосредственный руководитель", current is null || lead is null ? null : DisplayNames.Position(lead.Position) + ": " + lead.FullName));

        var leavePanel = Section("Баланс и переходящие остатки", "Баланс берётся из утверждённых и запланированных периодов за выбранный год. Графа использовано содержит только прошедшие дни.");
        var year = new TextBox { MinWidth = 120 };
        var leaveDetails = new StackPanel { Spacing = 8 };
        leavePanel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { new TextBlock { Text = "Год", VerticalAlignment = VerticalAlignment.Center }, year } });
        leavePanel.Children.Add(leaveDetails);
        annualTab.Children.Add(leavePanel);
        // Rebuilds the balance summary for the year typed in the box. Each figure is a sum over
        // all lines that LeaveBalance returns as of 31 December of that year.
        void LeaveDetails()
        {
            leaveDetails.Children.Clear();
            string y = year.Text.Trim();
            // A blank or non-numeric year falls back to the current year. For example, "abc"
            // becomes the current year, and the box is rewritten with it.
            int selectedYear = string.IsNullOrWhiteSpace(y) ? DateTime.Today.Year : int.TryParse(y, out var value) ? value : DateTime.Today.Year;
            year.Text = selectedYear.ToString();
            var lines = LeaveBalance.Calculate(App.Data, person, new DateOnly(selectedYear, 12, 31)).Lines.ToArray();
            leaveDetails.Children.Add(Label($"Положено дней: {lines.Sum(l => l.Entitlement)}"));
            leaveDetails.Children.Add(Label($"Корректировка: {lines.Sum(l => l.Adjustment)}"));
            leaveDetails.Children.Add(Label($"Использовано дней: {lines.Sum(l => l.Used)}"));
            leaveDetails.Children.Add(Label($"Будет использовано дней: {lines.Sum(l => l.Planned)}"));
            leaveDetails.Children.Add(Label($"Остаток: {lines.Sum(l => l.Remaining)}"));
        }

        var leaveRows = new StackPanel { Spacing = 8 };
        var calendarPanel = Section("Календарные планы и распределение отпусков");
        calendarPanel.Children.Add(ActionButton("Добавить отпуск", () => EditLeaveAsync(person)));
        calendarPanel.Children.Add(leaveRows);
        annualTab.Children.Add(calendarPanel);
        // Lists this employee's vacations newest first, each with buttons that depend on the
        // editable permission and the archive flag.
        void ShowLeaves()
        {
            leaveRows.Children.Clear();
            foreach (var leave in App.Data.Vacations.Where(v => v.PersonId == person.Id).OrderByDescending(v => v.From))
            {
                // The day count includes both ends: 01.07 to 14.07 gives 14 - 1 + 1 = 14 days.
                // Archived entries show "Архив" in place of their status.
                leaveRows.Children.Add(Label($"{leave.From:dd.MM.yyyy} — {leave.To:dd.MM.yyyy} · {leave.To.DayNumber - leave.From.DayNumber + 1} дн. · {DisplayNames.For(leave.Type)} · {(leave.IsArchived ? "Архив" : DisplayNames.For(leave.Status))}\n{leave.Note}"));
                if (editable)
                    leaveRows.Children.Add(ActionButton("Изменить отпуск / распределение", () => Action(() => EditLeaveAsync(person, leave))));
                if (editable && !leave.IsArchived)
                    leaveRows.Children.Add(ActionButton("Разделить период / удалить день…", () => Action(() => new VacationRow { leave = leave, card = card }.SplitAsync())));
                // The card is closed before moving to the calendar so the overlay no longer hides
                // it.
                leaveRows.Children.Add(ActionButton("Показать в календаре", () => { Close(); ShowVacation(leave); }));
                if (editable)
                    leaveRows.Children.Add(ActionButton("Удалить отпуск…", () => Action(() => new VacationRow { leave = leave, card = card }.DeleteAsync())));
            }
            if (leaveRows.Children.Count == 0)
                leaveRows.Children.Add(Label("Отпусков нет"));
        }

        var sickPanel = Section("Больничные листы", "Отдельный раздел учёта в баланс отпуска не входит.");
        var sickRows = new StackPanel { Spacing = 8 };
        var sickYear = new TextBox { MinWidth = 120, Text = DateTime.Today.Year.ToString() };
        sickPanel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { new TextBlock { Text = "Год", VerticalAlignment = VerticalAlignment.Center }, sickYear } });
        sickPanel.Children.Add(sickRows);
        sickPanel.Children.Add(ActionButton("Добавить больничный", () => EditSickLeave(person)));
        sickTab.Children.Add(sickPanel);
        // Lists sick leaves that start in the year typed in the sick-leave box. A period that
        // crosses into the next year appears only under its start year.
        void ShowSickLeaves()
        {
            sickRows.Children.Clear();
            // The loop walks a copy of the list, so removing an entry later does not disturb an
            // enumeration in progress.
            foreach (var leave in App.Data.SickLeaves.ToArray())
            {
                // If the year box does not parse, every entry is skipped and the empty-list label
                // is shown.
                if (leave.PersonId != person.Id || !int.TryParse(sickYear.Text, out var shownYear) || leave.From.Year != shownYear)
                    continue;
                sickRows.Children.Add(Label($"{leave.From:dd.MM.yyyy} — {leave.To:dd.MM.yyyy}; {leave.CalendarDays} дн."));
                if (!editable)
                    continue;
                sickRows.Children.Add(SecondaryButton("Изменить", () => Action(async () => await EditSickLeave(person, leave))));
                sickRows.Children.Add(SecondaryButton("Удалить", () => Action(async () =>
                {
                    // After a confirmed delete, the change is saved to the store and this list
                    // alone is rebuilt; the vacation balance is left as it is.
                    if (await ConfirmAsync("Удалить больничный",
                        $"Больничный период {leave.From:dd.MM.yyyy} — {leave.To:dd.MM.yyyy} будет удалён без пересчёта баланса отпусков."))
                    {
                        App.Data.SickLeaves.Remove(leave);
                        await App.Store!.FlushAsync(App.Data);
                        ShowSickLeaves();
                    }
                })));
            }
            if (sickRows.Children.Count == 0)
                sickRows.Children.Add(Label("Больничных нет"));
        }

        historyTab.Children.Add(Section("История изменений", "Журнал показывает дату, действие и комментарий по изменениям сотрудника."));
        // Audit entries for this employee are shown newest first, in local time using the long
        // date and short time format.
        foreach (var item in App.Data.Audit.Where(x => x.PersonId == person.Id).OrderByDescending(x => x.At))
            historyTab.Children.Add(new TextBlock { Text = item.At.ToLocalTime().ToString("f") + " " + item.Action + (item.Details is null ? "" : "\n" + item.Details), TextWrapping = TextWrapping.Wrap });

        var closeButton = new Button { Content = "Закрыть", VerticalAlignment = VerticalAlignment.Top };
        closeButton.Click += (_, _) => Close();
        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 24), Spacing = 24, Children = { avatar, new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 6, Children = { new TextBlock { Text = "Карточка сотрудника", Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"] }, headerAvatar, new TextBlock { Text = person.FullName, Style = (Style)Application.Current.Resources["TitleTextBlockStyle"] } } }, closeButton } };
        var layout = new Grid { RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition() }, Children = { header, tabs } };
        // The header takes the auto-sized row 0, and the tabs fill the rest in row 1.
        Microsoft.UI.Xaml.Controls.Grid.SetRow(tabs, 1);
        overlay.Children.Add(layout);
        // The other children are hidden only now, after the whole card is built, and the overlay
        // is then added on top.
        foreach (var (item, _) in underlying)
            item.Visibility = Visibility.Collapsed;
        Root.Children.Add(overlay);
        // Escape anywhere inside the overlay closes the card, and the key is marked handled.
        overlay.KeyDown += (_, e) => { if (e.Key == VirtualKey.Escape) { Close(); e.Handled = true; } };
        // The balance and sick-leave lists are recomputed when their year box loses focus, not on
        // every keystroke.
        year.LostFocus += (_, _) => LeaveDetails();
        sickYear.LostFocus += (_, _) => ShowSickLeaves();
        // Initial fill of the three computed sections once the overlay is in place.
        LeaveDetails();
        ShowLeaves();
        ShowSickLeaves();
        await completion.Task;
    }

    /// <summary>
    /// Copies a chosen JPG or PNG into the Avatars folder beside the data file, puts its name into
    /// the photo field, saves and shows it.
    /// </summary>
    async Task UploadPhotoAsync(Employee person, TextBox photo, TextBlock error, Func<Task> save, PersonPicture avatar, PersonPicture headerAvatar)
    {
        try
        {
            var picker = new FileOpenPicker();
            picker.FileTypeFilter.Add(".jpg");
            picker.FileTypeFilter.Add(".jpeg");
            picker.FileTypeFilter.Add(".png");
            picker.SuggestedStartLocation = PickerLocationId.PicturesLibrary;
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            var selected = await picker.PickSingleFileAsync();
            if (selected is null)
                return;
            // Any extension other than .png is saved as .jpg. For example, ".JPEG" becomes ".jpg".
            var fileType = selected.FileType.ToLowerInvariant() == ".png" ? ".png" : ".jpg";
            var storage = Path.GetDirectoryName(App.Store!.FilePath)!;
            var folder = Path.Combine(storage, "Avatars");
            Directory.CreateDirectory(folder);
            // The name joins the employee id and a new GUID, both without hyphens. Each upload
            // therefore creates a new file and never overwrites an earlier photo.
            var fileName = person.Id.ToString("N") + "-" + Guid.NewGuid().ToString("N") + fileType;
            photo.Text = fileName;
            // The whole source image is read into memory before the target file is touched.
            var bytes = await File.ReadAllBytesAsync(selected.Path);
            var target = Path.Combine(folder, fileName);
            // Creating and closing the target with exclusive access tests that the folder can be
            // written to. An IOException shows a specific message and stops before saving. Other
            // exceptions, such as denied access, reach the outer catch instead.
            try { File.OpenHandle(target, FileMode.Create, FileAccess.Write, FileShare.None).Dispose(); } catch (IOException) { error.Text = "Не удалось сохранить фотографию. Возможно, Windows блокирует эту папку."; return; }
            await File.WriteAllBytesAsync(target, bytes);
            // save runs after the file is written and before the preview loads, so the
            // stored photo name points to a file that already exists.
            await save();
            var source = new BitmapImage();
            // The preview is loaded from the copy in the Avatars folder, not from the picked file,
            // and the same image is set on both pictures.
            using var stream = File.OpenRead(target).AsRandomAccessStream();
            await source.SetSourceAsync(stream);
            avatar.ProfilePicture = source;
            headerAvatar.ProfilePicture = source;
        }
        catch (Exception ex) { error.Text = ex.Message; }
    }
}
