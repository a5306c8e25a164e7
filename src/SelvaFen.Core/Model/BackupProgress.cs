/*
 * Immutable snapshot of a run's progress: phase, file and byte counts so far against totals, and
 * the current file.
 */
namespace SelvaFen.Core.Model;

public sealed record BackupProgress(
    BackupPhase Phase,
    long FilesDone,
    long FilesTotal,
    long BytesDone,
    long BytesTotal,
    string CurrentFile,
    int Target = 0,
    int TargetCount = 1,
    string? Destination = null);
