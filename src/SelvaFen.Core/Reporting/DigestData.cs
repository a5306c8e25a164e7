using SelvaFen.Core.Model;
using SelvaFen.Core.Running;
using SelvaFen.Core.Storage;

namespace SelvaFen.Core.Reporting;

/// <summary>
/// What one digest reports, read at once: the period's runs (those of deleted tasks too), the
/// tasks shown in digests with their last successes, what is overdue or late, and the space forecasts.
/// </summary>
public sealed class DigestData
{
    public required DigestPeriod Period { get; init; }
    public required string Computer { get; init; }

    /// <summary>A test digest, sent by hand from the settings.</summary>
    public required bool Test { get; init; }

    /// <summary>Every run started in the period, verifications included, oldest first.</summary>
    public required IReadOnlyList<RunSummary> Runs { get; init; }

    /// <summary>The real backups among <see cref="Runs"/>.</summary>
    public required IReadOnlyList<RunSummary> Backups { get; init; }

    public required IReadOnlyList<BackupTask> Tasks { get; init; }

    /// <summary>When each task last succeeded, ever — not just in the period.</summary>
    public required IReadOnlyDictionary<Guid, DateTime> LastSuccesses { get; init; }
    public required IReadOnlyList<OverdueTask> Overdue { get; init; }
    public required IReadOnlyList<OptionalDestinationState> OptionalDestinations { get; init; }
    public required IReadOnlyList<RotationDiskState> RotationDisks { get; init; }
    public required IReadOnlyList<DiskForecast> Space { get; init; }

    /// <summary>Reads the digest of this period; tasks kept out of digests, and their runs, are left out.</summary>
    public static DigestData Load(DigestPeriod period, SelvaFenDatabase database, IReadOnlyList<BackupTask> tasks,
        DateTime nowUtc, bool test)
    {
        var history = new HistoryReader(database);
        var shown = tasks.Where(t => t.InDigests).ToList();
        // Hidden is built from the given tasks' ids. A run whose task is no longer in the list is
        // never in it, so runs of deleted tasks stay in the digest.
        var hidden = tasks.Where(t => !t.InDigests).Select(t => t.Id).ToHashSet();
        // Read for every task, hidden ones included. Lookups are by task id, so the extra entries
        // are simply never asked for.
        var lastSuccesses = history.GetLastSuccesses();
        // Only runs started inside the period's UTC bounds are read, before hidden tasks are
        // filtered out.
        var runs = history.GetRunsBetween(period.FromUtc, period.ToUtc).Where(r => !hidden.Contains(r.TaskId)).ToList();

        return new DigestData
        {
            Period = period,
            Computer = Environment.MachineName,
            Test = test,
            Runs = runs,
            Backups = runs.Where(r => r.IsBackup).ToList(),
            Tasks = shown,
            LastSuccesses = lastSuccesses,
            Overdue = Running.Overdue.Find(shown, lastSuccesses, nowUtc, null),
            OptionalDestinations = Running.OptionalDestinations.Find(shown, database, nowUtc),
            RotationDisks = RotationDiskStates.Find(shown, database, nowUtc),
            Space = Statistics.Forecasts(new StatisticsReader(database).GetSpace(), nowUtc,
                shown.SelectMany(t => t.StatisticsDestinations())),
        };
    }
}
