/*
 * Answers day-level questions about vacation records within a calendar year, from date membership
 * and splitting a record around a removed day to shared absences, top overlapping pairs and used
 * leave. Year-based methods expand records into single dates through DaysInYear, so archived
 * records and out-of-year dates drop out in one place, and no method modifies the records passed
 * in.
 */
namespace ZenleNor.Core;

public static class CalendarMath
{
    /// <summary>
    /// Inclusive at both ends; an archived record contains no date.
    /// </summary>
    public static bool Contains(Vacation vacation, DateOnly date)
    {
        return !vacation.IsArchived && vacation.From <= date && vacation.To >= date;
    }

    public static IEnumerable<DateOnly> DaysInYear(Vacation vacation, int year)
    {
        if (vacation.IsArchived)
        {
            yield break;
        }

        var yearStart = new DateOnly(year, 1, 1);
        var yearEnd = new DateOnly(year, 12, 31);
        // Clamps to the year: a record from Dec 20 to Jan 5 yields Dec 20–31 for the earlier year
        // and Jan 1–5 for the later one, while a record wholly in another year ends with from
        // after to and yields nothing.
        var from = vacation.From > yearStart ? vacation.From : yearStart;
        var to = vacation.To < yearEnd ? vacation.To : yearEnd;
        if (from > to)
        {
            yield break;
        }

        var date = from;
        while (true)
        {
            yield return date;
            // Checking before advancing means the day after to is never computed.
            if (date == to)
            {
                break;
            }
            date = date.AddDays(1);
        }
    }

    /// <summary>
    /// Returns the record itself if it does not contain the date; a one-day record yields an empty
    /// list.
    /// </summary>
    public static IReadOnlyList<Vacation> RemoveDay(Vacation vacation, DateOnly date)
    {
        if (!Contains(vacation, date))
        {
            return [vacation];
        }

        var segments = new List<Vacation>(2);
        if (date > vacation.From)
        {
            segments.Add(CopySegment(vacation, vacation.From, date.AddDays(-1), vacation.Id));
        }
        if (date < vacation.To)
        {
            // The first surviving segment keeps the original Id: removing day 3 from days 1–5
            // gives days 1–2 with the old Id and days 4–5 with a new one.
            segments.Add(CopySegment(vacation, date.AddDays(1), vacation.To, segments.Count == 0 ? vacation.Id : Guid.NewGuid()));
        }
        return segments;
    }

    /// <summary>
    /// Year follows the segment's start date, not the original's Year.
    /// </summary>
    private static Vacation CopySegment(Vacation original, DateOnly from, DateOnly to, Guid id)
    {
        return new Vacation
        {
            Id = id,
            PersonId = original.PersonId,
            From = from,
            To = to,
            Year = from.Year,
            Type = original.Type,
            Status = original.Status,
            Note = original.Note,
            IsArchived = original.IsArchived
        };
    }

    public static IReadOnlyList<OverlapPeriod> Overlaps(IEnumerable<Vacation> vacations, int year, IReadOnlySet<Guid>? selection = null)
    {
        // An empty selection means no filter; a single id means focus mode, where everyone counts
        // but only days including that person qualify.
        var selected = selection is { Count: > 0 } ? selection : null;
        Guid? focus = selected is { Count: 1 } ? selected.Single() : null;

        var byDay = new SortedDictionary<DateOnly, HashSet<Guid>>();
        var relevant = vacations.Where(v => !v.IsArchived && (selected is null || selected.Count == 1 || selected.Contains(v.PersonId)));
        foreach (var vacation in relevant)
        {
            foreach (var day in DaysInYear(vacation, year))
            {
                if (!byDay.TryGetValue(day, out var persons))
                {
                    byDay[day] = persons = new HashSet<Guid>();
                }
                persons.Add(vacation.PersonId);
            }
        }

        var result = new List<OverlapPeriod>();
        DateOnly? start = null;
        DateOnly? end = null;
        Guid[]? people = null;
        foreach (var (day, persons) in byDay)
        {
            // Days with under two people, or lacking the focused person, close the open run.
            if ((focus is Guid focused && !persons.Contains(focused)) || persons.Count < 2)
            {
                if (start.HasValue)
                {
                    result.Add(new OverlapPeriod(start.Value, end!.Value, people!));
                }
                start = end = null;
                people = null;
                continue;
            }

            var ids = persons.Order().ToArray();
            // A run grows only over consecutive days with the identical sorted set of people, so A
            // and B off days 1–2 with C joining on day 3 give two periods.
            if (start.HasValue && end!.Value.AddDays(1) == day && people!.SequenceEqual(ids))
            {
                end = day;
                continue;
            }

            if (start.HasValue)
            {
                result.Add(new OverlapPeriod(start.Value, end!.Value, people!));
            }
            start = end = day;
            people = ids;
        }

        if (start.HasValue)
        {
            result.Add(new OverlapPeriod(start.Value, end!.Value, people!));
        }
        return result;
    }

    public static IReadOnlyList<PairOverlap> TopPairs(IEnumerable<Vacation> vacations, int year, int count = 5)
    {
        var days = vacations
            .Where(v => !v.IsArchived)
            .SelectMany(v => DaysInYear(v, year).Select(d => (Day: d, PersonId: v.PersonId)))
            .GroupBy(x => x.Day);

        var pairCounts = new Dictionary<(Guid, Guid), int>();
        foreach (var group in days)
        {
            // Sorting puts the smaller id first, so each pair has one key and counts once per day.
            var ids = group.Select(x => x.PersonId).Distinct().Order().ToArray();
            for (var i = 0; i < ids.Length; i++)
            {
                for (var j = i + 1; j < ids.Length; j++)
                {
                    var key = (ids[i], ids[j]);
                    pairCounts[key] = pairCounts.GetValueOrDefault(key) + 1;
                }
            }
        }

        // Ties are broken by the first id only.
        return pairCounts
            .OrderByDescending(x => x.Value)
            .ThenBy(x => x.Key.Item1)
            .Take(count)
            .Select(x => new PairOverlap(x.Key.Item1, x.Key.Item2, x.Value))
            .ToArray();
    }

    public static int UsedDays(IEnumerable<Vacation> vacations, Guid personId, int year)
    {
        // Archived records add nothing since DaysInYear yields no days for them; Distinct stops
        // overlapping records from counting a day twice.
        return vacations
            .Where(v => v.PersonId == personId && v.Status == LeaveStatus.Used && v.Type is LeaveType.Annual or LeaveType.Additional)
            .SelectMany(v => DaysInYear(v, year))
            .Distinct()
            .Count();
    }
}
