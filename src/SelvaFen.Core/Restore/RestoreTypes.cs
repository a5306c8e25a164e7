using SelvaFen.Core.Model;

namespace SelvaFen.Core.Restore;

/// <summary>
/// What one restore is asked to do.
/// </summary>
public sealed class RestoreRequest
{
    /// <summary>What the entries are, and where they are read back from.</summary>
    public required BackupTask Task { get; init; }

    /// <summary>Which version of the files to read back.</summary>
    public required RestorePoint Point { get; init; }

    /// <summary>The entries under the request.</summary>
    /// <remarks>
    /// A folder picks up everything under it.
    /// </remarks>
    public required IReadOnlyList<BackupEntry> Items { get; init; }

    /// <summary>Put everything in one folder, instead of back where it came from.</summary>
    public string? TargetFolder { get; init; }

    /// <summary>What happens to a file that is already there.</summary>
    public ExistingFilePolicy Existing { get; init; }

    /// <summary>What is appended to the name of a copy kept alongside.</summary>
    public string KeepBothSuffix { get; init; } = "restored";
}

/// <summary>How far a restore has got.</summary>
public readonly record struct RestoreProgress(
    bool Preparing,
    long FilesDone,
    long FilesTotal,
    long BytesDone,
    long BytesTotal,
    string CurrentFile);

/// <summary>
/// Path is the target when one is known, otherwise the entry's path inside the backup. Code is one
/// of the Restorer codes or a classifier reason, and Detail is the exception message.
/// </summary>
public sealed record RestoreFailure(string Path, string Code, string? Detail = null);

/// <summary>What restoring from a backup would do, read out before it is done.</summary>
public sealed class RestorePlan
{
    /// <summary>
    /// Built by the planner, which then fills the counters; code outside the assembly can read a
    /// plan but not make or alter one.
    /// </summary>
    internal RestorePlan(RestoreRequest request, List<(BackupEntry, string?)> items)
    {
        Request = request;
        Items = items;
    }

    public RestoreRequest Request { get; }
    /// <summary>
    /// Each entry paired with where it will be written. A null target means there is no original
    /// path, and executing it records a failure.
    /// </summary>
    internal List<(BackupEntry, string?)> Items { get; }
    public long Files { get; internal set; }
    public long Bytes { get; internal set; }

    /// <summary>
    /// How many of the things the restore is asked to write are already
    /// there, different from the backup, and how many are the same.
    /// </summary>
    public long ExistingDifferent { get; internal set; }
    /// <summary>
    /// A file whose target is missing or could not be read counts in neither of these.
    /// </summary>
    public long ExistingIdentical { get; internal set; }
}

/// <summary>
/// What a restore actually did, counted as it went.
/// </summary>
public sealed class RestoreResult
{
    /// <summary>
    /// Counts every file written, including copies saved alongside.
    /// </summary>
    public long Restored { get; set; }
    public long RestoredBytes { get; set; }

    /// <summary>Already on the disk exactly as backed up, so not copied.</summary>
    public long Identical { get; set; }

    /// <summary>Kept what was already there.</summary>
    public List<string> KeptExisting { get; } = [];

    /// <summary>Restored alongside what was there (keeping both).</summary>
    public List<string> SavedAlongside { get; } = [];
    /// <summary>
    /// One line per item that did not end up written, kept or identical.
    /// </summary>
    public List<RestoreFailure> Failed { get; } = [];

    /// <summary>What cut it short -- none, if nothing did.</summary>
    public string? StoppedBy { get; set; }

    /// <summary>Whether it was stopped on request.</summary>
    public bool Cancelled { get; set; }
}
