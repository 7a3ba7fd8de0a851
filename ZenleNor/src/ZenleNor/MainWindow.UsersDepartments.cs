/*
 * Creates and edits departments in a tree linked by ParentId, where a null ParentId means top
 * level. Both methods stop in read-only mode or when a non-null Viewer lacks department rights,
 * build a small form, and show it as a dialog. They validate only after it closes, then write to
 * App.Data.Departments and report through App.Changed. Names must be unique among siblings,
 * compared trimmed and case-insensitively. EditDepartment works on the department picked by
 * _departmentFilter and can hand off to DeleteDepartmentAsync.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using ZenleNor.Core;
namespace ZenleNor;
public sealed partial class MainWindow
{
    private async Task AddDepartmentAsync()
    {
        // A null Viewer skips the rights check, so the method goes on.
        if (_readOnly || (Viewer is not null && !AccessPolicy.CanManageDepartments(Viewer))) return;
        var name = new TextBox { Header = "Название подразделения", PlaceholderText = "Например, ОТК" };
        // The Guid.Empty entry stands for "no parent" in the list and becomes a null ParentId
        // below.
        var noParent = new Department { Id = Guid.Empty, Name = "Без вышестоящего (верхний уровень)" };
        var departments = new List<Department> { noParent };
        departments.AddRange(App.Data.Departments.OrderBy(d => d.Name));
        // Preselects the filtered department as parent, or the top-level entry when the filter
        // matches nothing.
        var parent = new ComboBox { Header = "Подчиняется", DisplayMemberPath = "Name", ItemsSource = departments, HorizontalAlignment = HorizontalAlignment.Stretch, SelectedItem = App.Data.Departments.FirstOrDefault(d => d.Id == _departmentFilter) ?? noParent };
        var type = new ComboBox { Header = "Тип подразделения", ItemsSource = new[] { "Руководство", "Отдел", "Бюро", "Группа" }, SelectedIndex = parent.SelectedItem == noParent ? 0 : 1, HorizontalAlignment = HorizontalAlignment.Stretch };
        // Each parent change resets the type: index 0 for top level, 1 otherwise, overwriting a
        // manual choice.
        parent.SelectionChanged += (_, _) => type.SelectedIndex = parent.SelectedItem == noParent ? 0 : 1;
        var panel = new StackPanel { Spacing = 10, Width = 400, Children = { name, parent, type } };
        if (await Dialog("Новое подразделение", panel, "Добавить").ShowAsync() != ContentDialogResult.Primary) return;
        if (string.IsNullOrWhiteSpace(name.Text) || parent.SelectedItem is not Department selectedParent || type.SelectedIndex < 0)
        {
            await AlertAsync("Проверьте подразделение", "Укажите название, тип и подчинение.");
            return;
        }
        var parentId = selectedParent.Id == Guid.Empty ? null : (Guid?)selectedParent.Id;
        // Sibling check: "ОТК " and "отк" under the same parent count as duplicates.
        if (App.Data.Departments.Any(d => d.ParentId == parentId && d.Name.Equals(name.Text.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            await AlertAsync("Подразделение существует", "На выбранном уровне уже есть подразделение с таким названием.");
            return;
        }
        // Order is one above the highest, so a new department goes after all existing ones.
        var department = new Department { Name = name.Text.Trim(), Type = (DepartmentType)type.SelectedIndex, ParentId = parentId, Order = App.Data.Departments.Select(d => d.Order + 1).DefaultIfEmpty().Max() };
        App.Data.Departments.Add(department);
        App.Changed(null, "Создано подразделение", department.Name);
    }
    private async void EditDepartment(object sender, RoutedEventArgs e)
    {
        if (_departmentFilter is null || _readOnly) return;
        var department = App.Data.Departments.First(d => d.Id == _departmentFilter);
        var viewer = Viewer;
        if (viewer is not null && !AccessPolicy.CanManageDepartments(viewer)) return;
        // Ids from Descendants are left out of the parent list, so the department cannot be moved
        // beneath its own subtree.
        var descendants = Descendants(department.Id);
        var name = new TextBox { Header = "Название", Text = department.Name };
        var parent = new ComboBox { Header = "Подчиняется", DisplayMemberPath = "Name", ItemsSource = App.Data.Departments.Where(d => !descendants.Contains(d.Id)).OrderBy(d => d.Name).ToList(), HorizontalAlignment = HorizontalAlignment.Stretch, SelectedItem = App.Data.Departments.FirstOrDefault(d => d.Id == department.ParentId) };
        var types = new[] { "Руководитель", "Отдел", "Бюро", "Группа" };
        var type = new ComboBox { Header = "Тип", ItemsSource = types, SelectedIndex = (int)department.Type, HorizontalAlignment = HorizontalAlignment.Stretch };
        var panel = new StackPanel { Spacing = 10, Width = 380, Children = { name, parent, type } };
        var result = await Dialog("Редактирование подразделения", panel, "Сохранить", "Отмена", "Удалить").ShowAsync();
        if (result == ContentDialogResult.Secondary)
        {
            // A department is removed only when nobody and no department is left under it.
            await DeleteDepartmentAsync(department);
            return;
        }
        // Closing the dialog or leaving the name blank saves nothing.
        if (result != ContentDialogResult.Primary || string.IsNullOrWhiteSpace(name.Text)) return;
        var parentId = parent.SelectedItem is Department d && d.Id != Guid.Empty ? (Guid?)d.Id : null;
        // The department itself is excluded, so saving it under its own name passes.
        if (App.Data.Departments.Any(d => d.Id != department.Id && d.ParentId == parentId && d.Name.Equals(name.Text.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            await AlertAsync("Подразделение существует", "На выбранном уровне уже есть подразделение с таким названием.");
            return;
        }
        department.Name = name.Text.Trim();
        department.ParentId = parentId;
        department.Type = (DepartmentType)type.SelectedIndex;
        // Passes null where EditLeaveAsync passes an employee id.
        App.Changed(null, "Изменено подразделение", department.Name);
    }
}
