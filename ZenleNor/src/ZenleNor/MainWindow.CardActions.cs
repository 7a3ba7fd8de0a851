/*
 * Builds and drives the action parts of an employee card: year-filtered vacation and sick-leave
 * lists, the save logic for the card's fields, and buttons that open dialogs through the main
 * window. Each button handler passes an async method to Run, which closes the card, awaits the
 * work, and reopens the card if the person is still in App.Data.Employees. Small row and filter
 * classes hold one record plus its card, so that their instance methods can be passed as handlers
 * or LINQ predicates. Save compares a JSON snapshot of the person taken before editing with one
 * taken after, and records both with App.Changed.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using ZenleNor.Core;
using System.Text.Json;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;

namespace ZenleNor;

public sealed partial class MainWindow : Window
{
    private sealed partial class EmployeeCard
    {
        /// <summary>
        /// Matches vacations of this person that overlap the year typed in the card. If the text is
        /// not an integer, every vacation of the person matches. For example, a leave from
        /// 28.12.2023 to 05.01.2024 matches both 2023 and 2024.
        /// </summary>
        internal bool ShowsVacation(Vacation v)
        {
            if (v.PersonId == person.Id)
            {
                if (int.TryParse(year.Text, out var y))
                {
                    if (v.From.Year <= y)
                    {
                        return v.To.Year >= y;
                    }

                    return false;
                }

                return true;
            }

            return false;
        }

        internal void Year_TextChanged(object sender, TextChangedEventArgs e)
        {
            RefreshVacations();
        }

        /// <summary>
        /// This and the other parameterless wrappers let a method serve as a button handler, while
        /// Run takes care of closing and reopening the card around the async work.
        /// </summary>
        internal void AddVacation()
        {
            Run(AddVacationAsync);
        }

        internal Task AddVacationAsync()
        {
            return window.EditLeaveAsync(person);
        }

        internal void AdjustBalance()
        {
            Run(AdjustBalanceAsync);
        }

        internal Task AdjustBalanceAsync()
        {
            return window.AddPayrollAdjustmentAsync(person);
        }

        internal void EditWorkYears()
        {
            Run(EditWorkYearsAsync);
        }

        internal Task EditWorkYearsAsync()
        {
            return window.EditWorkYear(person);
        }

        internal void RefreshSickLeaves()
        {
            // The filter object keeps the card and the parsed year, so that its Matches method can
            // be passed to Where.
            var filter = new SickLeaveFilter();
            filter.card = this;
            sickRows.Children.Clear();
            // Only years 1–9999 fit DateOnly, so any other value, or text that is not a number,
            // becomes null and means all years.
            filter.year = int.TryParse(sickYear.Text, out var result) && result >= 1 && result <= 9999 ? result : null;
            // With a year of 2024, the statistics cover 01.01.2024 to 31.12.2024. With a null year
            // they cover the whole DateOnly range.
            var (count, days) = AbsenceMath.Statistics(App.Data.SickLeaves, person.Id, filter.year.HasValue ? new DateOnly(filter.year.Value, 1, 1) : DateOnly.MinValue, filter.year.HasValue ? new DateOnly(filter.year.Value, 12, 31) : DateOnly.MaxValue);
            // The summary label is added first, so it sits above the rows, which are listed by
            // start date with the newest first.
            sickRows.Children.Add(Label($"Случаев: {count} · календарных дней: {days}"));
            foreach (var sick in App.Data.SickLeaves.Where(filter.Matches).OrderByDescending(s => s.From))
            {
                // Each row keeps its sick leave and the shared filter, and its Edit and Delete
                // handlers reach the card through filter.card.
                var row = new SickLeaveRow();
                row.filter = filter;
                row.sick = sick;
                sickRows.Children.Add(Label($"{row.sick.From:dd.MM.yyyy} — {row.sick.To:dd.MM.yyyy} · {row.sick.CalendarDays} дн. {(row.sick.IsArchived ? "Архив" : "")}\n{row.sick.Note}"));
                // A card that cannot be edited shows only the labels, without the buttons.
                if (!editable)
                {
                    continue;
                }

                sickRows.Children.Add(ActionButton("Изменить больничный", row.Edit));
                sickRows.Children.Add(ActionButton("Удалить больничный…", row.Delete));
            }
        }

        internal void SickYear_TextChanged(object sender, TextChangedEventArgs e)
        {
            RefreshSickLeaves();
        }

        internal void AddSickLeave()
        {
            Run(AddSickLeaveAsync);
        }

        internal Task AddSickLeaveAsync()
        {
            return window.EditSickLeave(person);
        }

        internal bool IsAboutPerson(AuditEntry a)
        {
            return a.PersonId == person.Id;
        }

        internal void Save()
        {
            // The checks are: a name is present, a department is selected, the colour is valid,
            // both leave norms pass ValidDays, the hire date is not in the future, and the trimmed
            // photo path, or null when blank, passes IsPortablePhoto.
            if (!string.IsNullOrWhiteSpace(name.Text) && department.SelectedItem is Department dep && PlannerValidation.IsColor(color.Text) && DesignPreviewWindow.ValidDays(annual.Value) && DesignPreviewWindow.ValidDays(additional.Value) && !(hire.Date?.Date > DateTime.Today) && PlannerValidation.IsPortablePhoto(string.IsNullOrWhiteSpace(photo.Text) ? null : photo.Text.Trim()))
            {
                // The snapshot is taken before any field changes, and it becomes the "До" part of
                // the audit text.
                var json = JsonSerializer.Serialize(person);
                // Without this flag, only the phone numbers and the photo are written back.
                if (manager)
                {
                    // This rejects a name already used by another employee in the same department,
                    // ignoring case. The person's own record is skipped, so saving without changes
                    // is not blocked.
                    if (App.Data.Employees.Any(p => p.Id != person.Id && p.DepartmentId == dep.Id && p.FullName.Equals(name.Text.Trim(), StringComparison.OrdinalIgnoreCase)))
                    {
                        error.Text = "В подразделении уже есть сотрудник с таким ФИО.";
                        tabs.SelectedIndex = 0;
                        return;
                    }

                    // This runs only when there is a hire date and a norm has changed. It happens
                    // before the new norms are assigned below, so MaterializeYears still sees the
                    // stored values.
                    if (person.HireDate.HasValue && (person.AnnualLeaveDays != annual.Value || person.AdditionalLeaveDays != additional.Value))
                    {
                        LeaveBalance.MaterializeYears(App.Data, person, DateOnly.FromDateTime(DateTime.Today));
                    }

                    person.FullName = name.Text.Trim();
                    person.Position = position.Text.Trim();
                    person.DepartmentId = dep.Id;
                    // The time part is dropped, and a cleared picker stores null.
                    person.HireDate = hire.Date?.DateTime is { } dateTime ? new DateOnly(dateTime.Year, dateTime.Month, dateTime.Day) : null;
                    person.Color = color.Text;
                    person.Notes = notes.Text;
                    person.AnnualLeaveDays = (int)annual.Value;
                    person.AdditionalLeaveDays = (int)additional.Value;
                    if (role.IsEnabled)
                    {
                        // Index 0 means no role, and any other index maps to the enum value one
                        // lower. For example, index 2 gives (EmployeeRole)1.
                        person.ManagementRole = role.SelectedIndex == 0 ? null : (EmployeeRole)(role.SelectedIndex - 1);
                    }
                }

                person.MobilePhone = phone.Text.Trim();
                person.InternalPhone = extension.Text.Trim();
                person.Photo = string.IsNullOrWhiteSpace(photo.Text) ? null : photo.Text.Trim();
                // The change is recorded before the card closes.
                App.Changed(person.Id, "Изменена карточка сотрудника", $"{person.FullName}. До: {json}. После: {JsonSerializer.Serialize(person)}");
                Close();
            }
            else
            {
                error.Text = "Проверьте ФИО, подразделение, дату, целые нормы 0–365, цвет и относительный путь фото.";
                tabs.SelectedIndex = 0;
            }
        }

        internal void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The tab is remembered for each person, limited to 0–4, so the card can reopen on the
            // same tab.
            window._employeeTabs[person.Id] = Math.Clamp(tabs.SelectedIndex, 0, 4);
        }

        /// <summary>
        /// On the first tab the name box takes focus. On any other tab the tab control does.
        /// </summary>
        internal void Overlay_Loaded(object sender, RoutedEventArgs e)
        {
            if (tabs.SelectedIndex == 0)
            {
                name.Focus(FocusState.Programmatic);
            }
            else
            {
                tabs.Focus(FocusState.Programmatic);
            }
        }

        internal void FocusFirstField()
        {
            // Focus is moved only while the window reports an open card.
            if (window._cardOpen)
            {
                if (tabs.SelectedIndex == 0)
                {
                    name.Focus(FocusState.Programmatic);
                }
                else
                {
                    tabs.Focus(FocusState.Programmatic);
                }
            }
        }

        /// <summary>
        /// async void so it can serve as a button handler. Exceptions are logged and shown rather
        /// than propagated. Close runs before the action starts.
        /// </summary>
        internal async void Run(Func<Task> action)
        {
            Close();
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                // The exception is logged before the alert is shown. After that, control goes on
                // to the reopen check, as it does when the action succeeds.
                App.Store.Log(ex);
                await window.AlertAsync("Не удалось выполнить действие", ex.Message);
            }

            // If the action removed the person, the card is not reopened.
            if (App.Data.Employees.Contains(person))
            {
                await window.ShowEmployeeAsync(person);
            }
        }
    }

    /// <summary>
    /// Pairs one vacation with its card, so that row buttons can run edits through card.Run.
    /// </summary>
    private sealed class VacationRow
    {
        public Vacation leave;
        public EmployeeCard card;
        internal void Edit()
        {
            card.Run(EditAsync);
        }

        internal Task EditAsync()
        {
            return card.window.EditLeaveAsync(card.person, leave);
        }

        internal void Split()
        {
            card.Run(SplitAsync);
        }

        internal async Task SplitAsync()
        {
            // The picker starts at the first day of the leave.
            var datePicker = DateField("Дата разделения / удаляемый день", leave.From);
            var checkBox = new CheckBox();
            checkBox.Content = "Удалить выбранный день (иначе разделить перед ним)";
            var stackPanel = new StackPanel
            {
                Spacing = 12.0
            };
            stackPanel.Children.Add(datePicker);
            stackPanel.Children.Add(checkBox);
            // Cancelling the dialog, or clearing the date, leaves the data unchanged.
            if (await card.window.Dialog("Разделение отпуска", stackPanel, "Сохранить").ShowAsync() != ContentDialogResult.Primary || !datePicker.Date.HasValue)
            {
                return;
            }

            var day = DateOnly.FromDateTime(datePicker.Date.Value.DateTime);
            // The day must lie within the leave period. Otherwise nothing is changed and the user
            // is alerted.
            if (!CalendarMath.Contains(leave, day))
            {
                await card.window.AlertAsync("Дата вне периода", "Выберите день внутри отпуска.");
                return;
            }

            // When the box is checked, only that day is removed. Otherwise the leave is split at
            // that day through SplitAt.
            if (checkBox.IsChecked == true)
            {
                LeaveEditing.RemoveDay(App.Data, leave, day);
            }
            else
            {
                LeaveEditing.SplitAt(App.Data, leave, day);
            }

            App.Changed(card.person.Id, "Разделён отпуск", $"{leave.From:d} — {leave.To:d}, дата {day:d}, удаление дня: {checkBox.IsChecked == true}");
        }

        internal void ShowInCalendar()
        {
            // This does not go through Run, so the card stays closed while the calendar shows the
            // leave.
            card.Close();
            card.window.ShowVacation(leave);
        }

        internal void Delete()
        {
            card.Run(DeleteAsync);
        }

        internal async Task DeleteAsync()
        {
            if (!await card.window.ConfirmAsync("Удалить отпуск?", $"{leave.From:d} — {leave.To:d}"))
            {
                return;
            }

            App.Data.Vacations.Remove(leave);
            // Allocations linked to this vacation by VacationId are removed along with it, so none
            // refer to a vacation that no longer exists.
            App.Data.LeaveAllocations.RemoveAll(IsAllocationOfLeave);
            App.Changed(card.person.Id, "Удалён отпуск", $"{leave.From:d} — {leave.To:d}");
        }

        internal bool IsAllocationOfLeave(LeaveAllocation a)
        {
            return a.VacationId == leave.Id;
        }
    }

    /// <summary>
    /// Holds a leave type so that Matches can be used as a predicate over balance lines.
    /// </summary>
    private sealed class BalanceTypeFilter
    {
        public LeaveType type;
        internal bool Matches(BalanceLine l)
        {
            return l.Type == type;
        }
    }

    private sealed class SickLeaveFilter
    {
        public int? year;
        public EmployeeCard card;
        /// <summary>
        /// This uses the same overlap rule as ShowsVacation, but matches every sick leave of the
        /// person when the year is null.
        /// </summary>
        internal bool Matches(SickLeave s)
        {
            if (s.PersonId == card.person.Id)
            {
                if (year.HasValue)
                {
                    if (s.From.Year <= year.Value)
                    {
                        return s.To.Year >= year.Value;
                    }

                    return false;
                }

                return true;
            }

            return false;
        }
    }

    private sealed partial class SickLeaveRow
    {
        public SickLeave sick;
        /// <summary>
        /// The row reaches its card, and through it the main window, only through this filter.
        /// </summary>
        public SickLeaveFilter filter;
        internal void Edit()
        {
            filter.card.Run(EditAsync);
        }

        internal Task EditAsync()
        {
            return filter.card.window.EditSickLeave(filter.card.person, sick);
        }

        internal void Delete()
        {
            filter.card.Run(DeleteAsync);
        }
    }
}
