/*
 * Builds two dialogs for the main window: one shows who is absent during an overlap period, and
 * one edits application settings. The overlap dialog first stores the period as the calendar
 * highlight and redraws the calendar. It then lists each participant with their department and the
 * vacations that touch the period. The settings dialog builds its controls from the current
 * `App.Settings` values. Nothing is written back unless the user presses Save and the organization
 * name is valid. After saving, it persists the settings, reapplies the theme and refreshes the
 * window.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using ZenleNor.Core;
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ZenleNor;

namespace ZenleNor;

public sealed partial class MainWindow
{
    private async Task OpenOverlap(OverlapPeriod overlap)
    {
        _highlightFrom = overlap.From;
        _highlightTo = overlap.To;
        // When the calendar is in mode index 3 ("По подразделениям" in the mode list), it switches
        // to index 0 ("Все отпуска") before redrawing with the highlight.
        if (ModeBox.SelectedIndex == 3) ModeBox.SelectedIndex = 0;
        RenderCalendar();
        var panel = new StackPanel { Spacing = 12, Width = 460 };
        panel.Children.Add(new TextBlock { Text = $"{overlap.From:dd.MM.yyyy} — {overlap.To:dd.MM.yyyy}  ·  {overlap.Days} дн.  ·  участников: {overlap.People.Count}", FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        foreach (var id in overlap.People)
        {
            var person = App.Data.Employees.FirstOrDefault(e => e.Id == id);
            // IDs with no matching employee are skipped, so the header count can exceed the number
            // of rows shown.
            if (person is null) continue;
            var department = App.Data.Departments.FirstOrDefault(d => d.Id == person.DepartmentId)?.Name ?? "—";
            // Both range ends are inclusive. For example, a vacation from 01.07 to 10.07 overlaps
            // a period from 05.07 to 12.07, because 01.07 ≤ 12.07 and 10.07 ≥ 05.07.
            var their = ComparisonVacations().Where(v => v.PersonId == id && v.From <= overlap.To && v.To >= overlap.From).OrderBy(v => v.From).Select(v => $"{v.From:dd.MM.yyyy} — {v.To:dd.MM.yyyy} ({DisplayNames.For(v.Type)})");
            var row = new StackPanel { Spacing = 3 };
            row.Children.Add(new TextBlock { Text = person.FullName, FontWeight = FontWeights.SemiBold });
            row.Children.Add(new TextBlock { Text = $"{department} · {person.Position}", Opacity = 0.7, TextWrapping = TextWrapping.Wrap });
            foreach (var line in their) row.Children.Add(new TextBlock { Text = line });
            panel.Children.Add(row);
        }
        var dialog = new ContentDialog { Title = "Кто с кем пересёкся", Content = new ScrollViewer { Content = panel, MaxHeight = 420 }, CloseButtonText = "Закрыть", XamlRoot = Root.XamlRoot };
        await dialog.ShowAsync();
    }

    private async Task OpenSettings()
    {
        // "Light" maps to 1 and "Dark" maps to 2. Any other stored value, including null, shows
        // index 0 ("Как в системе").
        var theme = new ComboBox { Header = "Оформление", ItemsSource = new[] { "Как в системе", "Светлая", "Тёмная" }, SelectedIndex = App.Settings.Theme == "Light" ? 1 : App.Settings.Theme == "Dark" ? 2 : 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        var organization = new TextBox { Header = "Название организации", Text = App.OrganizationName, PlaceholderText = "Dortanex", MaxLength = 80, HorizontalAlignment = HorizontalAlignment.Stretch };
        var accent = new ColorPicker { Color = BrushFor(App.Settings.AccentColor).Color, IsAlphaEnabled = false, Width = 420 };
        var panel = new StackPanel { Spacing = 12, Width = 470 };
        var sick = new CheckBox { Content = "Показывать больничные в режимах отсутствий", IsChecked = App.Settings.ShowSickLeaves };
        var backdrop = new CheckBox { Content = "Системные эффекты Mica / Acrylic", IsChecked = App.Settings.UseSystemBackdrop };
        var retention = new NumberBox { Header = "Число ежедневных резервных копий (1–365)", Minimum = 1, Maximum = 365, Value = App.Settings.BackupDays };
        var viewer = new ComboBox { Header = "Текущий пользователь", ItemsSource = App.Data.Employees.OrderBy(p => p.FullName).ToArray(), DisplayMemberPath = nameof(Employee.FullName), SelectedItem = Viewer, HorizontalAlignment = HorizontalAlignment.Stretch };
        var mode = new ComboBox { Header = "Режим календаря", ItemsSource = new[] { "Все отпуска", "Выбранные сотрудники", "Пересечения", "По подразделениям", "Выбранное подразделение", "Все отсутствия", "Больничные" }, SelectedIndex = ModeBox.SelectedIndex, HorizontalAlignment = HorizontalAlignment.Stretch };
        // The button only sets this flag. Panel sizes are reset later, and only if the dialog is
        // saved.
        var resetLayout = false;
        panel.Children.Add(viewer);
        panel.Children.Add(mode);
        panel.Children.Add(Label($"Рабочий файл: {App.Store.FilePath}"));
        panel.Children.Add(Label($"Копии: {App.Store.BackupDirectory}"));
        panel.Children.Add(sick);
        panel.Children.Add(retention);
        panel.Children.Add(organization);
        panel.Children.Add(theme);
        panel.Children.Add(backdrop);
        panel.Children.Add(new TextBlock { Text = "Акцентный цвет" });
        panel.Children.Add(accent);
        panel.Children.Add(ActionButton("Стандартные настройки", () => resetLayout = true));
        // Any result other than Save leaves all settings unchanged, including a pressed reset
        // button.
        if (await Dialog("Настройки", new ScrollViewer { Content = panel, MaxHeight = 480 }, "Сохранить").ShowAsync() != ContentDialogResult.Primary) return;
        var name = organization.Text.Trim();
        // The name is checked after trimming, so "  " is rejected. A name with a tab or newline is
        // also rejected, and nothing is applied.
        if (string.IsNullOrWhiteSpace(name) || name.Any(char.IsControl))
        {
            await AlertAsync("Не указано название", "Введите название организации без управляющих символов.");
            return;
        }
        try
        {
            App.Settings.OrganizationName = name;
            // `SelectUser` is called only when no current employee is stored or a different one
            // was chosen.
            if (viewer.SelectedItem is Employee selectedViewer && (App.Settings.CurrentEmployeeId is not { } currentId || selectedViewer.Id != currentId)) SelectUser(selectedViewer.Id);
            if (resetLayout)
            {
                App.Settings.LeftPanelWidth = 260; App.Settings.RightPanelWidth = 290; App.Settings.OverlapPanelHeight = 215;
                LeftColumn.Width = new GridLength(260); RightColumn.Width = new GridLength(290); OverlapRow.Height = new GridLength(215);
            }
            ModeBox.SelectedIndex = mode.SelectedIndex;
            App.Settings.ShowSickLeaves = sick.IsChecked ?? false;
            App.Settings.UseSystemBackdrop = backdrop.IsChecked ?? false;
            // An empty NumberBox yields NaN, which falls back to 30. A finite value such as 400 is
            // clamped to 365.
            App.Settings.BackupDays = double.IsFinite(retention.Value) ? Math.Clamp((int)retention.Value, 1, 365) : 30;
            // The store keeps its own copy of the retention count, so it is updated to match.
            App.Store.BackupDays = App.Settings.BackupDays;
            App.Settings.Theme = theme.SelectedIndex switch { 1 => "Light", 2 => "Dark", _ => "System" };
            // The color is written as uppercase hex RGB without alpha. For example, R=255, G=128,
            // B=0 becomes "#FF8000".
            App.Settings.AccentColor = $"#{accent.Color.R:X2}{accent.Color.G:X2}{accent.Color.B:X2}";
            App.SaveSettings(); ApplyTheme(); Refresh();
        }
        catch (Exception exception) { App.Store.Log(exception); await AlertAsync("Не удалось применить настройки", exception.Message); }
    }
}
