/*
 * Defines the planner's data model, serialized with System.Text.Json. PlannerData is the root and
 * holds flat lists whose records refer to each other by Guid: PersonId to Employee, DepartmentId
 * to Department, and VacationId and WorkYearId in LeaveAllocation. Enums are written as their
 * names through JsonStringEnumConverter, and computed values such as SickLeave.CalendarDays are
 * left out of the JSON. PlannerSettings holds interface and backup preferences and is not part of
 * PlannerData.
 */
using System.Text.Json.Serialization;

namespace ZenleNor.Core;

public sealed class DataMeta { public int Version { get; set; } = PlannerData.CurrentVersion; public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow; }
public sealed class PlannerData
{
    /// <summary>
    /// Upgrade in OrganizationStructure raises data with a lower Meta.Version to this value after
    /// validation; new DataMeta instances start at it.
    /// </summary>
    public const int CurrentVersion = 3;
    public DataMeta Meta { get; set; } = new();
    public List<Department> Departments { get; set; } = [];
    public List<Employee> Employees { get; set; } = [];
    public List<Vacation> Vacations { get; set; } = [];
    public List<AuditEntry> Audit { get; set; } = [];
    public List<SickLeave> SickLeaves { get; set; } = [];
    public List<LeaveWorkYear> WorkYears { get; set; } = [];
    public List<BalanceAdjustment> BalanceAdjustments { get; set; } = [];
    /// <summary>
    /// Each allocation assigns some days of one vacation to one work year; LeaveEditing rebuilds
    /// these when a vacation is cut or split.
    /// </summary>
    public List<LeaveAllocation> LeaveAllocations { get; set; } = [];
}
/// <summary>
/// ManagerId holds an Employee id, and Type decides which EmployeeRole ConsolidateDepartmentLeaders
/// expects of that manager.
/// </summary>
public sealed class Department { public Guid Id { get; set; } = Guid.NewGuid(); public string Name { get; set; } = ""; [JsonConverter(typeof(JsonStringEnumConverter<DepartmentType>))] public DepartmentType Type { get; set; } public Guid? ParentId { get; set; } public Guid? ManagerId { get; set; } public int Order { get; set; } }
public sealed class Employee
{
    public Guid Id { get; set; } = Guid.NewGuid(); public string FullName { get; set; } = ""; public Guid DepartmentId { get; set; } public string Position { get; set; } = ""; public string Color { get; set; } = "#2A78D6"; public string Notes { get; set; } = "";
    /// <summary>
    /// ConsolidateDepartmentLeaders treats a null ManagementRole as no role and may fill it for a
    /// department's manager.
    /// </summary>
    public string MobilePhone { get; set; } = ""; public string InternalPhone { get; set; } = ""; public int AnnualLeaveDays { get; set; } = 28; [JsonConverter(typeof(JsonStringEnumConverter<EmployeeRole>))] public EmployeeRole? ManagementRole { get; set; }
    public DateOnly? HireDate { get; set; } public string? Photo { get; set; } public int AdditionalLeaveDays { get; set; }
}
public sealed class Vacation
{
    /// <summary>
    /// From and To are inclusive dates; SplitAt sets Year from each part's From, so a part that
    /// starts in one year and ends in the next keeps its start year.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid(); public Guid PersonId { get; set; } public DateOnly From { get; set; } public DateOnly To { get; set; } public int Year { get; set; }
    [JsonConverter(typeof(JsonStringEnumConverter<LeaveType>))] public LeaveType Type { get; set; } [JsonConverter(typeof(JsonStringEnumConverter<LeaveStatus>))] public LeaveStatus Status { get; set; }
    public string Note { get; set; } = ""; public bool IsArchived { get; set; }
}
public sealed class SickLeave
{
    public Guid Id { get; set; } = Guid.NewGuid(); public Guid PersonId { get; set; }
    public DateOnly From { get; set; } public DateOnly To { get; set; }
    /// <summary>Число календарных дней периода, включая обе границы.</summary>
    [JsonIgnore]
    public int CalendarDays => To.DayNumber - From.DayNumber + 1;
    public string Note
    { get; set; } = ""; public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public bool IsArchived { get; set; }
    /// <summary>Кто создал запись и кто и когда изменил её последним.</summary>
    public Guid? CreatedBy { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }
    public Guid? UpdatedBy { get; set; }
}
/// <summary>
/// A per-person leave period with its own annual and additional day entitlements, which balances
/// and allocations refer to by Id.
/// </summary>
public sealed class LeaveWorkYear
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid PersonId { get; set; }
    public DateOnly From { get; set; }
    public DateOnly To { get; set; }
    public int AnnualDays { get; set; } = 28;
    public int AdditionalDays { get; set; }
    /// <summary>Почему плановый период отличается от трудового года.</summary>
    public string PeriodAdjustmentReason { get; set; } = "";
}
public sealed class BalanceAdjustment
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid PersonId { get; set; }
    public Guid? WorkYearId { get; set; }
    [JsonConverter(typeof(JsonStringEnumConverter<LeaveType>))]
    public LeaveType Type { get; set; }
    public int Days { get; set; }
    public string Reason { get; set; } = "";
    public Guid? ActorId { get; set; }
    public DateTimeOffset At { get; set; } = DateTimeOffset.UtcNow;
}
public sealed class LeaveAllocation
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid VacationId { get; set; }
    public Guid WorkYearId { get; set; }
    public int Days { get; set; }
}
public sealed class AuditEntry { public Guid Id { get; set; } = Guid.NewGuid(); public DateTimeOffset At { get; set; } = DateTimeOffset.UtcNow; public string Action { get; set; } = ""; public string Details { get; set; } = ""; public Guid? PersonId { get; set; } public Guid? ActorId { get; set; } public string ActorName { get; set; } = ""; }
/// <summary>
/// Panel sizes are plain doubles and CalendarMode a plain int, with no range checks in this class.
/// </summary>
public sealed class PlannerSettings
{
    public Guid? CurrentEmployeeId { get; set; }
    public string OrganizationName { get; set; } = "Dortanex";
    public string Theme { get; set; } = "System";
    public bool UseSystemBackdrop { get; set; }
    public double LeftPanelWidth { get; set; } = 260;
    public double RightPanelWidth { get; set; } = 290;
    public double OverlapPanelHeight { get; set; } = 215;
    public string AccentColor { get; set; } = "#316C8C";
    public int CalendarMode { get; set; }
    public bool ShowSickLeaves { get; set; } = true;
    public int BackupDays { get; set; } = 30;
}
