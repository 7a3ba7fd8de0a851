/*
 * Builds the day cells of the year calendar and the overlap list for the main window, and handles
 * day input and toolbar commands. CreateDay returns a grid holding a button styled by holiday,
 * weekend, today, highlighted range and head count, with colour markers laid over it. A click goes
 * to DayClickedAsync, which removes one day of the viewer's own leave or adds a one-day leave. A
 * press, drag and release across day buttons adds a range through AddLeaveAsync, using the shared
 * _dragFrom and _dragTo fields. Most other handlers change a setting or window state and then
 * re-render.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using ZenleNor.Core;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
namespace ZenleNor;
public sealed partial class MainWindow
{
    /// <summary>
    /// vacations holds the entries drawn on this date, sick leaves included; overlapping counts
    /// distinct people, so entries for persons A, A and B give 2.
    /// </summary>
    private Grid CreateDay(DateOnly date, List<Vacation> vacations, Dictionary<Guid, Employee> employees)
    {
        var overlapping = vacations.Select(v => v.PersonId).Distinct().Count();
        // Highlighting needs both ends set, and both bounds are inclusive.
        bool selected = _highlightFrom is not null && _highlightTo is not null && _highlightFrom <= date && _highlightTo >= date;
        var holiday = HolidayName(date);
        bool weekend = IsNonWorkingDay(date, holiday);
        bool today = date == DateOnly.FromDateTime(DateTime.Today);
        var number = new StackPanel { Spacing = 2 };
        number.Children.Add(new TextBlock { Text = date.Day.ToString(Russian), FontSize = 11, FontWeight = today ? FontWeights.Bold : FontWeights.Normal });
        number.Children.Add(new Border { Height = 10 });
        // A holiday name takes priority over the weekend label, and an ordinary weekday shows only
        // the date.
        var tooltip = date.ToString("d MMMM yyyy", Russian) + (holiday is null ? weekend ? " · Выходной день" : "" : " · " + holiday);
        // Adds one line per known person, marked as sick leave when the entry Id is in
        // App.Data.SickLeaves. Unknown people are dropped, identical lines merge, and at most 12
        // are shown; with 15 people the rest reads "Ещё 3".
        if (vacations.Count > 0) tooltip += "\n" + string.Join("\n", vacations.Select(v => employees.GetValueOrDefault(v.PersonId) is { } person ? person.FullName + " · " + (App.Data.SickLeaves.Any(s => s.Id == v.Id) ? "Больничный" : v.Type.For()) : null).Where(n => n is not null).Distinct().Take(12)) + (overlapping > 12 ? $"\nЕщё {overlapping - 12}" : "");
        // Border priority is highlighted range, then two or more people away, then today; any of
        // them gives a 2-pixel border.
        var button = new Button { Content = number, Tag = date, Padding = new Thickness(3, 1, 1, 1), MinWidth = 25, MinHeight = 39, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Top, Background = weekend ? new SolidColorBrush(Windows.UI.Color.FromArgb(48, 220, 65, 75)) : new SolidColorBrush(Colors.Transparent), BorderBrush = selected ? BrushFor("#316C8C") : overlapping >= 2 ? BrushFor("#B94D61") : today ? BrushFor("#316C8C") : new SolidColorBrush(Colors.Transparent), BorderThickness = new Thickness(selected || overlapping >= 2 || today ? 2 : 0), CornerRadius = new CornerRadius(5) };
        ToolTipService.SetToolTip(button, tooltip);
        // Screen readers get the tooltip text on one line.
        AutomationProperties.SetName(button, tooltip.Replace('\n', ' '));
        // The click handler passes only entries whose Id is in App.Data.Vacations, so sick-leave
        // entries mixed into the day's list never reach the remove-day path.
        // They are today's entries with those Ids: a split since this month was drawn replaces them.
        button.Click += async (_, _) => await DayClickedAsync(date, App.Data.Vacations.Where(v => vacations.Any(shown => shown.Id == v.Id)).ToList());
        // The context menu opens the sick-leave editor for the viewer, passing null and this date;
        // with no viewer it does nothing. Marking it handled stops any other menu.
        button.ContextRequested += (_, e) => { var menu = new MenuFlyout(); var add = new MenuFlyoutItem { Text = "Добавить больничный…" }; add.Click += async (_, _) => { if (Viewer is not null) await EditSickLeave(Viewer, null, date); }; menu.Items.Add(add); menu.ShowAt(button); e.Handled = true; };
        // The button handles press and release itself, so these handlers also take handled events.
        button.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, _) => { _dragFrom = date; _dragTo = date; }), true);
        // During a drag the last day entered becomes the end, which release falls back to when the
        // hit test finds no day button.
        button.PointerEntered += (_, _) => { if (_dragFrom is not null) _dragTo = date; };
        // Endpoints are cleared before the await so a second release cannot reuse them. A press
        // and release on the same day leaves start equal to end, and that case is skipped here so
        // the Click handler alone deals with single-day input. A drag in either direction is put
        // in order, so dragging from the 12th back to the 9th adds 9–12.
        // The pressed button holds the pointer, so the end day is the day button under it at release.
        button.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler(async (_, e) => { var start = _dragFrom; var end = VisualTreeHelper.FindElementsInHostCoordinates(e.GetCurrentPoint(null).Position, MonthsGrid).OfType<Button>().Select(b => b.Tag).OfType<DateOnly>().Cast<DateOnly?>().FirstOrDefault() ?? _dragTo; _dragFrom = _dragTo = null; if (start is not null && end is not null && start != end) await AddLeaveAsync(Viewer?.Id, start < end ? start.Value : end.Value, start > end ? start.Value : end.Value); }), true);
        // The grid stacks the marker row over the button so markers sit in its bottom-left corner.
        var day = new Grid(); day.Children.Add(button);
        var markers = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 1, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(3, 0, 0, 3) };
        // Markers go to at most four distinct people; an Id missing from employees is skipped
        // without a replacement, so fewer may appear.
        foreach (var id in vacations.Select(v => v.PersonId).Distinct().Take(4)) if (employees.TryGetValue(id, out var person))
        {
            var m = CreateColorMarker(person);
            // A person with any sick-leave entry that day gets squarer corners and a thin border
            // to set the marker apart.
            if (vacations.Any(v => v.PersonId == id && App.Data.SickLeaves.Any(s => s.Id == v.Id)))
            {
                m.CornerRadius = new CornerRadius(1);
                m.BorderThickness = new Thickness(1);
            }
            m.Width = m.MinWidth = 11;
            m.Height = m.MinHeight = 11;
            markers.Children.Add(m);
        }
        // Past four people the total count follows the markers, for example 6.
        if (overlapping > 4) markers.Children.Add(new TextBlock { Text = overlapping.ToString(Russian), FontSize = 9 });
        day.Children.Add(markers);
        return day;
    }

    private void PopulateOverlaps()
    {
        OverlapsPanel.Children.Clear();
        var overlaps = CalendarMath.Overlaps(ComparisonVacations(), _year, ComparisonSelection());
        // Index 1 sorts by head count, 2 by length in days, and anything else, including a null
        // OverlapSort, sorts by start date.
        IOrderedEnumerable<OverlapPeriod> ordered = OverlapSort?.SelectedIndex switch
        {
            1 => overlaps.OrderByDescending(o => o.People.Count),
            2 => overlaps.OrderByDescending(o => o.Days),
            _ => overlaps.OrderBy(o => o.From)
        };
        foreach (var overlap in ordered)
        {
            // Ids with no matching employee are dropped, so the name list can be shorter than the
            // count in the label.
            var names = overlap.People.Select(id => App.Data.Employees.FirstOrDefault(e => e.Id == id)?.FullName).Where(name => name is not null).ToArray();
            // The label shows the first three names, and the tooltip lists them all.
            var button = new Button { Content = Label($"{overlap.From:dd.MM}–{overlap.To:dd.MM} · {overlap.People.Count} чел. / {overlap.Days} дн.\n{string.Join(", ", names.Take(3))}"), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left };
            ToolTipService.SetToolTip(button, string.Join("\n", names));
            button.Click += async (_, _) => await OpenOverlap(overlap);
            OverlapsPanel.Children.Add(button);
        }
        // If nothing was added, a dimmed message stands in for the list.
        if (OverlapsPanel.Children.Count == 0) OverlapsPanel.Children.Add(new TextBlock { Text = "Пересечений в выбранном подразделении нет", Opacity = .7 });
    }

    /// <summary>
    /// Does nothing in read-only mode or without a viewer. If the viewer already has an entry that
    /// day, that day is cut out after confirmation; otherwise a one-day leave is added.
    /// </summary>
    private async Task DayClickedAsync(DateOnly date, List<Vacation> vacations)
    {
        if (_readOnly || Viewer is null) return;
        var own = vacations.FirstOrDefault(v => v.PersonId == Viewer.Id);
        if (own is not null)
        {
            if (await ConfirmAsync("Убрать день отпуска?", $"{date:d MMMM yyyy}: интервал будет разделён на части."))
            {
                LeaveEditing.RemoveDay(App.Data, own, date);
                // The change log gets the viewer Id, the action text and the date in ISO form.
                App.Changed(Viewer.Id, "Удалён день отпуска", date.ToString("yyyy-MM-dd"));
            }
        }
        else await AddLeaveAsync(Viewer.Id, date, date);
    }
    /// <summary>
    /// Cycles System, Light, Dark and back; any unknown value goes to System. The setting is saved
    /// before the theme is applied.
    /// </summary>
    private void Theme_Click(object sender, RoutedEventArgs e) { App.Settings.Theme = App.Settings.Theme switch { "System" => "Light", "Light" => "Dark", _ => "System" }; App.SaveSettings(); ApplyTheme(); }
    /// <summary>
    /// The year stays within 1 to 9999, the range DateOnly supports.
    /// </summary>
    private void PreviousYear_Click(object sender, RoutedEventArgs e) { if (_year > 1) { _year--; Refresh(); } }
    private void NextYear_Click(object sender, RoutedEventArgs e) { if (_year < 9999) { _year++; Refresh(); } }
    /// <summary>
    /// The _initialized and _rendering guards keep changes made during setup or rendering from
    /// saving settings or starting another refresh.
    /// </summary>
    private void ModeBox_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (_initialized && !_rendering) { App.Settings.CalendarMode = ModeBox.SelectedIndex; App.SaveSettings(); Refresh(); } }
    private void OverlapSort_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (_initialized && !_rendering) PopulateOverlaps(); }
    /// <summary>
    /// Only width changes need a new calendar layout.
    /// </summary>
    private void CalendarScroll_SizeChanged(object sender, SizeChangedEventArgs e) { if (_initialized && e.NewSize.Width != e.PreviousSize.Width) LayoutCalendar(); }
    private void GlobalSearch_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args) { if (_initialized && !_rendering) ScheduleSearch(); }
    private void TreeSearch_TextChanged(object sender, TextChangedEventArgs e) { if (_initialized && !_rendering) ScheduleSearch(); }
    /// <summary>
    /// When mode 1 is active, switching to mode 0 fires ModeBox_SelectionChanged, which refreshes,
    /// so Refresh is called directly only in the other case.
    /// </summary>
    private void ResetSelection_Click(object sender, RoutedEventArgs e) { _selected.Clear(); _highlightFrom = _highlightTo = null; if (ModeBox.SelectedIndex == 1) ModeBox.SelectedIndex = 0; else Refresh(); }
    /// <summary>
    /// When shown, the panel gets its saved width clamped to 200–420 and a 10-pixel grip column;
    /// when hidden, both columns shrink to zero.
    /// </summary>
    private void ToggleLeft_Click(object sender, RoutedEventArgs e) { bool show = LeftPanel.Visibility != Visibility.Visible; LeftPanel.Visibility = LeftResizeGrip.Visibility = show ? Visibility.Visible : Visibility.Collapsed; LeftColumn.Width = new(show ? Math.Clamp(App.Settings.LeftPanelWidth, 200, 420) : 0); LeftGripColumn.Width = new(show ? 10 : 0); RenderCalendar(); }
    /// <summary>
    /// Same as the left toggle, with the width clamped to 210–440.
    /// </summary>
    private void ToggleRight_Click(object sender, RoutedEventArgs e) { bool show = RightPanel.Visibility != Visibility.Visible; RightPanel.Visibility = RightResizeGrip.Visibility = show ? Visibility.Visible : Visibility.Collapsed; RightColumn.Width = new(show ? Math.Clamp(App.Settings.RightPanelWidth, 210, 440) : 0); RightGripColumn.Width = new(show ? 10 : 0); RenderCalendar(); }
    private void CurrentUser_Click(object sender, RoutedEventArgs e)
    {
        var menu = new MenuFlyout();
        // People are sorted by name and grouped by department, and groups are sorted by department
        // name.
        foreach (var group in App.Data.Employees.OrderBy(p => p.FullName).GroupBy(p => p.DepartmentId).OrderBy(g => App.Data.Departments.FirstOrDefault(d => d.Id == g.Key)?.Name))
        {
            // A group whose department Id has no match is labelled "Без подразделения".
            string name = App.Data.Departments.FirstOrDefault(d => d.Id == group.Key)?.Name ?? "Без подразделения";
            var parent = new MenuFlyoutSubItem { Text = name };
            foreach (var person in group)
            {
                var item = new MenuFlyoutItem { Text = person.FullName };
                item.Click += (_, _) => SelectUser(person.Id);
                parent.Items.Add(item);
            }
            menu.Items.Add(parent);
        }
        // With no employees, a disabled hint appears instead of an empty menu.
        if (menu.Items.Count == 0) menu.Items.Add(new MenuFlyoutItem { Text = "Сначала добавьте сотрудника", IsEnabled = false });
        menu.ShowAt(CurrentUserButton);
    }
    /// <summary>
    /// These async void handlers only await the shared dialog methods.
    /// </summary>
    private async void AddEmployee_Click(object sender, RoutedEventArgs e) => await AddEmployeeAsync();
    private async void AddDepartment_Click(object sender, RoutedEventArgs e) => await AddDepartmentAsync();
    private async void Settings_Click(object sender, RoutedEventArgs e) => await OpenSettings();
}
