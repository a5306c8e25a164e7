namespace SelvaFen.Core.Storage;

/// The "only one backup runs at a time" lock: a file held open without sharing. Windows refuses to open
/// a file that another stream holds this way, so failing to open it means another runner holds the lock.
/// The file is never deleted, so closing it is always safe.
public sealed class RunLock : IDisposable
{
    private readonly FileStream _stream;

    private RunLock(FileStream stream) => _stream = stream;

    public static RunLock? TryAcquire(string path)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // FileShare.None makes any second open, from this or another process, throw
            // IOException, which reads as the lock being held.
            return new RunLock(new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Closing releases the lock; the file stays.
    /// </summary>
    public void Dispose() => _stream.Dispose();
}
