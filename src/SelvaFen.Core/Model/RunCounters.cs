namespace SelvaFen.Core.Model;

/// <summary>Running totals for a backup or restore, written from the worker threads —
/// hence the interlocked writes.</summary>
public sealed class RunCounters
{
    /// <summary>
    /// These fields are only changed through Interlocked calls and read through Interlocked.Read,
    /// so a 64-bit total is never read half-written while workers add to it.
    /// </summary>
    private long _filesScanned, _filesCopied, _filesUnchanged, _filesFailed, _filesSkipped,
                 _filesDeleted, _filesVerified, _filesRecopied, _filesMismatch, _bytesCopied,
                 _rotationChecked, _rotationBytes;

    /// <summary>Files and bytes confirmed by the rotating-disk check.</summary>
    public long RotationChecked => Interlocked.Read(ref _rotationChecked);
    public long RotationBytes => Interlocked.Read(ref _rotationBytes);
    /// <summary>
    /// The count and the byte total are two separate atomic adds, so a reader between them can see
    /// the new count with the old bytes.
    /// </summary>
    internal void AddRotationChecked(long bytes)
    { Interlocked.Increment(ref _rotationChecked); Interlocked.Add(ref _rotationBytes, bytes); }

    public long FilesScanned => Interlocked.Read(ref _filesScanned);
    public long FilesCopied => Interlocked.Read(ref _filesCopied);
    public long FilesUnchanged => Interlocked.Read(ref _filesUnchanged);
    public long FilesFailed => Interlocked.Read(ref _filesFailed);
    public long FilesSkipped => Interlocked.Read(ref _filesSkipped);
    public long FilesDeleted => Interlocked.Read(ref _filesDeleted);
    public long FilesVerified => Interlocked.Read(ref _filesVerified);
    public long FilesRecopied => Interlocked.Read(ref _filesRecopied);
    public long FilesMismatch => Interlocked.Read(ref _filesMismatch);
    public long BytesCopied => Interlocked.Read(ref _bytesCopied);

    /// <summary>The bytes of the backed-up file set, or null when not
    /// known.</summary>
    public long? SourceBytes { get; internal set; }

    /// <summary>Seconds spent on the copy alone, or null when not measured.</summary>
    public double? CopySeconds { get; internal set; }

    internal void AddScanned() => Interlocked.Increment(ref _filesScanned);
    /// <summary>
    /// The file and its bytes are added one after the other, not together, so a progress read can
    /// briefly show a file without its bytes.
    /// </summary>
    internal void AddCopied(long bytes)
    {
        Interlocked.Increment(ref _filesCopied);
        Interlocked.Add(ref _bytesCopied, bytes);
    }
    internal void AddUnchanged() => Interlocked.Increment(ref _filesUnchanged);
    internal void AddFailed() => Interlocked.Increment(ref _filesFailed);
    /// <summary>Takes back a failure that a later pass handled. Every call is preceded by an
    /// <see cref="AddFailed"/>, so the total never goes below zero.</summary>
    internal void RemoveFailed() => Interlocked.Decrement(ref _filesFailed);
    internal void AddSkipped() => Interlocked.Increment(ref _filesSkipped);
    internal void AddDeleted() => Interlocked.Increment(ref _filesDeleted);
    internal void AddVerified() => Interlocked.Increment(ref _filesVerified);
    internal void AddRecopied() => Interlocked.Increment(ref _filesRecopied);
    internal void AddMismatch() => Interlocked.Increment(ref _filesMismatch);
}
