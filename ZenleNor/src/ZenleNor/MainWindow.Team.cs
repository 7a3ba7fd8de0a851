using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using ZenleNor.Core;

namespace ZenleNor;

public sealed partial class MainWindow
{
    /// <summary>
    /// Adds the department's row, then, unless it is collapsed, its employees and the departments
    /// below it. While searching, a department with no matching employee below it is left out;
    /// the result says whether a row was added.
    /// </summary>
    private bool AddDepartmentNode(List<TeamRow> rows, Department department, IReadOnlySet<Guid> visible, int depth)
    {
        var people = VisibleEmployees().Where(e => e.DepartmentId == department.Id).ToList();
        var below = new List<TeamRow>();
        foreach (var child in App.Data.Departments.Where(d => d.ParentId == department.Id && visible.Contains(d.Id)).OrderBy(d => d.Order).ThenBy(d => d.Name))
            AddDepartmentNode(below, child, visible, depth + 1);
        if (!string.IsNullOrWhiteSpace(GlobalSearch.Text) && people.Count == 0 && below.Count == 0) return false;
        var collapsed = _collapsedDepartments.Contains(department.Id);
        var indent = new Thickness(depth * 14, 0, 0, 0);
        rows.Add(new TeamRow(() =>
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = indent };
            row.Children.Add(SecondaryButton(collapsed ? "▸" : "▾", () => { if (!_collapsedDepartments.Remove(department.Id)) _collapsedDepartments.Add(department.Id); PopulateDepartments(); }));
            var title = SecondaryButton(department.Name, () => { _departmentFilter = department.Id; _selected.Clear(); Refresh(); });
            title.FontWeight = FontWeights.SemiBold;
            row.Children.Add(title);
            if (!_readOnly && (Viewer is null || AccessPolicy.CanManageDepartments(Viewer)))
            {
                var menu = new MenuFlyout();
                var edit = new MenuFlyoutItem { Text = "Изменить…" };
                edit.Click += async (_, _) => await EditDepartment(department);
                var delete = new MenuFlyoutItem { Text = "Удалить…" };
                delete.Click += async (_, _) => await DeleteDepartmentAsync(department);
                menu.Items.Add(edit); menu.Items.Add(delete);
                row.Children.Add(new Button { Content = "…", Flyout = menu, Background = title.Background });
            }
            return row;
        }));
        if (collapsed) return true;
        foreach (var person in people) rows.Add(new TeamRow(() => EmployeeRow(person, depth)));
        rows.AddRange(below);
        return true;
    }

    /// <summary>
    /// The selection checkbox tagged with the id, the colour marker and name that open the card,
    /// and the move action for those who may move the employee.
    /// </summary>
    private UIElement EmployeeRow(Employee person, int depth)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(depth * 14 + 20, 0, 0, 0) };
        var check = new CheckBox { Tag = person.Id, IsChecked = _selected.Contains(person.Id), MinWidth = 0 };
        RoutedEventHandler toggle = (_, _) =>
        {
            if (_rendering) return;
            if (check.IsChecked == true) _selected.Add(person.Id); else _selected.Remove(person.Id);
            // The first tick shows the selected people, and clearing the last one shows everybody.
            if (ModeBox.SelectedIndex == 0 && _selected.Count > 0) ModeBox.SelectedIndex = 1;
            else if (ModeBox.SelectedIndex == 1 && _selected.Count == 0) ModeBox.SelectedIndex = 0;
            else Refresh();
        };
        check.Checked += toggle; check.Unchecked += toggle;
        row.Children.Add(check);
        var name = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { CreateColorMarker(person), new TextBlock { Text = person.FullName } } };
        var open = SecondaryButton("", async () => await ShowEmployeeAsync(person));
        open.Content = name;
        ToolTipService.SetToolTip(open, person.Position);
        row.Children.Add(open);
        if (!_readOnly && Viewer is not null && AccessPolicy.CanManageEmployees(App.Data, Viewer, person.DepartmentId))
        {
            var move = SecondaryButton("⇄", async () => await MoveEmployeeAsync(person));
            ToolTipService.SetToolTip(move, "Перенести в другое подразделение");
            row.Children.Add(move);
        }
        return row;
    }

    private void PopulateSelection() => SyncSelectionChecks(DepartmentTree);

    /// <summary>
    /// Vacations of the visible employees that touch the shown year.
    /// </summary>
    private List<Vacation> VisibleVacations()
    {
        var ids = VisibleEmployees().Select(p => p.Id).ToHashSet();
        return App.Data.Vacations.Where(v => !v.IsArchived && ids.Contains(v.PersonId) && v.From.Year <= _year && v.To.Year >= _year).ToList();
    }

    /// <summary>
    /// The visible vacations with the visible employees' sick leave, which counts as an absence
    /// when overlaps are compared.
    /// </summary>
    private List<Vacation> ComparisonVacations()
    {
        var ids = VisibleEmployees().Select(p => p.Id).ToHashSet();
        var sick = App.Data.SickLeaves.Where(s => !s.IsArchived && ids.Contains(s.PersonId) && s.From.Year <= _year && s.To.Year >= _year);
        return VisibleVacations().Concat(sick.Select(AbsenceMath.AsCalendarEntry)).ToList();
    }

    private IReadOnlySet<Guid> ComparisonSelection() => _selected;
}
