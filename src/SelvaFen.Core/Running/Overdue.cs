using SelvaFen.Core.Model;

namespace SelvaFen.Core.Running;

/// <summary>
/// A task that has gone longer without a successful backup than its overdue days allow.
/// <see cref="SinceUtc"/> is its last success (<see cref="EverSucceeded"/>) or, when it has had
/// none since it was switched on, the time it was switched on; <see cref="Days"/> are whole days since.
/// </summary>
public sealed record OverdueTask(BackupTask Task, int Days, DateTime SinceUtc, bool EverSucceeded);

/// <summary>Finds the overdue tasks and decides when their warning e-mail is repeated.</summary>
public static class Overdue
{
    /// <summary>
    /// Keeps the overdue days between 1 and BackupTask.MaxOverdueDays. A zero or negative setting
    /// would otherwise make a task overdue at once and let the warning e-mail repeat with no gap.
    /// </summary>
    public static int ClampDays(int days) => Math.Clamp(days, 1, BackupTask.MaxOverdueDays);

    /// <summary>The enabled tasks with the overdue alert on that are overdue now; the running
    /// task is left out. Days count from the later of the last success and the switch-on.</summary>
    public static List<OverdueTask> Find(IEnumerable<BackupTask> tasks, IReadOnlyDictionary<Guid, DateTime> lastSuccessesUtc,
        DateTime nowUtc, Guid? runningTaskId)
    {
        var found = new List<OverdueTask>();
        foreach (var task in tasks.Where(t => t.Enabled && t.OverdueAlert && t.Id != runningTaskId))
        {
            // A success counts only if it is at or after the switch-on. An older success is
            // ignored, so the days count from the switch-on instead. With no switch-on time, any
            // success counts.
            var succeeded = lastSuccessesUtc.TryGetValue(task.Id, out var success)
                && (task.OverdueSinceUtc is not { } on || success >= on);
            // With neither a counting success nor a switch-on time, there is nothing to count
            // from, so the task is skipped.
            if ((succeeded ? success : task.OverdueSinceUtc) is not { } since) continue;

            // Rounds down to whole days: 2.9 days since gives 2.
            var days = (int)Math.Floor((nowUtc - since).TotalDays);
            if (days >= ClampDays(task.OverdueDays))
                found.Add(new OverdueTask(task, days, since, succeeded));
        }
        return found;
    }

    /// <summary>Whether to e-mail the warning now: never sent, sent before this overdue spell
    /// began, or sent at least the task's overdue days ago.</summary>
    public static bool ShouldEmail(OverdueTask overdue, DateTime? lastEmailUtc, DateTime nowUtc)
        => lastEmailUtc is not { } last
           || last < overdue.SinceUtc
           || nowUtc - last >= TimeSpan.FromDays(ClampDays(overdue.Task.OverdueDays));
}
