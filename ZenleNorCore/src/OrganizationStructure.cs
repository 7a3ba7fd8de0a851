namespace ZenleNor.Core;

/// <summary>
/// The values that ConsolidateDepartmentLeaders replaced, keyed by department and employee id.
/// </summary>
public sealed record PersonnelBackup(IReadOnlyDictionary<Guid, Guid?> Managers, IReadOnlyDictionary<Guid, EmployeeRole?> Roles);
public sealed record LeaderRepair(bool Changed, PersonnelBackup? Backup);

public static class OrganizationStructure
{
    public const string RootName = "Руководство службы качества";

    /// <summary>
    /// Data at version 3 or later is returned untouched.
    /// </summary>
    public static void Upgrade(PlannerData data)
    {
        if (data.Meta.Version >= PlannerData.CurrentVersion) return;
        PlannerValidation.Validate(data); // Старый файл проверяется той же строгой проверкой до любой записи.
        // Validation must pass both before and after the version is raised; a failure stops the
        // upgrade.
        data.Meta.Version = PlannerData.CurrentVersion;
        PlannerValidation.Validate(data); // Повторная проверка после обновления версии
    }

    /// <summary>
    /// Brings each department's manager and the managers' roles into line: a manager without a
    /// role gets the role of the department's type, and a department without a manager gets the
    /// one employee of it who holds that role.
    /// </summary>
    public static LeaderRepair ConsolidateDepartmentLeaders(this PlannerData data)
    {
        var managers = new Dictionary<Guid, Guid?>();
        var roles = new Dictionary<Guid, EmployeeRole?>();
        foreach (var department in data.Departments)
        {
            var role = department.Type switch { DepartmentType.Enterprise => EmployeeRole.Director, DepartmentType.Department => EmployeeRole.DepartmentManager, _ => EmployeeRole.BureauManager };
            if (department.ManagerId is null)
            {
                var holders = data.Employees.Where(e => e.DepartmentId == department.Id && e.ManagementRole == role).ToArray();
                if (holders.Length != 1) continue;
                managers[department.Id] = null;
                department.ManagerId = holders[0].Id;
            }
            else if (data.Employees.FirstOrDefault(e => e.Id == department.ManagerId) is { ManagementRole: null } manager)
            {
                roles[manager.Id] = null;
                manager.ManagementRole = role;
            }
        }
        return managers.Count + roles.Count == 0 ? new(false, null) : new(true, new(managers, roles));
    }

    public static void RestorePersonnelChange(this PlannerData data, PersonnelBackup backup)
    {
        foreach (var department in data.Departments.Where(d => backup.Managers.ContainsKey(d.Id))) department.ManagerId = backup.Managers[department.Id];
        foreach (var employee in data.Employees.Where(e => backup.Roles.ContainsKey(e.Id))) employee.ManagementRole = backup.Roles[employee.Id];
    }
}
