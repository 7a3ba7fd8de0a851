/*
 * An inclusive date range with the people it covers, and an overlap day count per pair of people.
 */
namespace ZenleNor.Core;

public sealed record OverlapPeriod(DateOnly From, DateOnly To, IReadOnlyList<Guid> People)
{
    public int Days => To.DayNumber - From.DayNumber + 1;
}
public sealed record PairOverlap(Guid First, Guid Second, int Days);
