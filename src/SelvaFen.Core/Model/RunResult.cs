namespace SelvaFen.Core.Model;

/// <summary>
/// What one destination of a run ended up with — exactly what the history records per destination,
/// and what reports and tasks read instead of recomputing it. For an attached rotation disk
/// Destination is the disk root; StatisticsDestination points at the folder that was actually
/// updated on it.
/// </summary>
public sealed record TargetResult(
    int Index,
    string Destination,
    RunStatus Status,
    RunCounters Counters,
    string? VersionFolder,
    (long Free, long Total)? Space = null,
    RotationDisk? Disk = null)
{
    /// <summary>
    /// For a rotation disk, statistics are keyed by a label built from the root and the disk's
    /// name, so two disks mounted at the same root keep separate figures.
    /// </summary>
    public string StatisticsDestination => Disk is null
        ? Destination
        : RotationDisk.Label(Destination, Disk.Name);
}

/// <summary>
/// What a finished run produced — one per executed run, whether it wrote a backup, preview, verify
/// or even a lock refusal (StartedUtc == FinishedUtc, nothing else filled in).
/// </summary>
public sealed record RunResult(
    long RunId,
    RunStatus Status,
    DateTime StartedUtc,
    DateTime FinishedUtc,
    RunCounters Counters,
    string? VersionFolder,
    IReadOnlyList<TargetResult> Targets);
