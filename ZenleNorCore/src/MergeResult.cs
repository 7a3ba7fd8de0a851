/*
 * Records carrying merged planner data with a report of per-category counts and conflicting
 * entries.
 */
namespace ZenleNor.Core;

public sealed record MergeConflict(string Key, string Kind, string Name, string Existing, string Incoming);
public sealed record MergeReport(int Departments, int Employees, int Vacations, IReadOnlyList<MergeConflict> Conflicts);
public sealed record MergeResult(PlannerData Data, MergeReport Report);
