/*
 * Builds the yearly vacation calendar for _year. It is shown either as twelve month grids of day
 * cells or, when ModeBox is at index 3, as a grid of departments by months. RenderCalendar filters
 * entries, can merge in sick leaves, and groups them by day. It rebuilds a month view only when
 * the key from MonthViewKey differs from the one cached in _monthViews, and swaps the new view
 * into MonthsGrid at the old view's position. CreateMonth lays out a Monday-first grid and passes
 * each date's entries to CreateDay. HolidayName and IsNonWorkingDay classify dates against a fixed
 * table for a single year.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using ZenleNor.Core;
using Windows.Graphics;

namespace ZenleNor;

public sealed partial class MainWindow
{
    /// <summary>
    /// Mode index 1 shows only selected people and mode 2 compares them. Modes 5 and 6 add sick
    /// leaves to the vacations or show sick leaves alone. The method times itself and reports how
    /// many month views it actually rebuilt.
    /// </summary>
    private void RenderCalendar()
    {
        if (MonthsGrid is null) return;
        var watch = Stopwatch.StartNew();
        var rendered = 0;
        var visibleVacations = VisibleVacations();
        var employeesById = App.Data.Employees.ToDictionary(e => e.Id);
        // The timeline owns every child of MonthsGrid, so the month cache is cleared with them.
        // Otherwise a later month render would look up cached views that are no longer in the
        // grid.
        if (ModeBox.SelectedIndex == 3)
        {
            _monthViews.Clear();
            MonthsGrid.Children.Clear();
            SummaryText.Text = $"{VisibleEmployees().Count} сотрудников · {visibleVacations.Count} отпусков";
            RenderDepartmentTimeline(visibleVacations, employeesById);
            return;
        }
        // An empty cache means no month views are in MonthsGrid, so any leftover children, such as
        // timeline cells, are dropped before the twelve months are appended.
        if (_monthViews.Count == 0) MonthsGrid.Children.Clear();
        if ((ModeBox.SelectedIndex is 5 or 6) && App.Settings.ShowSickLeaves)
        {
            var ids = VisibleEmployees().Select(p => p.Id).ToHashSet();
            // Keeps non-archived leaves whose year span touches _year. For example, a leave
            // running from December of the previous year into January qualifies. AsCalendarEntry
            // turns each leave into an entry that can be listed with vacations.
            var sick = App.Data.SickLeaves.Where(s => ids.Contains(s.PersonId) && !s.IsArchived && s.From.Year <= _year && s.To.Year >= _year)
                .Select(AbsenceMath.AsCalendarEntry);
            visibleVacations = ModeBox.SelectedIndex == 6
                ? sick.ToList()
                : visibleVacations.Concat(sick).ToList();
        }
        // Mode 6 with sick leaves hidden shows nothing at all, rather than falling back to
        // vacations.
        if (ModeBox.SelectedIndex == 6 && !App.Settings.ShowSickLeaves) visibleVacations = new();
        var modeVacations = ModeBox.SelectedIndex == 2 && _selected.Count > 0 ? ComparisonVacations() : visibleVacations;
        SummaryText.Text = ModeBox.SelectedIndex == 1 ? $"{_selected.Count} выбрано · {visibleVacations.Count(v => _selected.Contains(v.PersonId))} отпусков"
            : _selected.Count == 0 ? $"{VisibleEmployees().Count} сотрудников · {visibleVacations.Count} отпусков"
            : $"{_selected.Count} выбрано · {modeVacations.Count} отпусков в сравнении";
        // Expands each entry into the days it covers within _year and groups them by date. Two
        // people off on the same day yield one key holding both entries.
        var grouped = modeVacations.SelectMany(v => CalendarMath.DaysInYear(v, _year).Select(d => (d, v)))
            .GroupBy(x => x.d).ToDictionary(g => g.Key, g => g.Select(x => x.v).ToList());
        var byDay = new Dictionary<DateOnly, List<Vacation>>();
        foreach (var (day, vacations) in grouped)
        {
            var selectedDay = vacations.Where(v => _selected.Contains(v.PersonId)).ToList();
            var displayed = ModeBox.SelectedIndex == 1 ? selectedDay : vacations;
            // With one person selected, a day keeps everyone's entries, but only if that person is
            // away. With several selected, it keeps only their own entries.
            if (ModeBox.SelectedIndex == 2 && _selected.Count > 0)
                displayed = _selected.Count == 1 ? selectedDay.Count == 0 ? new() : vacations : selectedDay;
            if (ModeBox.SelectedIndex == 1 && _selected.Count == 0) displayed = new();
            // Comparison needs at least two different people on a day. One person with two
            // overlapping entries is not enough. This also applies in mode 2 when nothing is
            // selected.
            if (ModeBox.SelectedIndex == 2 && displayed.Select(v => v.PersonId).Distinct().Count() < 2) displayed = new();
            // Days with nothing left to show get no key, so CreateMonth receives an empty list for
            // them.
            if (displayed.Count > 0) byDay[day] = displayed;
        }
        for (var month = 1; month <= 12; month++)
        {
            var key = MonthViewKey(month, byDay, employeesById);
            // When no cached entry exists, cached.View is null, so the else branch appends.
            // Appending keeps calendar order only because the cache was emptied and months run
            // from 1 to 12.
            if (_monthViews.TryGetValue(month, out var cached) && cached.Key == key) continue;
            var replacement = CreateMonth(month, byDay, employeesById);
            if (cached.View is not null)
            {
                // Replacing at the same index keeps the months in order inside MonthsGrid.
                var index = MonthsGrid.Children.IndexOf(cached.View);
                MonthsGrid.Children.RemoveAt(index);
                MonthsGrid.Children.Insert(index, replacement);
            }
            else
            {
                MonthsGrid.Children.Add(replacement);
            }
            _monthViews[month] = (key, replacement);
            rendered++;
        }
        LayoutCalendar();
        RecordPerformance("calendar", watch.Elapsed.TotalMilliseconds, rendered);
    }

    /// <summary>
    /// Has a 170-pixel name column and twelve equal month columns, an auto-height header of
    /// abbreviated month names, and one 42-pixel row per department sorted by name. Each cell shows
    /// how many distinct people are away in that month.
    /// </summary>
    private void RenderDepartmentTimeline(IReadOnlyList<Vacation> vacations, IReadOnlyDictionary<Guid, Employee> employees)
    {
        MonthsGrid.ColumnDefinitions.Clear();
        MonthsGrid.RowDefinitions.Clear();
        MonthsGrid.Children.Clear();
        MonthsGrid.ColumnDefinitions.Add(new() { Width = new GridLength(170) });
        for (int month = 1; month <= 12; month++) MonthsGrid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        // Without a Viewer every department is visible; otherwise AccessPolicy decides. The
        // department filter then keeps only departments found in Descendants of the filtered one.
        var visible = Viewer is null ? App.Data.Departments.Select(d => d.Id).ToHashSet() : AccessPolicy.VisibleDepartmentIds(App.Data, Viewer);
        var departments = App.Data.Departments.Where(d => visible.Contains(d.Id) && (_departmentFilter is null || Descendants(_departmentFilter.Value).Contains(d.Id))).OrderBy(d => d.Name).ToList();
        MonthsGrid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        for (int month = 1; month <= 12; month++)
        {
            var label = new TextBlock { Text = Russian.DateTimeFormat.AbbreviatedMonthNames[month - 1], HorizontalAlignment = HorizontalAlignment.Center, FontSize = 12 };
            Grid.SetColumn(label, month);
            MonthsGrid.Children.Add(label);
        }
        foreach (var department in departments)
        {
            int row = MonthsGrid.RowDefinitions.Count;
            MonthsGrid.RowDefinitions.Add(new() { Height = new GridLength(42) });
            var name = new TextBlock { Text = department.Name, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, FontWeight = FontWeights.SemiBold };
            ToolTipService.SetToolTip(name, department.Name);
            Grid.SetRow(name, row); MonthsGrid.Children.Add(name);
            var ids = Descendants(department.Id);
            for (int month = 1; month <= 12; month++)
            {
                // A for-loop variable is shared by every closure, so each click handler needs its
                // own copy of the month.
                int current = month;
                var from = new DateOnly(_year, month, 1);
                var to = new DateOnly(_year, month, DateTime.DaysInMonth(_year, month));
                // An entry counts when it overlaps the month: it starts on or before the last day
                // and ends on or after the first. A vacation from 28 January to 3 February counts
                // in both months. People come from the department or its descendants, limited to
                // the selection if there is one.
                var items = vacations.Where(v => employees.TryGetValue(v.PersonId, out var person) && ids.Contains(person.DepartmentId) && v.From <= to && v.To >= from && (_selected.Count == 0 || _selected.Contains(person.Id))).ToList();
                var count = items.Select(v => v.PersonId).Distinct().Count();
                // The bar takes the color of the first matching entry's person. An empty month
                // gets a thin, faded grey bar.
                var bar = new Border { Background = BrushFor(items.Count == 0 ? "#C6D2D8" : employees[items[0].PersonId].Color), CornerRadius = new(4), Height = count > 0 ? 10 : 2, Opacity = count > 0 ? .85 : .4, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Bottom };
                var content = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
                content.Children.Add(new TextBlock { Text = count == 0 ? "" : count.ToString(Russian), HorizontalAlignment = HorizontalAlignment.Center, FontSize = 12 });
                content.Children.Add(bar);
                var cell = new Button { Content = content, HorizontalAlignment = HorizontalAlignment.Stretch, Padding = new(2), MinHeight = 37, Background = new SolidColorBrush(Colors.Transparent) };
                // The tooltip lists at most 12 distinct names.
                ToolTipService.SetToolTip(cell, $"{department.Name}, {Russian.DateTimeFormat.GetMonthName(month)}: {(count == 0 ? "отпусков нет" : string.Join(", ", items.Select(v => employees[v.PersonId].FullName).Distinct().Take(12)))}");
                // Clicking highlights the whole clicked month and switches ModeBox to index 0.
                cell.Click += (_, _) =>
                {
                    _highlightFrom = new(_year, current, 1);
                    _highlightTo = new(_year, current, DateTime.DaysInMonth(_year, current));
                    ModeBox.SelectedIndex = 0;
                };
                Grid.SetRow(cell, row); Grid.SetColumn(cell, month); MonthsGrid.Children.Add(cell);
            }
        }
    }

    /// <summary>
    /// Rows are a 30-pixel title, a 22-pixel weekday header and six 44-pixel week rows. Six rows
    /// are always enough: an offset of at most 6 plus 31 days needs at most 37 of the 42 cells.
    /// </summary>
    private Border CreateMonth(int month, Dictionary<DateOnly, List<Vacation>> byDay, Dictionary<Guid, Employee> employees)
    {
        var panel = new Border { Style = (Style)Application.Current.Resources["GlassPanel"], CornerRadius = new(12), Padding = new(8) };
        var grid = new Grid { ColumnSpacing = 2, RowSpacing = 2 };
        for (int i = 0; i < 7; i++) grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new() { Height = new GridLength(30) }); grid.RowDefinitions.Add(new() { Height = new GridLength(22) });
        for (int i = 0; i < 6; i++) grid.RowDefinitions.Add(new() { Height = new GridLength(44) });
        var title = new TextBlock { Text = $"{Russian.DateTimeFormat.GetMonthName(month)}  {_year}", FontSize = 16, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumnSpan(title, 7); grid.Children.Add(title);
        string[] week = ["Пн", "Вт", "Ср", "Чт", "Пт", "Сб", "Вс"];
        for (int i = 0; i < 7; i++)
        {
            var label = new TextBlock { Text = week[i], HorizontalAlignment = HorizontalAlignment.Center, Opacity = i > 4 ? .55 : .8, FontSize = 11 };
            Grid.SetRow(label, 1); Grid.SetColumn(label, i); grid.Children.Add(label);
        }
        // DayOfWeek numbers Sunday as 0, so adding 6 modulo 7 maps Monday to 0 and Sunday to 6. A
        // month starting on Sunday gets offset 6, putting its 1st in the last column.
        int first = ((int)new DateOnly(_year, month, 1).DayOfWeek + 6) % 7;
        for (int day = 1; day <= DateTime.DaysInMonth(_year, month); day++)
        {
            var date = new DateOnly(_year, month, day);
            var cell = CreateDay(date, byDay.GetValueOrDefault(date) ?? [], employees);
            // With offset 6, day 2 gets index 7, which places it in row 3, column 0, the start of
            // the second week row.
            int index = first + day - 1; Grid.SetRow(cell, 2 + index / 7); Grid.SetColumn(cell, index % 7); grid.Children.Add(cell);
        }
        panel.Child = grid;
        return panel;
    }

    /// <summary>
    /// Returns names only for the single year it checks and null for every other year. In that year
    /// the first eight January days are all named, with the 7th under its own name. Transferred
    /// days off are included.
    /// </summary>
    private static string? HolidayName(DateOnly date)
    {
        if (date.Year != 2027) return null;
        if (date.Month == 1 && date.Day <= 8) return date.Day == 7 ? "Рождество Христово" : "Новогодние каникулы";
        return (date.Month, date.Day) switch
        {
            (2, 22) => "Перенесённый выходной",
            (2, 23) => "День защитника Отечества",
            (3, 8) => "Международный женский день",
            (5, 1) => "Праздник Весны и Труда",
            (5, 3) or (5, 10) => "Перенесённый выходной",
            (5, 9) => "День Победы",
            (6, 12) => "День России",
            (6, 14) => "Перенесённый выходной",
            (11, 4) => "День народного единства",
            (11, 5) => "Перенесённый выходной",
            (12, 31) => "Перенесённый выходной",
            _ => null
        };
    }

    /// <summary>
    /// Any non-null holiday makes the date non-working regardless of weekday. Weekends are
    /// non-working, except one fixed Saturday that counts as a working day.
    /// </summary>
    private static bool IsNonWorkingDay(DateOnly date, string? holiday) =>
        holiday is not null
        || (date.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday
            && date != new DateOnly(2027, 2, 20));
}
