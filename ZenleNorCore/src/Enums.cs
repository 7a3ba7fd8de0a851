/*
 * Defines the shared enumerations for department kinds, management roles, leave status, leave type
 * and recovery source.
 */
namespace ZenleNor.Core;

public enum DepartmentType { Enterprise, Department, Bureau, Group }
public enum EmployeeRole  { BureauManager, DepartmentManager, DeputyDirector, Director }
public enum LeaveStatus   { Planned, Used }
public enum LeaveType     { Annual, Additional, Unpaid, Study, Parental, Other }
public enum RecoverySource { Primary, Empty }
