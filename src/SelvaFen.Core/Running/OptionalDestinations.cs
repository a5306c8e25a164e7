using SelvaFen.Core.Model;
using SelvaFen.Core.Storage;

namespace SelvaFen.Core.Running;

/// <summary>
/// One optional destination: which task and destination, when it last succeeded, and how long it
/// has been since.
/// </summary>
public sealed record OptionalDestinationState(
    BackupTask Task,
    int Index,
    BackupDestination Destination,
    DateTime? LastBackupUtc,
    int? DaysWithout,
    bool Late);

/// <summary>
/// Looks at every optional destination of every enabled task. The first active destination of a
/// task is never treated as optional.
///
/// It only reads the database, so it can be tested without touching the UI or sending anything.
/// </summary>
public static class OptionalDestinations
{
    /// <summary>
    /// Time since the later of the last success and the moment the destination became optional;
    /// null when neither is known.
    /// </summary>
    public static TimeSpan? Elapsed(
        BackupDestination destination, DateTime? lastBackupUtc, DateTime nowUtc)
    {
        // A success counts only if it came after the destination became optional; otherwise timing
        // starts at OptionalSinceUtc. E.g. last success 10 days ago, optional for 3 days: elapsed
        // is 3 days.
        var since = lastBackupUtc is { } last
            && (destination.OptionalSinceUtc is not { } onOrAfter || last > onOrAfter)
            ? last
            : destination.OptionalSinceUtc;

        return since is { } marked ? nowUtc - marked : null;
    }

    /// <summary>
    /// Whether the elapsed time has reached the destination's window; <c>false</c> when nothing
    /// has elapsed yet.
    /// </summary>
    public static bool IsLate(BackupDestination destination, TimeSpan? elapsed) =>
        elapsed is { } since
        && since >= TimeSpan.FromDays(BackupDestination.ClampOptionalDays(destination.OptionalDays));

    public static List<OptionalDestinationState> Find(
        IEnumerable<BackupTask> tasks, SelvaFenDatabase database, DateTime nowUtc)
    {
        var history = new HistoryReader(database);
        var found = new List<OptionalDestinationState>();

        foreach (var task in tasks.Where(t => t.Enabled))
        {
            var active = task.ActiveDestinations();
            // Starts at 1 so the first active destination is skipped; Index is the position in the
            // active list.
            for (var index = 1; index < active.Count; index++)
            {
                var destination = active[index];
                if (!destination.Optional)
                {
                    continue;
                }

                var last = history.GetLastDestinationSuccess(task.Id, destination.Path);
                var elapsed = Elapsed(destination, last, nowUtc);

                // Whole days, truncated: 2.9 days gives 2. Clamped at 0 so a mark later than
                // nowUtc never shows negative days.
                found.Add(new OptionalDestinationState(
                    task, index, destination, last,
                    elapsed is { } since ? Math.Max(0, (int)since.TotalDays) : null,
                    IsLate(destination, elapsed)));
            }
        }

        return found;
    }
}
