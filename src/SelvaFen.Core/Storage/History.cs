using System;
using SelvaFen.Core.Model;

namespace SelvaFen.Core.Storage;

/// <summary>
/// The result of one destination of a run: its index, its status and the file and byte counts.
/// <see cref="Shown"/> is the name under which the destination appears. Within a rotation that
/// is the label of its disk; otherwise it is the destination itself.
/// </summary>
public sealed record RunTarget(int Index, string Destination, RunStatus Status, string? VersionFolder,
    long FilesScanned, long FilesCopied, long FilesUnchanged, long FilesSkipped, long FilesFailed,
    long FilesDeleted, long FilesVerified, long FilesRecopied, long FilesMismatch, long BytesCopied,
    long RotationChecked = 0, long RotationBytes = 0, double? CopySeconds = null,
    string? DiskName = null)
{
    /// <summary>
    /// Returns a copy of the run summary that carries this destination's figures. The summed
    /// destination totals are cleared.
    /// </summary>
    public RunSummary Apply(RunSummary run) => run with
    {
        CopySeconds = CopySeconds, RotationChecked = RotationChecked, RotationBytes = RotationBytes,
        VersionFolder = VersionFolder, FilesScanned = FilesScanned, FilesCopied = FilesCopied,
        FilesUnchanged = FilesUnchanged, FilesSkipped = FilesSkipped, FilesFailed = FilesFailed,
        FilesDeleted = FilesDeleted, FilesVerified = FilesVerified, FilesRecopied = FilesRecopied,
        FilesMismatch = FilesMismatch, BytesCopied = BytesCopied,
        TargetsFilesCopied = null, TargetsBytesCopied = null, TargetsErrors = null,
    };

    /// <summary>
    /// A destination on a rotation disk is shown by a label built from both the destination and the
    /// disk name, so two disks at the same destination can be told apart. Without a disk name the
    /// destination is shown as stored. Apply clears the summed totals so that a single-destination
    /// view does not show figures for the whole run.
    /// </summary>
    public string Shown => DiskName is not null
        ? SelvaFen.Core.Model.RotationDisk.Label(Destination, DiskName)
        : Destination;
}

/// <summary>A measured size of the source folder.</summary>
public sealed record SourceSize(DateTime MeasuredUtc, long Files, long Bytes);

/// <summary>
/// One event of a run. <see cref="Target"/> is the index of the destination it concerns, and is
/// empty for an event that concerns no single destination.
/// </summary>
public sealed record RunEvent(long Id, DateTime TimeUtc, EventLevel Level, string Code,
    string? Path, string? Detail, int? Target = null);
