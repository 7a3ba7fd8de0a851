/*
 * Decides what a viewer may see and manage from the viewer's management role and the department
 * tree. VisibleDepartmentIds is the base for the rest: directors and deputy directors get every
 * department, bureau and department managers get their own department plus all its descendants,
 * and anyone else gets only their own department. CanSee, CanManageEmployees and CanEditVacation
 * build on that set, while CanManageDepartments looks only at the role.
 */
namespace ZenleNor.Core;

public static class AccessPolicy
{
    public static EmployeeRole? RoleOf(Employee employee) => employee.ManagementRole;

    public static IReadOnlySet<Guid> VisibleDepartmentIds(PlannerData data, Employee viewer)
    {
        var role = RoleOf(viewer);
        // DeputyDirector and Director see every department.
        if (role is EmployeeRole.DeputyDirector or EmployeeRole.Director)
            return data.Departments.Select(d => d.Id).ToHashSet();

        var ids = new HashSet<Guid> { viewer.DepartmentId };
        // BureauManager and DepartmentManager additionally see every descendant department.
        if (role is EmployeeRole.BureauManager or EmployeeRole.DepartmentManager)
        {
            var queue = new Queue<Guid>(); queue.Enqueue(viewer.DepartmentId);
            while (queue.Count > 0)
            {
                var parent = queue.Dequeue();
                // The department is enqueued only when ids.Add succeeds, so each department is
                // visited at most once and a ParentId cycle cannot loop forever. Each dequeue
                // rescans the whole department list.
                foreach (var child in data.Departments.Where(d => d.ParentId == parent && ids.Add(d.Id)))
                    queue.Enqueue(child.Id);
            }
        }
        return ids;
    }

    public static bool CanSee(PlannerData data, Employee viewer, Employee target)
        => VisibleDepartmentIds(data, viewer).Contains(target.DepartmentId);

    public static bool CanManageEmployees(PlannerData data, Employee viewer, Guid departmentId)
    {
        // A viewer with no management role gets false, even for their own department.
        var role = RoleOf(viewer);
        // && binds tighter than ||, so the visibility check applies only to BureauManager and
        // DepartmentManager.
        return role is EmployeeRole.DeputyDirector or EmployeeRole.Director ||
               (role is EmployeeRole.BureauManager or EmployeeRole.DepartmentManager && VisibleDepartmentIds(data, viewer).Contains(departmentId));
    }

    public static bool CanManageDepartments(Employee viewer) => RoleOf(viewer) is EmployeeRole.DeputyDirector or EmployeeRole.Director;

    public static bool CanEditVacation(PlannerData data, Employee viewer, Employee target)
        => viewer.Id == target.Id || CanManageEmployees(data, viewer, target.DepartmentId);
}
