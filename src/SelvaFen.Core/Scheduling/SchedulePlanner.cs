using SelvaFen.Core.Model;

namespace SelvaFen.Core.Scheduling;

/// <summary>A scheduled time that has come due for a task: on time, or a catch-up of a time
/// missed while nothing was watching (<see cref="CatchUp"/>).</summary>
public sealed record DueRun(BackupTask Task, DateTime DueUtc, bool CatchUp);

/// <summary>
/// Which scheduled runs are due now. Per enabled, scheduled task only its latest scheduled time
/// counts: after the task's mark (the last scheduled time started) and not already covered by a
/// run started since. A time seen while the program was watching runs on time; one from before
/// runs as a catch-up, and only when the schedule asks for missed runs.
/// </summary>
public static class SchedulePlanner
{
    /// <summary>The due runs, oldest first.</summary>
    public static List<DueRun> Due(IReadOnlyList<BackupTask> tasks, IReadOnlyDictionary<Guid, DateTime> marks,
        IReadOnlyDictionary<Guid, DateTime> lastRunStartsUtc, DateTime watchedSinceUtc, DateTime nowUtc)
    {
        var due = new List<DueRun>();
        foreach (var task in tasks.Where(t => t.Enabled && t.Schedule.Kind != ScheduleKind.Manual))
        {
            // With no mark, MinValue is passed, and LatestUtc then looks back only HorizonDays.
            var mark = marks.TryGetValue(task.Id, out var marked) ? marked : DateTime.MinValue;
            if (ScheduleCalculator.LatestUtc(task.Schedule, mark, nowUtc) is not { } time) continue;
            // A run started at or after the scheduled time, whatever started it, already covers
            // it.
            if (lastRunStartsUtc.TryGetValue(task.Id, out var started) && started >= time) continue;

            // A time before watching began was missed while nothing was watching.
            var catchUp = time < watchedSinceUtc;
            if (catchUp && !task.Schedule.RunMissed) continue;
            due.Add(new DueRun(task, time, catchUp));
        }
        return due.OrderBy(d => d.DueUtc).ToList();
    }
}
