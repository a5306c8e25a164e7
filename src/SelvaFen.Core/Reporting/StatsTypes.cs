using SelvaFen.Core.Storage;

namespace SelvaFen.Core.Reporting;

/// <summary>
/// A span of calendar time and the runs that fall in it.
/// </summary>
public sealed record StatsBucket(DateTime Start, DateTime End, IReadOnlyList<RunStat> Runs);

/// <summary>Totals for a set of runs.</summary>
public sealed record StatsSummary(
    int Runs,
    int Succeeded,
    int Warnings,
    int Failed,
    int Cancelled,
    long BytesCopied,
    TimeSpan? AverageDuration)
{
    /// <summary>The share of runs that succeeded or ended with warnings —
    /// <c>null</c> when there are none to judge.</summary>
    public double? CompletedShare => Runs == 0 ? null : (double)(Succeeded + Warnings) / Runs;
}

/// <summary>
/// How full a destination is, extrapolated from history.
/// </summary>
public sealed record DiskForecast(
    string Destination,
    long Free,
    long Total,
    DateTime MeasuredUtc,
    ForecastState State,
    double BytesPerDay,
    double DaysLeft);
