using SelvaFen.Core.Model;
using SelvaFen.Core.Running;
using SelvaFen.Core.Scheduling;
using SelvaFen.Core.Storage;

namespace SelvaFen.Core.Service;

/// <summary>
/// Puts together what the tray agent shows: the run in progress, how the backups stand, the last run, the next one and
/// the overdue tasks.
/// </summary>
public static class AgentStatusBuilder
{
    /// <param name="lastRuns">The newest backup of each task, by task id.</param>
    /// <param name="current">The run in progress, if any.</param>
    /// <param name="nowLocal">Now, in local time, as the schedules count.</param>
    public static AgentStatus Build(IReadOnlyList<BackupTask> tasks, IReadOnlyDictionary<Guid, RunSummary> lastRuns,
        string language, RunSnapshot? current, DateTime nowLocal, IReadOnlyDictionary<Guid, DateTime> lastSuccessesUtc)
    {
        // The run in progress is in the history already, still running: it counts once it has ended.
        var ended = lastRuns.Values.Where(r => r.Status != RunStatus.Running).ToList();
        var last = ended.MaxBy(r => r.Id);
        var overdue = Overdue.Find(tasks, lastSuccessesUtc, nowLocal.ToUniversalTime(), current?.TaskId);

        var next = ScheduleCalculator.EarliestNext(tasks, nowLocal, at => at);

        return new AgentStatus
        {
            RunningTask = current?.TaskName,
            RunningPercent = current is { Phase: BackupPhase.Copying or BackupPhase.Verifying, BytesTotal: > 0 } run
                ? (int)Math.Min(100, run.BytesDone * 100 / run.BytesTotal)
                : null,
            Overall = OverallOf(ended.Where(r => tasks.Any(t => t.Id == r.TaskId)).ToList(), overdue.Count),
            LastRunId = last?.Id ?? 0,
            LastRunTask = last?.TaskName,
            LastRunStatus = last?.Status,
            NextTask = next?.Task.Name,
            NextRunUtc = next?.Local.ToUniversalTime(),
            Overdue = overdue.Select(o => new AgentOverdue(o.Task.Name, o.Days)).ToList(),
            Language = language,
        };
    }

    /// <summary>Overdue tasks come first, then the worst of the last backups of the tasks there still are (a cancelled
    /// backup counts as one with warnings, as in the digests).</summary>
    private static AgentOverall OverallOf(List<RunSummary> lastRuns, int overdue) =>
        overdue > 0 ? AgentOverall.Overdue
        : lastRuns.Count == 0 ? AgentOverall.NoRuns
        : lastRuns.Any(r => r.Status == RunStatus.Failed) ? AgentOverall.SomeFailed
        : lastRuns.Any(r => r.Status is RunStatus.Warning or RunStatus.Cancelled) ? AgentOverall.SomeWarnings
        : AgentOverall.AllGood;
}
