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
    private async void DeleteSickLeave(object s, RoutedEventArgs e)
    {
        if (_readOnly || Selected is null) return;
        // The tag of the sender holds the sick-leave id; First throws if no record has that id.
        var sick = App.Data.SickLeaves.First(v => v.Id == ((Control)s).Tag as Guid?);
        var person = App.Data.People.First(p => p.Id == sick.PersonId);
        if (!await ConfirmAsync("Удалить больничный?", $"{sick.From:d} — {sick.To:d}")) return;
        App.Data.SickLeaves.Remove(sick);
        App.Changed(person.Id, "Удалён больничный", $"{sick.From:d} — {sick.To:d}");
    }

    private async void LoadReport(ComboBox span, DateSelector range)
    {
        bool period = Index(span) == 1;
        range.Visibility = period ? Visibility.Visible : Visibility.Collapsed;
        // Index 1 means a chosen period; any other index is shifted down by one before going to
        // VacationReportAsync.
        ObservableCollection<Vacation> rows = period ? await Backend.PeriodReportAsync(range.From, range.To, Viewer?.DepartmentId) : await Backend.VacationReportAsync(span.SelectedIndex - 1, Viewer?.DepartmentId);
        Vacations.ItemsSource = rows;
        // Archived rows are shown in the list but left out of the count.
        Count(rows.Where(v => !v.IsArchived));
    }

    private async void EditVacation(object s, RoutedEventArgs e)
    {
        if (_readOnly || Selected is null || _tab != 0) return;
        var viewer = Viewer;
        var person = App.Data.People.First(p => p.Id == Selected);
        // The backdated flag depends only on the viewer's right, not on the dates entered.
        bool backdated = viewer is not null && AccessPolicy.CanSetBackdatedVacation(viewer);
        var startPicker = DatePicker("Дата начала");
        var endPicker = DatePicker("Дата окончания");
        var type = new ComboBox { Header = "Тип", ItemsSource = Enum.GetNames<VacationType>(), SelectedIndex = (int)VacationType.Annual, HorizontalAlignment = HorizontalAlignment.Stretch };
        var status = new ComboBox { Header = "Статус", ItemsSource = Enum.GetNames<VacationStatus>(), SelectedIndex = (int)VacationStatus.Planned, HorizontalAlignment = HorizontalAlignment.Stretch };
        var error = new TextBlock { Foreground = (Brush)Application.Current.Resources["Dortanex.Danger"], TextWrapping = TextWrapping.Wrap };
        var picker = new StackPanel { Spacing = 10, Width = 300, Children = { startPicker, endPicker, type, status, error } };
        var dialog = Dialog("Новый отпуск", picker, "Добавить");
        dialog.PrimaryButtonClick += (a, args) =>
        {
            if (!Dates(startPicker, endPicker, out var start, out var end) || type.SelectedIndex < 0 || status.SelectedIndex < 0)
            {
                args.Cancel = true;
                error.Text = "Укажите даты: начало не позже окончания.";
                return;
            }
            // Dates are inclusive. Two ranges overlap when each one starts on or before the day
            // the other ends, for example 1–10 and 10–20 share day 10.
            if (App.Data.Vacations.Any(v => !v.IsArchived && v.PersonId == person.Id && start <= v.To && end >= v.From))
            {
                args.Cancel = true;
                error.Text = "Период пересекается с другим отпуском сотрудника.";
            }
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        var vacation = new Vacation
        {
            PersonId = person.Id,
            From = Date(startPicker),
            To = Date(endPicker),
            Type = (VacationType)type.SelectedIndex,
            Status = (VacationStatus)status.SelectedIndex,
            IsBackdated = backdated
        };
        App.Data.Vacations.Add(vacation);
        App.Changed(person.Id, "Добавлен отпуск", $"{vacation.From:d} — {vacation.To:d}");
    }

    private async void EditSickLeave(object s, RoutedEventArgs e)
    {
        if (_readOnly || Selected is null || _tab != 3) return;
        var person = App.Data.People.First(p => p.Id == Selected);
        var startPicker = DatePicker("Дата начала");
        var endPicker = DatePicker("Дата окончания");
        var error = new TextBlock { Foreground = (Brush)Application.Current.Resources["Dortanex.Danger"], TextWrapping = TextWrapping.Wrap };
        var picker = new StackPanel { Spacing = 10, Width = 300, Children = { startPicker, endPicker, error } };
        var dialog = Dialog("Новый больничный", picker, "Добавить");
        dialog.PrimaryButtonClick += (a, args) =>
        {
            if (!Dates(startPicker, endPicker, out var start, out var end) || App.Data.SickLeaves.Any(existing => !existing.IsArchived && existing.PersonId == person.Id && existing.From <= end && existing.To >= start))
                { args.Cancel = true; error.Text = "Проверьте порядок дат и пересечение с другим больничным."; }
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        DateOnly from = Date(startPicker);
        DateOnly to = Date(endPicker);
        // A Sick vacation is created only for Built-provider people, and only when no active
        // vacation overlaps, so the overlap check above always stays true.
        bool createVacation = person.SickLeaveProvider == SickLeaveProvider.Built && !App.Data.Vacations.Any(vacation =>
            !vacation.IsArchived && vacation.PersonId == person.Id && vacation.From <= to && vacation.To >= from);
        var sick = new SickLeave { PersonId = person.Id, From = from, To = to };
        App.Data.SickLeaves.Add(sick);
        if (createVacation)
            App.Data.Vacations.Add(new Vacation { PersonId = person.Id, From = from, To = to, Type = VacationType.Sick, Status = VacationStatus.Planned, IsBackdated = true });
        App.Changed(person.Id, "Добавлен больничный", $"{sick.From:d} — {sick.To:d}");
    }

    private async void Alloc(object s, RoutedEventArgs e)
    {
        if (Selected is null || _readOnly || _tab != 1) return;
        var source = await Backend.WorkYearFor(Selected.Value);
        var years = await Backend.WorkYearsAsync(Selected.Value);
        var person = App.Data.People.First(p => p.Id == Selected);
        var selected = new ComboBox
        {
            Header = Loc.T("leave.workYear"),
            ItemsSource = years,
            SelectedIndex = years.ToList().FindIndex(y => y.Id == source.Id),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var from = DatePicker("Дата начала периода");
        var to = DatePicker("Дата окончания периода");
        var annual = Number("Ежегодный отпуск, дней", source.AnnualDays, 0, 400);
        var additional = Number("Дополнительный отпуск, дней", source.AdditionalDays, 0, 400);
        selected.SelectionChanged += (_, _) =>
        {
            // An index of −1 would throw here; selection only moves between existing items.
            var range = years[selected.SelectedIndex];
            from.Date = range.From.ToDateTime(TimeOnly.MinValue);
            to.Date = range.To.ToDateTime(TimeOnly.MinValue);
            annual.Value = range.AnnualDays;
            additional.Value = range.AdditionalDays;
        };
        var panel = new StackPanel { Spacing = 12, Width = 380, Children = { selected, from, to, annual, additional } };
        var dialog = Dialog("Рабочий год", panel);
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || selected.SelectedIndex < 0) return;
        if (!Dates(from, to, out var first, out var last) ||
            years.Any(y => y.Id != source.Id && y.PersonId == person.Id && y.From <= last && y.To >= first))
        {
            await AlertAsync("Период пересекается", "Пользовательский рабочий год не должен пересекаться с другими периодами сотрудника.");
            return;
        }
        var year = years[selected.SelectedIndex];
        year.From = Date(from);
        year.To = Date(to);
        year.AnnualDays = (int)annual.Value;
        year.AdditionalDays = (int)additional.Value;
        // Default years store the amount above the base: 28 annual days and 24 additional. For
        // example, 30 annual days gives an override of 2, and values below the base are clamped to
        // 0.
        year.AnnualDaysOverride = Math.Max(0, year.AnnualDays - (year.IsDefault ? 28 : 0));
        year.AdditionalDaysOverride = Math.Max(0, year.AdditionalDays - (year.IsDefault ? 24 : 0));
        App.Changed(person.Id, "Изменён рабочий год", $"{year.From:d} – {year.To:d}: {year.AnnualDays}/{year.AdditionalDays}");
    }
    private void Filter(object s, TextChangedEventArgs e) => LoadLists();
}
