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
    private sealed partial class bk
    {
        /// <summary>
        /// Keeps a vacation when it belongs to this person and, if the year box parses as a number
        /// y, it overlaps that year (From.Year &lt;= y &lt;= To.Year). Non-numeric or empty text
        /// shows all of the person's vacations.
        /// </summary>
        internal bool qx(Vacation v)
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

        internal void qy(object a, TextChangedEventArgs c)
        {
            qw();
        }

        internal void qz()
        {
            // The delegate is created on first use and cached in qf, so repeated clicks reuse the
            // same instance.
            qp(qf ?? (qf = new Func<Task>(ra)));
        }

        internal Task ra()
        {
            return qc.EditLeaveAsync(person);
        }

        internal void rb()
        {
            qp(qg ?? (qg = new Func<Task>(rc)));
        }

        internal Task rc()
        {
            return qc.AddPayrollAdjustmentAsync(person);
        }

        internal void rd()
        {
            qp(qh ?? (qh = new Func<Task>(re)));
        }

        internal Task re()
        {
            return qc.EditWorkYear(person);
        }

        internal void rf()
        {
            var filter = new bn();
            filter.sc = this;
            sickRows.Children.Clear();
            // The year is kept only within 1–9999, because the DateOnly constructor below throws
            // outside that range. Anything else means no year filter.
            filter.y = ((int.TryParse(sickYear.Text, out var result) && result >= 1 && result <= 9999) ? ((int?)result) : null);
            // Without a year, the statistics span DateOnly.MinValue to MaxValue, i.e. all of the
            // person's sick leaves.
            var (value, value2) = AbsenceMath.Statistics(App.Data.SickLeaves, person.Id, filter.y.HasValue ? new DateOnly(filter.y.Value, 1, 1) : DateOnly.MinValue, filter.y.HasValue ? new DateOnly(filter.y.Value, 12, 31) : DateOnly.MaxValue);
            sickRows.Children.Add(MainWindow.Label($"Случаев: {value} · календарных дней: {value2}"));
            // Newest sick leave first. The filter is the same overlap rule as the vacation list.
            using var enumerator = App.Data.SickLeaves.Where(filter.sd ?? (filter.sd = new Func<SickLeave, bool>(filter.se))).OrderByDescending<SickLeave, DateOnly>((SickLeave s) => s.From).GetEnumerator();
            while (enumerator.MoveNext())
            {
                var row = new bo();
                row.sf = filter;
                row.sick = enumerator.Current;
                sickRows.Children.Add(MainWindow.Label($"{row.sick.From:dd.MM.yyyy} — {row.sick.To:dd.MM.yyyy} · {row.sick.CalendarDays} дн. {(row.sick.IsArchived ? "Архив" : "")}\n{row.sick.Note}"));
                // On a read-only card the rows are listed without edit or delete buttons.
                if (!editable)
                {
                    continue;
                }

                sickRows.Children.Add(MainWindow.ActionButton("Изменить больничный", new Action(row.si)));
                sickRows.Children.Add(MainWindow.ActionButton("Удалить больничный…", new Action(row.sk)));
            }
        }

        internal void rg(object a, TextChangedEventArgs c)
        {
            rf();
        }

        internal void rh()
        {
            qp(qi ?? (qi = new Func<Task>(ri)));
        }

        internal Task ri()
        {
            return qc.EditSickLeave(person);
        }

        /// <summary>
        /// Audit entries without a PersonId never match any employee.
        /// </summary>
        internal bool rj(AuditEntry a)
        {
            var personId = a.PersonId;
            var guid = person.Id;
            if (!personId.HasValue)
            {
                return false;
            }

            return personId.GetValueOrDefault() == guid;
        }

        internal void rk()
        {
            // Rejects a blank name, no department, a bad colour, invalid day norms, a hire date
            // after today, or a non-portable photo path. A blank photo is checked as null.
            if (!string.IsNullOrWhiteSpace(name.Text) && department.SelectedItem is Department dep && PlannerValidation.IsColor(color.Text) && DesignPreviewWindow.ValidDays(annual.Value) && DesignPreviewWindow.ValidDays(additional.Value) && !(hire.Date?.Date > DateTime.Today) && PlannerValidation.IsPortablePhoto((string.IsNullOrWhiteSpace(photo.Text) ? null : photo.Text.Trim())))
            {
                // Snapshot taken before any assignment, so the audit record can show the state
                // before the edit.
                var json = JsonSerializer.Serialize(person);
                // Non-managers can only change the phones and the photo below.
                if (manager)
                {
                    // Full names must be unique within a department, compared trimmed and
                    // case-insensitively, ignoring this employee.
                    if (App.Data.Employees.Any((Employee p) => p.Id != person.Id && p.DepartmentId == dep.Id && p.FullName.Equals(name.Text.Trim(), StringComparison.OrdinalIgnoreCase)))
                    {
                        error.Text = "В подразделении уже есть сотрудник с таким ФИО.";
                        tabs.SelectedIndex = 0;
                        return;
                    }

                    // This runs while the person still holds the old norms, because the new values
                    // are assigned only further down. It runs only if a hire date exists and a
                    // norm actually changes.
                    if (person.HireDate.HasValue && (person.AnnualLeaveDays != annual.Value || person.AdditionalLeaveDays != additional.Value))
                    {
                        LeaveBalance.MaterializeYears(App.Data, person, DateOnly.FromDateTime(DateTime.Today));
                    }

                    person.FullName = name.Text.Trim();
                    person.Position = position.Text.Trim();
                    person.DepartmentId = dep.Id;
                    // Only the calendar date of the picker value is kept; the time of day is
                    // dropped.
                    person.HireDate = hire.Date?.DateTime is { } dateTime ? new DateOnly(dateTime.Year, dateTime.Month, dateTime.Day) : ((DateOnly?)null);
                    person.Color = color.Text;
                    person.Notes = notes.Text;
                    person.AnnualLeaveDays = (int)annual.Value;
                    person.AdditionalLeaveDays = (int)additional.Value;
                    if (role.IsEnabled)
                    {
                        // Index 0 means no role, and index n maps to EmployeeRole n-1. For
                        // example, index 2 gives (EmployeeRole)1.
                        person.ManagementRole = ((role.SelectedIndex == 0) ? null : new EmployeeRole?((EmployeeRole)(role.SelectedIndex - 1)));
                    }
                }

                person.MobilePhone = phone.Text.Trim();
                person.InternalPhone = @extension.Text.Trim();
                person.Photo = (string.IsNullOrWhiteSpace(photo.Text) ? null : photo.Text.Trim());
                // The audit record carries the JSON of the person before and after the edit.
                App.Changed(person.Id, "Изменена карточка сотрудника", $"{person.FullName}. До: {json}. После: {JsonSerializer.Serialize(person)}");
                ql();
            }
            else
            {
                error.Text = "Проверьте ФИО, подразделение, дату, целые нормы 0–365, цвет и относительный путь фото.";
                tabs.SelectedIndex = 0;
            }
        }

        internal void rl(object a, SelectionChangedEventArgs c)
        {
            // SelectedIndex is -1 when nothing is selected, so the clamp stores 0 instead. The
            // stored tab is kept within 0–4.
            qc._employeeTabs[person.Id] = Math.Clamp(tabs.SelectedIndex, 0, 4);
        }

        internal void rm(object a, RoutedEventArgs c)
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

        internal void rn()
        {
            if (qc._cardOpen)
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
        /// than propagated. ql runs before the action starts.
        /// </summary>
        internal async void qp(Func<Task> action)
        {
            ql();
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                App.Store.Log(ex);
                await qc.AlertAsync("Не удалось выполнить действие", ex.Message);
            }

            // The card is reopened, even after an error, only if the person still exists, for
            // example not after a deletion.
            if (App.Data.Employees.Contains(person))
            {
                await qc.ShowEmployeeAsync(person);
            }
        }
    }

    private sealed class bl
    {
        public Vacation leave;
        public bk ro;
        public Func<Task> rp;
        public Func<Task> rq;
        public Predicate<LeaveAllocation> rr;
        public Func<Task> rs;
        public bl()
        {
        }

        internal void rt()
        {
            ro.qp(rp ?? (rp = new Func<Task>(ru)));
        }

        internal Task ru()
        {
            return ro.qc.EditLeaveAsync(ro.person, leave);
        }

        internal void rv()
        {
            ro.qp(rq ?? (rq = new Func<Task>(rw)));
        }

        internal async Task rw()
        {
            var datePicker = DateField("Дата разделения / удаляемый день", leave.From);
            var checkBox = new CheckBox();
            checkBox.Content = "Удалить выбранный день (иначе разделить перед ним)";
            var stackPanel = new StackPanel
            {
                Spacing = 12.0
            };
            stackPanel.Children.Add(datePicker);
            stackPanel.Children.Add(checkBox);
            // Cancelling the dialog or leaving the date empty changes nothing.
            if (await ro.qc.Dialog("Разделение отпуска", stackPanel, "Сохранить").ShowAsync() != ContentDialogResult.Primary || !datePicker.Date.HasValue)
            {
                return;
            }

            var value = datePicker.Date.Value;
            var value2 = DateOnly.FromDateTime(value.DateTime);
            // The chosen day must lie inside this vacation before it is removed or split at.
            if (!CalendarMath.Contains(leave, value2))
            {
                await ro.qc.AlertAsync("Дата вне периода", "Выберите день внутри отпуска.");
                return;
            }

            if (checkBox.IsChecked == true)
            {
                LeaveEditing.RemoveDay(App.Data, leave, value2);
            }
            else
            {
                LeaveEditing.SplitAt(App.Data, leave, value2);
            }

            App.Changed(ro.person.Id, "Разделён отпуск", $"{leave.From:d} — {leave.To:d}, дата {value2:d}, удаление дня: {checkBox.IsChecked == true}");
        }

        internal void rx()
        {
            ro.ql();
            ro.qc.ShowVacation(leave);
        }

        internal void ry()
        {
            ro.qp(rs ?? (rs = new Func<Task>(rz)));
        }

        internal async Task rz()
        {
            if (!await ro.qc.ConfirmAsync("Удалить отпуск?", $"{leave.From:d} — {leave.To:d}"))
            {
                return;
            }

            // Allocations pointing at this vacation's Id are removed with it, so none refer to a
            // missing vacation.
            App.Data.Vacations.Remove(leave);
            var list = App.Data.LeaveAllocations;
            list.RemoveAll(rr ?? (rr = new Predicate<LeaveAllocation>(sa)));
            App.Changed(ro.person.Id, "Удалён отпуск", $"{leave.From:d} — {leave.To:d}");
        }

        internal bool sa(LeaveAllocation a)
        {
            return a.VacationId == leave.Id;
        }
    }

    private sealed class bm
    {
        public LeaveType type;
        internal bool sb(BalanceLine l)
        {
            return l.Type == type;
        }
    }

    private sealed class bn
    {
        public int? y;
        public bk sc;
        public Func<SickLeave, bool> sd;
        public bn()
        {
        }

        internal bool se(SickLeave s)
        {
            if (s.PersonId == sc.person.Id)
            {
                if (y.HasValue)
                {
                    if (s.From.Year <= y.GetValueOrDefault() & y.HasValue)
                    {
                        var num = s.To.Year;
                        var nullable = y;
                        return num >= nullable.GetValueOrDefault() & nullable.HasValue;
                    }

                    return false;
                }

                return true;
            }

            return false;
        }
    }

    private sealed partial class bo
    {
        public SickLeave sick;
        public bn sf;
        public Func<Task> sg;
        public Func<Task> sh;
        internal void si()
        {
            sf.sc.qp(sg ?? (sg = new Func<Task>(sj)));
        }

        internal Task sj()
        {
            return sf.sc.qc.EditSickLeave(sf.sc.person, sick);
        }

        internal void sk()
        {
            sf.sc.qp(sh ?? (sh = new Func<Task>(sl)));
        }
    }
}
