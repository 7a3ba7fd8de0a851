/*
 * Builds a fixed organisation for tests: a root enterprise unit with two departments, one of which
 * holds a bureau. It adds a director, a department head, a bureau worker and a worker of the other
 * department, each with its own colour and the position "Инженер". Add, Person and Leave append to
 * the shared PlannerData and return the new object so tests can change it further. TempDirectory
 * gives a test its own folder and deletes it with its contents on dispose.
 */
using ZenleNor.Core;

namespace ZenleNorCore.Tests;

/// <summary>
/// A small service: the management, ОТК with its bureau БТК-1, and ОУК beside ОТК.
/// </summary>
internal sealed class Org
{
    public PlannerData Data { get; } = new();
    public Department Root { get; }
    public Department Otk { get; }
    public Department Btk { get; }
    public Department Ouk { get; }
    public Employee Director { get; }
    public Employee Head { get; }
    public Employee Worker { get; }
    public Employee Outsider { get; }

    public Org()
    {
        Root = Add("Руководство службы качества", DepartmentType.Enterprise, null);
        Otk = Add("ОТК", DepartmentType.Department, Root.Id);
        Btk = Add("БТК-1", DepartmentType.Bureau, Otk.Id);
        Ouk = Add("ОУК", DepartmentType.Department, Root.Id);
        Director = Person("Орлов Олег Олегович", Root, EmployeeRole.Director, "#2A78D6");
        Head = Person("Белова Анна Сергеевна", Otk, EmployeeRole.DepartmentManager, "#EB6834");
        Worker = Person("Васильев Пётр Ильич", Btk, null, "#1BAF7A");
        Outsider = Person("Громов Илья Петрович", Ouk, null, "#EDA100");
    }

    public Department Add(string name, DepartmentType type, Guid? parent)
    {
        // Order is the count before adding, so units are numbered 0, 1, 2… in the order they were
        // created.
        var department = new Department { Name = name, Type = type, ParentId = parent, Order = Data.Departments.Count };
        Data.Departments.Add(department);
        return department;
    }

    public Employee Person(string name, Department department, EmployeeRole? role, string color)
    {
        var person = new Employee { FullName = name, DepartmentId = department.Id, ManagementRole = role, Color = color, Position = "Инженер" };
        Data.Employees.Add(person);
        return person;
    }

    public Vacation Leave(Employee person, string from, string to, LeaveStatus status = LeaveStatus.Planned, LeaveType type = LeaveType.Annual)
    {
        var start = DateOnly.Parse(from);
        // Year comes from the start date, so a leave that crosses New Year counts in the year it
        // starts.
        var leave = new Vacation { PersonId = person.Id, From = start, To = DateOnly.Parse(to), Year = start.Year, Status = status, Type = type };
        Data.Vacations.Add(leave);
        return leave;
    }
}

internal sealed class TempDirectory : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("zenlenor-").FullName;
    public string File(string name) => System.IO.Path.Combine(Path, name);
    public void Dispose() => Directory.Delete(Path, true);
}
