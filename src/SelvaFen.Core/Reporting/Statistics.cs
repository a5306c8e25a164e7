using SelvaFen.Core.Model;
using SelvaFen.Core.Storage;

namespace SelvaFen.Core.Reporting;

/// <summary>How far back the statistics tab looks.</summary>
public enum StatsPeriod { Days30, Months3, Months12, All }

/// <summary>What one slot of the statistics chart holds: a run, or a calendar day, week or month.</summary>
public enum StatsGrouping { Run, Day, Week, Month }

/// <summary>Where a destination's space is heading: too little history to tell, filling up, or not.</summary>
public enum ForecastState { TooFewRuns, Filling, NotFilling }

/// <summary>
/// The figures of the statistics tab and of the digest's space section, worked out from the
/// runs and space samples the statistics database holds.
/// </summary>
public static class Statistics
{
    /// <summary>A forecast needs at least this many samples…</summary>
    private const int ForecastSamples = 3;

    /// <summary>…spread over at least this many days.</summary>
    private const double ForecastDays = 7;

    /// <summary>Where the period starts; null for the whole history.</summary>
    public static DateTime? PeriodStartUtc(StatsPeriod period, DateTime nowUtc) => period switch
    {
        StatsPeriod.Days30 => nowUtc.AddDays(-30),
        StatsPeriod.Months3 => nowUtc.AddMonths(-3),
        StatsPeriod.Months12 => nowUtc.AddMonths(-12),
        _ => null,
    };

    /// <summary>
    /// One forecast per destination that has space samples: its latest free and total space and,
    /// from a straight line through the space in use over time, how fast it fills and how many
    /// days from now it has left.
    /// </summary>
    public static List<DiskForecast> Forecasts(IReadOnlyList<SpaceSample> space, DateTime nowUtc, IEnumerable<string> destinations)
    {
        var forecasts = new List<DiskForecast>();
        // Samples and destinations are matched by DestinationKey, so two spellings of one
        // destination share their samples. DistinctBy keeps the first spelling given.
        var byDestination = space.ToLookup(s => DestinationKey(s.Destination));
        foreach (var destination in destinations.DistinctBy(DestinationKey))
        {
            var samples = byDestination[DestinationKey(destination)].OrderBy(s => s.MeasuredUtc).ToList();
            // A destination with no samples gets no forecast at all.
            if (samples.Count == 0) continue;

            var last = samples[^1];
            var first = samples[0].MeasuredUtc;
            // Fewer than three samples, or first to last under seven days, gives TooFewRuns with a
            // rate of 0 and infinite days left.
            if (samples.Count < ForecastSamples || (last.MeasuredUtc - first).TotalDays < ForecastDays)
            {
                forecasts.Add(new DiskForecast(destination, last.Free, last.Total, last.MeasuredUtc,
                    ForecastState.TooFewRuns, 0, double.PositiveInfinity));
                continue;
            }

            // Least squares: bytes in use against days since the first sample.
            var days = samples.Select(s => (s.MeasuredUtc - first).TotalDays).ToList();
            var meanDay = days.Average();
            var meanUsed = samples.Average(s => (double)s.Used);
            // This is never zero here: the check above guarantees the samples span at least seven
            // days.
            var spread = days.Sum(d => (d - meanDay) * (d - meanDay));
            // Slope of use against time. With 100, 110 and 120 GB at days 0, 7 and 14: 140 / 98 ≈
            // 1.43 GB per day.
            var perDay = samples.Select((s, i) => (days[i] - meanDay) * (s.Used - meanUsed)).Sum() / spread;

            // Days left are the free space over the rate, less the age of the last sample, never
            // below 0. For example, 50 GB at 1.43 GB/day is 35 days; with a 5-day-old sample, 30.
            // A zero or falling rate gives NotFilling and infinite days.
            forecasts.Add(perDay > 0
                ? new DiskForecast(destination, last.Free, last.Total, last.MeasuredUtc, ForecastState.Filling, perDay,
                    Math.Max(0, last.Free / perDay - (nowUtc - last.MeasuredUtc).TotalDays))
                : new DiskForecast(destination, last.Free, last.Total, last.MeasuredUtc, ForecastState.NotFilling, perDay,
                    double.PositiveInfinity));
        }
        return forecasts;
    }

