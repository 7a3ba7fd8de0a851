/*
 * Pairs imported planner data with the warnings raised during import.
 */
namespace ZenleNor.Core;

public sealed record QualityScheduleImport(PlannerData Data, IReadOnlyList<string> Warnings);
