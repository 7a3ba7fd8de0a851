/*
 * Part of the main window: it fills the sidebar lists of who is on leave today and whose leave
 * comes next, deletes departments and employees along with the records that depend on them, moves
 * employees between departments, and fills the profile summary with balance, planned-leave and
 * sick-day figures. It also debounces search, arranges the twelve month views in a grid that
 * adapts to the width, builds change keys for month views, logs timing rows, and handles pointer
 * feedback on the pane resize grips. Each mutating method returns early when _readOnly is set.
 * Each one edits App.Data and then reports the change through App.Changed with a description. The
 * methods share _selected, _year, _searchDelay and the resize flags.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using ZenleNor.Core;
using Windows.Graphics;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using Windows.UI;
using Windows.UI.Text;
using WinRT.Interop;

namespace ZenleNor;

public sealed partial class MainWindow
{
    private void PopulateInsights()
    {
        TodayPanel.Children.Clear();
        UpcomingPanel.Children.Clear();

        // Only vacations whose owner is in this dictionary are kept, so the later people[...]
        // lookups always find a match.
        var people = VisibleEmployees().ToDictionary(e => e.Id);
        var today = DateOnly.FromDateTime(DateTime.Today);
        var visibleVacations = App.Data.Vacations.Where(v => !v.IsArchived && people.ContainsKey(v.PersonId)).ToList();
        // Overlapping records for one person are grouped, and the one ending last is kept, so each
        // person gets one row. For example, records ending 10.06 and 14.06 give a single row
        // reading "до 14.06".
        var onVacation = visibleVacations
            .Where(v => CalendarMath.Contains(v, today))
            .GroupBy(v => v.PersonId)
            .Select(g => g.OrderByDescending(v => v.To).First())
            .ToList();

        TodaySummaryText.Text = $"{today:dd.MM.yyyy} · в отпуске {onVacation.Count} чел.";
        if (onVacation.Count == 0)
            TodayPanel.Children.Add(new TextBlock { Text = "Сегодня все на месте", Opacity = 0.7 });
        foreach (var vacation in onVacation)
            AddInsightButton(TodayPanel, $"{ShortName(people[vacation.PersonId].FullName)} · до {vacation.To:dd.MM}",
                             vacation, people[vacation.PersonId]);

        // This takes only leave starting strictly after today, earliest first, capped at five.
        // Leave already in progress appears in the today panel instead.
        var upcoming = visibleVacations.Where(v => v.From > today).OrderBy(v => v.From).Take(5).ToList();
        if (upcoming.Count == 0)
            UpcomingPanel.Children.Add(new TextBlock
            {
                Text = "Пока нет запланированных отпусков",
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.7
            });
        foreach (var vacation in upcoming)
            AddInsightButton(UpcomingPanel, $"{vacation.From:dd.MM} · {ShortName(people[vacation.PersonId].FullName)}",
                             vacation, people[vacation.PersonId]);
    }

    private void AddInsightButton(Panel panel, string text, Vacation vacation, Employee person)
    {
        var button = new Button
        {
            Content = text,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(7, 3, 3, 3)
        };
        // The button shows a short name, while the tooltip carries the full name and full dates.
        ToolTipService.SetToolTip(button, $"{person.FullName}\n{vacation.From:dd.MM.yyyy} — {vacation.To:dd.MM.yyyy}");
        // The lambda captures this button's own vacation, so each button opens its own record.
        button.Click += (_, _) => ShowVacation(vacation);
        panel.Children.Add(button);
    }

    private async Task DeleteDepartmentAsync(Department department)
    {
        // && binds tighter than ||, so when Viewer is null only _readOnly blocks this method.
        if (_readOnly || Viewer is not null && !AccessPolicy.CanManageDepartments(Viewer)) return;
        // Deletion is refused while any employee or child department still references this Id, so
        // no DepartmentId or ParentId is left pointing at nothing.
        if (App.Data.Employees.Any(e => e.DepartmentId == department.Id) || App.Data.Departments.Any(d => d.ParentId == department.Id))
        {
            await AlertAsync("Удаление невозможно",
                "Сначала перенесите сотрудников и удалите вложенные подразделения.");
            return;
        }
        if (!await ConfirmAsync("Удалить подразделение?", department.Name)) return;

        App.Data.Departments.Remove(department);
        // The filter is cleared so the list is not left filtered by a department that no longer
        // exists.
        if (_departmentFilter == department.Id) _departmentFilter = null;
        App.Changed(null, "Удалено подразделение", department.Name);
    }

    private async Task DeleteEmployeeAsync(Employee person)
    {
        if (_readOnly || Viewer is null || !AccessPolicy.CanManageEmployees(App.Data, Viewer, person.DepartmentId)) return;
        if (!await ConfirmAsync("Удалить сотрудника?",
                person.FullName + ": будут удалены карточка и записи отсутствий. История изменений сохраняется."))
            return;

        // Before the person is removed, audit entries they authored with a blank name get the name
        // copied in, so the history still shows who acted.
        foreach (var item in App.Data.Audit.Where(a => a.ActorId == person.Id && string.IsNullOrWhiteSpace(a.ActorName)))
            item.ActorName = person.FullName;
        // The ids are collected before vacations and work years are removed, because once those
        // are gone the allocations linked to them could not be found.
        var vacationIds = App.Data.Vacations.Where(v => v.PersonId == person.Id).Select(v => v.Id).ToHashSet();
        var yearIds = App.Data.WorkYears.Where(y => y.PersonId == person.Id).Select(y => y.Id).ToHashSet();
        App.Data.LeaveAllocations.RemoveAll(a => vacationIds.Contains(a.VacationId) || yearIds.Contains(a.WorkYearId));
        App.Data.SickLeaves.RemoveAll(s => s.PersonId == person.Id);
        App.Data.WorkYears.RemoveAll(y => y.PersonId == person.Id);
        App.Data.BalanceAdjustments.RemoveAll(a => a.PersonId == person.Id);
        App.Data.Vacations.RemoveAll(v => v.PersonId == person.Id);
        // Departments managed by this person are left with no manager rather than a dangling
        // ManagerId.
        foreach (var department in App.Data.Departments.Where(d => d.ManagerId == person.Id)) department.ManagerId = null;
        App.Data.Employees.Remove(person);
        _selected.Remove(person.Id);
        // If the deleted person was the current user in settings, that setting is cleared and
        // saved at once.
        if (App.Settings.CurrentEmployeeId == person.Id) { App.Settings.CurrentEmployeeId = null; App.SaveSettings(); }
        App.Changed(null, "Удалён сотрудник", person.FullName);
    }

    private void MoveEmployee(Guid personId, Guid newDepartmentId)
    {
        if (_readOnly || Viewer is null) return;
        var person = App.Data.Employees.FirstOrDefault(e => e.Id == personId);
        // Nothing happens when the person is unknown, the target department is missing, the
        // department is unchanged, or the viewer lacks rights over either the source or the target
        // department.
        if (person is null ||
            !App.Data.Departments.Any(d => d.Id == newDepartmentId) ||
            person.DepartmentId == newDepartmentId ||
            !AccessPolicy.CanManageEmployees(App.Data, Viewer, person.DepartmentId) ||
            !AccessPolicy.CanManageEmployees(App.Data, Viewer, newDepartmentId)) return;

        person.DepartmentId = newDepartmentId;
        App.Changed(person.Id, "Перенесён сотрудник", App.Data.Departments.First(d => d.Id == newDepartmentId).Name);
    }

    /// <summary>
    /// When exactly one visible employee is selected, that employee is used. In every other case
    /// (none selected, several selected, or the selected one hidden) the viewer is used, which may
    /// be null.
    /// </summary>
    private Employee? OverviewPerson => _selected.Count == 1
        ? VisibleEmployees().FirstOrDefault(p => _selected.Contains(p.Id)) ?? Viewer
        : Viewer;

    private void RefreshOverview()
    {
        var person = OverviewPerson;
        ProfileName.Text = person?.FullName ?? "Ваша команда";
        // Initials are the first letters of the first two words of the name. For example, "Иванов
        // Пётр Сергеевич" gives "ИП".
        ProfileInitials.Text = person is null ? "Σ" : string.Concat(person.FullName.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Take(2).Select(s => s[0]));
        ProfileDetails.Text = person is null ? "Выберите пользователя в верхней панели"
            : person.Position + " · " + App.Data.Departments.FirstOrDefault(d => d.Id == person.DepartmentId)?.Name;
        ProfileContacts.Text = person is null ? "Откройте карточку по имени в дереве команды"
            : "Мобильный: " + DisplayValue(person.MobilePhone) + " · Внутренний: " + DisplayValue(person.InternalPhone);
        // The balance is computed as of 31 December of the displayed year.
        var balance = person is null ? null : LeaveBalance.Calculate(App.Data, person, new DateOnly(_year, 12, 31));
        // A balance is shown only when a hire date or work years exist. configured also implies
        // the person is non-null, which is why balance! cannot be null below.
        var configured = person is not null && (person.HireDate is not null || App.Data.WorkYears.Any(w => w.PersonId == person.Id));
        BalanceValue.Text = configured ? $"{balance!.Lines.Sum(l => l.AfterPlan)} дн." : "—";
        BalanceHint.Text = configured ? "после запланированных отпусков" : "укажите рабочие годы";
        // Distinct keeps overlapping planned vacations from counting the same day twice, and
        // DaysInYear limits the count to _year.
        PlannedValue.Text = person is null ? "—" : $"{App.Data.Vacations.Where(v => v.PersonId == person.Id && !v.IsArchived && v.Status == LeaveStatus.Planned).SelectMany(v => CalendarMath.DaysInYear(v, _year)).Distinct().Count()} дн.";
        // With no person, a zero tuple is used so the hint still reads a count of 0.
        var sickStats = person is null ? (Count:0,Days:0) : AbsenceMath.Statistics(App.Data.SickLeaves, person.Id, new DateOnly(_year,1,1), new DateOnly(_year,12,31));
        SickValue.Text = person is null ? "—" : $"{sickStats.Days} дн.";
        SickHint.Text = $"Случаев за {_year}: {sickStats.Count}";
        // The tooltip is replaced only when a balance exists; otherwise the previous tooltip
        // stays.
        if (balance is not null) ToolTipService.SetToolTip(ProfileMetrics, string.Join("\n", balance.Warnings));
    }

    private async void ProfileSummary_Click(object sender, RoutedEventArgs e)
    {
        var person = OverviewPerson;
        // With no person to show, the click is passed to the current-user handler instead.
        if (person is not null) await ShowEmployeeAsync(person);
        else CurrentUser_Click(sender, e);
    }

    private void ScheduleSearch()
    {
        // The Tick handler is attached only once. Attaching it on every call would run Refresh
        // several times per tick.
        if (!_searchHandlerAttached)
        {
            _searchDelay.Tick += (_, _) => { _searchDelay.Stop(); Refresh(); };
            _searchHandlerAttached = true;
        }
        // Stopping and restarting the timer on each keystroke means Refresh runs once, after
        // typing pauses. The handler stops the timer, so each pause fires only one Refresh.
        _searchDelay.Stop();
        _searchDelay.Start();
    }

    private void SyncSelectionChecks(DependencyObject parent)
    {
        // This walks the visual tree recursively and sets every CheckBox tagged with a Guid to
        // match _selected.
        if (parent is CheckBox { Tag: Guid id } checkBox)
            checkBox.IsChecked = _selected.Contains(id);
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            SyncSelectionChecks(VisualTreeHelper.GetChild(parent, i));
    }

    private void LayoutCalendar()
    {
        // Layout is skipped in mode index 3 and before any month views exist.
        if (ModeBox.SelectedIndex == 3 || _monthViews.Count == 0) return;
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var width = CalendarScroll.ActualWidth;
        // The column count steps with width. For example, a width of 900 gives 3 columns.
        int columns = width > 1120 ? 4 : width > 820 ? 3 : width > 530 ? 2 : 1;
        // Rows are ceiling(12 / columns): 1 column gives 12 rows, 3 columns give 4, 4 columns give
        // 3. The grid definitions are rebuilt only when this shape changes.
        if (MonthsGrid.ColumnDefinitions.Count != columns
            || MonthsGrid.RowDefinitions.Count != (12 + columns - 1) / columns)
        {
            MonthsGrid.ColumnDefinitions.Clear();
            MonthsGrid.RowDefinitions.Clear();
            for (int column = 0; column < columns; column++)
                MonthsGrid.ColumnDefinitions.Add(new ColumnDefinition());
            for (int row = 0; row < (12 + columns - 1) / columns; row++)
                MonthsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        foreach (var (month, view) in _monthViews)
        {
            // For example, month 5 with 3 columns lands in column 1, row 1.
            Grid.SetColumn(view.View, (month - 1) % columns);
            Grid.SetRow(view.View, (month - 1) / columns);
        }
        // Zero months are reported as rebuilt, because only grid positions change here.
        RecordPerformance("resize-layout", watch.Elapsed.TotalMilliseconds, 0);
    }

    private string MonthViewKey(int month, Dictionary<DateOnly, List<Vacation>> days, Dictionary<Guid,Employee> people)
    {
        // The key starts with the identity hash of the App.Data object itself (not its content),
        // plus the year, month, today and highlight range. Swapping in a new data object therefore
        // changes every key.
        var key = new StringBuilder().Append(RuntimeHelpers.GetHashCode(App.Data)).Append('/').Append(_year).Append('/')
            .Append(month).Append('/').Append(_today).Append('/').Append(_highlightFrom).Append('/').Append(_highlightTo);
        // These ids mark which calendar entries are sick leaves.
        var sickIds = App.Data.SickLeaves.Select(s => s.Id).ToHashSet();
        // The days of this month are added in date order, each with every entry's id, person,
        // type, sick flag, name and colour. Any change among these gives a different key. An
        // unknown person adds an empty name and colour.
        foreach (var day in days.Where(d => d.Key.Month == month).OrderBy(d => d.Key)) {
            key.Append('|').Append(day.Key.Day);
            foreach (var vacation in day.Value) {
                people.TryGetValue(vacation.PersonId, out var person);
                key.Append(':').Append(vacation.Id).Append('/').Append(vacation.PersonId).Append('/').Append(vacation.Type)
                   .Append('/').Append(sickIds.Contains(vacation.Id)).Append('/').Append(person?.FullName)
                   .Append('/').Append(person?.Color);
            }
        }
        return key.ToString();
    }

    private void RecordPerformance(string action, double milliseconds, int rebuiltMonths)
    {
        if (!_measureRendering) return;
        try
        {
            var file = Path.Combine(AppContext.BaseDirectory, "performance-test.csv");
            // Each row holds an ISO round-trip timestamp, the action, milliseconds with two
            // decimals in invariant culture, and the count of rebuilt months.
            File.AppendAllText(file, $"{DateTime.Now:O},{action},{milliseconds.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)},{rebuiltMonths}\n");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private void ResizeGrip_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        if (GripLine(sender) is { } line)
            line.Background = BrushFor(App.Settings.AccentColor);
        SetResizePointer(sender);
    }
    private void SetResizePointer(object sender)
    {
        var resource = sender == OverlapResizeGrip ? 32645 // IDC_SIZENS
            : 32644; // IDC_SIZEWE
        SetCursor(LoadCursor(nint.Zero, resource));
    }

    private void ResizeGrip_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        // While a drag on this grip is still active, the highlight and cursor are kept; otherwise
        // both are reset.
        if (sender == LeftResizeGrip && _resizeLeft || sender == RightResizeGrip && _resizeRight
            || sender == OverlapResizeGrip && _resizeOverlap) return;
        ResetGrip(sender);
        SetCursor(LoadCursor(nint.Zero, 32512));
    }

    /// <summary>
    /// Each grip maps to its visible line; any other sender gives null, so callers skip the
    /// recolouring.
    /// </summary>
    private Border? GripLine(object sender) => sender == LeftResizeGrip ? LeftGripLine
        : sender == RightResizeGrip ? RightGripLine : sender == OverlapResizeGrip ? OverlapGripLine : null;

    private void ResetGrip(object sender)
    {
        if (GripLine(sender) is { } line)
            line.Background = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"];
    }

    private void LeftGrip_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        _resizeLeft = true;
        // The starting X relative to Workspace and the current column width are stored as the
        // baseline for this drag.
        _resizeStart = e.GetCurrentPoint(Workspace).Position.X;
        _resizeWidth = LeftColumn.Width.Value;
        // Capturing the pointer keeps its events coming to the grip even after the pointer leaves
        // it during the drag.
        LeftResizeGrip.CapturePointer(e.Pointer);
        e.Handled = true;
    }
}