    /// <summary>The totals of these runs; the average duration is that of the runs that completed.</summary>
    public static StatsSummary Summarize(IReadOnlyList<RunStat> runs)
    {
        // Only completed runs with a duration count. With none of them the average is null, not
        // zero.
        var durations = runs.Where(r => r.Completed && r.Duration is not null).Select(r => r.Duration!.Value.Ticks).ToList();
        return new StatsSummary(
            runs.Count,
            runs.Count(r => r.Status == RunStatus.Success),
            runs.Count(r => r.Status == RunStatus.Warning),
            runs.Count(r => r.Status == RunStatus.Failed),
            runs.Count(r => r.Status == RunStatus.Cancelled),
            runs.Sum(r => r.TotalBytesCopied),
            durations.Count == 0 ? null : TimeSpan.FromTicks((long)durations.Average()));
    }

    /// <summary>
    /// The chart's slots, in local time: one per run, or every calendar day, week (from
    /// <paramref name="firstDayOfWeek"/>) or month from the period's start (else the first run's)
    /// up to now, the empty ones included.
    /// </summary>
    public static List<StatsBucket> Group(IReadOnlyList<RunStat> runs, StatsGrouping grouping, DateTime? sinceLocal,
        DateTime nowLocal, DayOfWeek firstDayOfWeek)
    {
        // One slot per run, from start to finish, or to start when unfinished. No empty slots are
        // made here.
        if (grouping == StatsGrouping.Run)
            return runs.Select(r => new StatsBucket(r.StartedUtc.ToLocalTime(), (r.FinishedUtc ?? r.StartedUtc).ToLocalTime(), [r]))
                .ToList();

        // For a week, step back to firstDayOfWeek. A Thursday (4) with Monday (1) first goes (4 -
        // 1 + 7) % 7 = 3 days back; a Sunday goes 6 back.
        DateTime SlotOf(DateTime local) => grouping switch
        {
            StatsGrouping.Day => local.Date,
            StatsGrouping.Week => local.Date.AddDays(-(((int)local.DayOfWeek - (int)firstDayOfWeek + 7) % 7)),
            _ => new DateTime(local.Year, local.Month, 1, 0, 0, 0, local.Kind),
        };
        DateTime Next(DateTime slot) => grouping switch
        {
            StatsGrouping.Day => slot.AddDays(1),
            StatsGrouping.Week => slot.AddDays(7),
            _ => slot.AddMonths(1),
        };

        var bySlot = runs.GroupBy(r => SlotOf(r.StartedUtc.ToLocalTime())).ToDictionary(g => g.Key, g => g.ToList());
        // Start from the period's start, else the first run, else now. With no runs at all this
        // yields one empty slot.
        var start = SlotOf(sinceLocal ?? (runs.Count > 0 ? runs.Min(r => r.StartedUtc).ToLocalTime() : nowLocal));
        // The end always reaches now, so trailing empty slots show. A run dated after now pushes
        // the end further.
        var end = SlotOf(bySlot.Keys.Append(nowLocal).Max());

        var buckets = new List<StatsBucket>();
        // Each slot ends where the next begins. Runs in slots before start fall in no bucket.
        for (var slot = start; slot <= end; slot = Next(slot))
            buckets.Add(new StatsBucket(slot, Next(slot), bySlot.GetValueOrDefault(slot) ?? []));
        return buckets;
    }

    /// <summary>The key two spellings of the same destination share.</summary>
    public static string DestinationKey(string path) => SelvaFenDatabase.FolderKey(path);
}
