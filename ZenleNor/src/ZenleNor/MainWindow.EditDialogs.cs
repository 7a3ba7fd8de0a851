/*
 * Three modal editors change a department's name, type and parent, add or change a sick leave, and
 * adjust an employee's work year. Each one returns early when the window is read-only or
 * AccessPolicy turns the viewer away. It then fills a panel with controls and shows it through
 * Dialog. Input is checked only after the primary button is pressed. If the checks pass, objects
 * in App.Data are changed in place and App.Changed is called with a summary. Cancelling, or
 * failing a check, leaves the data untouched.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using ZenleNor.Core;
using Windows.Foundation;

namespace ZenleNor;

public sealed partial class MainWindow
{
    async Task EditDepartment(Department department)
    {
        // A null Viewer does not block this editor; only a viewer without department rights is
        // stopped, whereas the other two editors require a viewer.
        if (_readOnly || Viewer is not null && !AccessPolicy.CanManageDepartments(Viewer)) return;

        var name = new TextBox { Header = "Название", Text = department.Name };
        // An entry with an empty Guid stands for having no parent, and the save code turns it back
        // into a null ParentId.
        var root = new Department { Id = Guid.Empty, Name = "Без вышестоящего (верхний уровень)" };
        // The department itself and the ids from Descendants are left out of the parent list, so
        // the department cannot be chosen as its own parent.
        var descendants = Descendants(department.Id);
        var parentChoices = new List<Department> { root };
        parentChoices.AddRange(App.Data.Departments.Where(d => d.Id != department.Id && !descendants.Contains(d.Id))
            .OrderBy(d => d.Name));
        var parent = new ComboBox { Header = "Подчиняется", ItemsSource = parentChoices, DisplayMemberPath = "Name",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            SelectedItem = parentChoices.FirstOrDefault(d => department.ParentId is Guid id && d.Id == id) ?? root };
        var type = new ComboBox { Header = "Тип подразделения", ItemsSource = new[] { "Руководство", "Отдел", "Бюро", "Группа" },
            SelectedIndex = (int)department.Type, HorizontalAlignment = HorizontalAlignment.Stretch };
        var panel = new StackPanel { Width = 420, Spacing = 10 };
        panel.Children.Add(name); panel.Children.Add(parent); panel.Children.Add(type);
        if (await Dialog("Подразделение", panel, "Сохранить").ShowAsync() != ContentDialogResult.Primary) return;
        if (string.IsNullOrWhiteSpace(name.Text) || parent.SelectedItem is not Department selectedParent || type.SelectedIndex < 0)
        { await AlertAsync("Нужно название", "Укажите название, тип и подчинение."); return; }
        var parentId = selectedParent.Id == Guid.Empty ? (Guid?)null : selectedParent.Id;
        // Names must be unique among siblings, compared trimmed and ignoring case; the
        // department's own record is skipped, so saving an unchanged name succeeds.
        if (App.Data.Departments.Any(d => d.ParentId == parentId && d.Id != department.Id && string.Equals(d.Name, name.Text.Trim(), StringComparison.OrdinalIgnoreCase)))
        { await AlertAsync("Подразделение существует", "Такое название уже есть на этом уровне."); return; }
        department.Name = name.Text.Trim();
        department.Type = (DepartmentType)type.SelectedIndex;
        department.ParentId = parentId;
        App.Changed(null, "Изменено подразделение", department.Name);
    }

    async Task EditSickLeave(Employee person, SickLeave? existing = null, DateOnly? date = null)
    {
        if (_readOnly || Viewer is null || !AccessPolicy.CanEditVacation(App.Data, Viewer, person)) return;

        var initial = date ?? DateOnly.FromDateTime(DateTime.Today);
        var from = DateField("Начало", existing?.From ?? initial);
        var to = DateField("Окончание включительно", existing?.To ?? initial);
        var note = new TextBox { Header = "Примечание (без диагнозов и медицинских сведений)", Text = existing?.Note ?? "", TextWrapping = TextWrapping.Wrap };
        var panel = new StackPanel { Spacing = 12, Width = 450 };
        panel.Children.Add(from);
        panel.Children.Add(to);
        panel.Children.Add(note);
        var error = Label("");
        panel.Children.Add(error);
        var dialog = Dialog(existing == null ? "Добавить больничный" : "Изменить больничный", panel, "Сохранить");
        // Setting Cancel keeps the dialog open and shows the error, instead of closing with an
        // inverted date range.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            if (!Dates(from, to, out var start, out var end))
            {
                args.Cancel = true;
                error.Text = "Проверьте, чтобы начало было не позже окончания.";
            }
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // Dates is called again only to read the values; the click handler already rejected
        // invalid ranges, so first and last are consistent here.
        Dates(from, to, out var first, out var last);
        // An overlap with a vacation only asks for confirmation, and the vacation itself is never
        // adjusted.
        var overlaps = AbsenceMath.IntersectsVacation(App.Data, person.Id, first, last);
        if (overlaps && !await ConfirmAsync("Больничный пересекается с отпуском",
                "Проверьте необходимость продления или переноса ежегодного оплачиваемого отпуска. Отпуск автоматически не меняется. Сохранить больничный?"))
            return;
        var item = existing ?? new SickLeave { PersonId = person.Id, CreatedBy = Viewer.Id };
        // The old range is captured before it is overwritten, so the change log can show the
        // previous dates.
        var before = existing == null ? "" : $"Ранее: {item.From:d} — {item.To:d}. ";
        item.From = first;
        item.To = last;
        item.Note = note.Text.Trim();
        // A new leave is appended to the list, while an existing one is edited in place and
        // stamped with the update time and the editor.
        if (existing == null) App.Data.SickLeaves.Add(item);
        else { item.UpdatedAt = DateTimeOffset.UtcNow; item.UpdatedBy = Viewer.Id; }
        App.Changed(person.Id, existing == null ? "Добавлен больничный" : "Изменён больничный", $"{before}{first:d} — {last:d}, {item.CalendarDays} дн.");
    }

    async Task EditWorkYear(Employee person)
    {
        if (_readOnly || Viewer is null || !AccessPolicy.CanManageEmployees(App.Data, Viewer, person.DepartmentId)) return;
        // Years are computed up to 31 December of the displayed year; index 0 is preselected, so
        // every field starts from years[0].
        var years = LeaveBalance.Years(App.Data, person, new DateOnly(_year, 12, 31));
        if (years.Count == 0) { await AlertAsync("Нет рабочих лет", "Сначала укажите дату приёма в карточке."); return; }
        var chooser = new ComboBox { Header = "Рабочий год", ItemsSource = years.Select(y => $"{y.From:d} — {y.To:d}").ToArray(), SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        var from = DateField("Начало", years[0].From);
        var to = DateField("Окончание", years[0].To);
        var annual = new NumberBox { Header = "Основные дни", Value = years[0].AnnualDays, Minimum = 0, Maximum = 365 };
        var additional = new NumberBox { Header = "Дополнительные дни", Value = years[0].AdditionalDays, Minimum = 0, Maximum = 365 };
        var reason = new TextBox { Header = "Причина изменения периода / нормы" };
        chooser.SelectionChanged += (_, _) =>
        {
            // Picking another year reloads the dates and norms and discards unsaved edits in those
            // fields; the reason text is kept.
            var y = years[chooser.SelectedIndex]; from.Date = y.From.ToDateTime(TimeOnly.MinValue); to.Date = y.To.ToDateTime(TimeOnly.MinValue); annual.Value = y.AnnualDays; additional.Value = y.AdditionalDays;
        };
        var panel = new StackPanel { Width = 450, Spacing = 10 };
        foreach (var element in new UIElement[] { chooser, from, to, annual, additional, reason }) panel.Children.Add(element);
        if (await Dialog("Рабочие годы", new ScrollViewer { Content = panel, MaxHeight = 480 }, "Сохранить").ShowAsync() != ContentDialogResult.Primary) return;
        var source = years[chooser.SelectedIndex];
        // Another year of this person conflicts when y.From <= last and first <= y.To. For
        // example, a new range 01.01–31.12 fails against a saved year 01.06–31.05. The year being
        // edited is recognised by its unchanged From, so it does not clash with itself.
        if (!(Dates(from, to, out var first, out var last) && DesignPreviewWindow.ValidDays(annual.Value) && DesignPreviewWindow.ValidDays(additional.Value) && !string.IsNullOrWhiteSpace(reason.Text)
              && !App.Data.WorkYears.Any(y => y.PersonId == person.Id && y.From != source.From && y.From <= last && first <= y.To)))
        { await AlertAsync("Проверьте период", "Нужны правильные даты, нормы, причина. Период не должен пересекать другие сохранённые рабочие годы."); return; }
        var before = $"{source.From:d} — {source.To:d}, нормы {source.AnnualDays}/{source.AdditionalDays}";
        // If no stored year for this person starts on source.From, the source object itself is
        // added. The assignments below therefore change the stored entry.
        if (App.Data.WorkYears.All(y => y.PersonId != person.Id || y.From != source.From))
            App.Data.WorkYears.Add(source);
        source.From = first;
        source.To = last;
        // The cast drops any fractional part of the NumberBox value.
        source.AnnualDays = (int)annual.Value;
        source.AdditionalDays = (int)additional.Value;
        source.PeriodAdjustmentReason = reason.Text;
        App.Changed(person.Id, "Изменён рабочий год", $"{before} → {first:d} — {last:d}, нормы {source.AnnualDays}/{source.AdditionalDays}. {reason.Text}");
    }
}
