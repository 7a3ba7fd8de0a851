using System.Collections.ObjectModel;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using ZenleNor.Core;

namespace ZenleNor;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Adds a vacation when leave is null, otherwise edits it. from and to prefill a new one; both
    /// default to today.
    /// </summary>
    private async Task EditLeaveAsync(Employee person, Vacation? leave = null, DateOnly from = default, DateOnly to = default)
    {
        if (_readOnly || Viewer is null || !AccessPolicy.CanEditVacation(App.Data, Viewer, person)) return;
        if (from == default) from = DateOnly.FromDateTime(DateTime.Today);
        var startPicker = DateField("Дата начала", leave?.From ?? from);
        var endPicker = DateField("Дата окончания", leave?.To ?? (to == default ? from : to));
        var type = new ComboBox { Header = "Тип", ItemsSource = Enum.GetValues<LeaveType>().Select(t => t.For()).ToArray(), SelectedIndex = (int)(leave?.Type ?? LeaveType.Annual), HorizontalAlignment = HorizontalAlignment.Stretch };
        var status = new ComboBox { Header = "Статус", ItemsSource = Enum.GetValues<LeaveStatus>().Select(s => s.For()).ToArray(), SelectedIndex = (int)(leave?.Status ?? LeaveStatus.Planned), HorizontalAlignment = HorizontalAlignment.Stretch };
        var error = new TextBlock { Foreground = (Brush)Application.Current.Resources["Dortanex.Danger"], TextWrapping = TextWrapping.Wrap };
        var picker = new StackPanel { Spacing = 10, Width = 300, Children = { startPicker, endPicker, type, status, error } };
        var dialog = Dialog(leave is null ? "Новый отпуск" : "Изменить отпуск", picker, leave is null ? "Добавить" : "Сохранить");
        dialog.PrimaryButtonClick += (a, args) =>
        {
            if (!Dates(startPicker, endPicker, out var start, out var end) || type.SelectedIndex < 0 || status.SelectedIndex < 0)
            {
                args.Cancel = true;
                error.Text = "Укажите даты: начало не позже окончания.";
                return;
            }
            // Dates are inclusive. Two ranges overlap when each one starts on or before the day
            // the other ends, for example 1–10 and 10–20 share day 10. The edited vacation itself
            // does not count.
            if (App.Data.Vacations.Any(v => v != leave && !v.IsArchived && v.PersonId == person.Id && start <= v.To && end >= v.From))
            {
                args.Cancel = true;
                error.Text = "Период пересекается с другим отпуском сотрудника.";
            }
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        var before = leave is null ? "" : $"Ранее: {leave.From:d} — {leave.To:d}. ";
        var vacation = leave ?? new Vacation { PersonId = person.Id };
        vacation.From = Date(startPicker);
        vacation.To = Date(endPicker);
        vacation.Year = vacation.From.Year;
        vacation.Type = (LeaveType)type.SelectedIndex;
        vacation.Status = (LeaveStatus)status.SelectedIndex;
        if (leave is null) App.Data.Vacations.Add(vacation);
        // The days are spread over the work years again, oldest first, so that no allocation
        // outlasts the changed period.
        App.Data.LeaveAllocations.RemoveAll(a => a.VacationId == vacation.Id);
        LeaveEditing.AllocateOldestFirst(App.Data, person, vacation);
        App.Changed(person.Id, leave is null ? "Добавлен отпуск" : "Изменён отпуск", $"{before}{vacation.From:d} — {vacation.To:d}");
    }
}
