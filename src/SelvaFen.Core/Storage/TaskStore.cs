using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using SelvaFen.Core.Engine;
using SelvaFen.Core.Model;

namespace SelvaFen.Core.Storage;

/// <summary>
/// Loads and saves the shared task list (<c>C:\ProgramData\SelvaFen\tasks.json</c>).
/// The service loads it when a run starts, so a task edited in the UI needs no restart.
/// Several elevated instances can share the file, so writes go through a temporary file
/// that replaces it and reads fall back to the previous copy when a write is caught mid way.
/// </summary>
public sealed class TaskStore
{
    /// <summary>
    /// Enums are stored by name, so renaming a member changes what saved files must contain.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public TaskStore(string path)
    {
        Path = path;
    }

    public string Path { get; }

    public static string DefaultPath => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelvaFen", "tasks.json");

    public List<BackupTask> Load()
    {
        // The other instance may hold the file for a moment, so give it a few tries
        // before settling for the previous copy.
        var backup = Path + AtomicFile.BackupSuffix;
        // The loop ends only by a return or by an exception the filter no longer catches. Attempt
        // 5 lets an IO or access error through, so the most it waits is four sleeps of 100 ms
        // before throwing.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                if (File.Exists(Path))
                {
                    // A current file that does not parse falls back to .bak only when .bak exists.
                    // Otherwise the JsonException reaches the caller, and it is not retried.
                    try { return Read(Path); }
                    catch (JsonException) when (File.Exists(backup)) { return Read(backup); }
                }
                // With neither file present, for example on first start, the task list is empty.
                return File.Exists(backup) ? Read(backup) : [];
            }
            catch (Exception e) when ((e is IOException or System.UnauthorizedAccessException) && attempt < 5)
            {
                Thread.Sleep(100);
            }
        }
    }

    private static List<BackupTask> Read(string file)
    {
        using var stream = File.OpenRead(file);
        // A "null" document, a missing task array and null entries all reduce to a list without
        // nulls.
        var tasks = (JsonSerializer.Deserialize<Document>(stream, Options)?.Tasks
                     ?? []).Where(t => t != null).ToList();
        foreach (var task in tasks)
        {
            task.ActionsBefore = (task.ActionsBefore ?? []).Where(a => a != null).ToList();
            task.ActionsAfter = (task.ActionsAfter ?? []).Where(a => a != null).ToList();
            TaskMigration.Repair(task);
        }
        // Save applies MirrorFolders.Assign too, so a task goes through it both on load and on
        // save.
        tasks.ForEach(MirrorFolders.Assign);
        return tasks;
    }

    public void Save(IEnumerable<BackupTask> tasks)
    {
        // The list holds the caller's task objects, not copies of them.
        var document = new Document { Tasks = tasks.ToList() };
        document.Tasks.ForEach(MirrorFolders.Assign);
        AtomicFile.Write(Path, stream =>
        {
            JsonSerializer.Serialize(stream, document, Options);
        });
    }

    /// <summary>A deep copy of a task, for editing without touching the stored one.</summary>
    public static BackupTask Clone(BackupTask task)
    {
        // The round trip uses the same options as the file, so only properties that survive
        // serialisation are copied.
        return JsonSerializer.Deserialize<BackupTask>(JsonSerializer.Serialize(task, Options), Options)!;
    }

    private sealed class Document
    {
        /// <summary>
        /// Written with every save; Read does not check it.
        /// </summary>
        public int Version { get; set; } = 1;
        public List<BackupTask> Tasks { get; set; } = [];
    }
}

/// <summary>
/// Fills in nulls a file may leave, so code after loading can treat these members as non-null.
/// </summary>
internal static class TaskMigration
{
    public static void Repair(BackupTask task)
    {
        task.Destinations = (task.Destinations ?? []).Where(d => d != null).ToList();
        // After this, every task has at least one destination.
        if (task.Destinations.Count == 0)
            task.Destinations.Add(new BackupDestination());

        foreach (var destination in task.Destinations)
        {
            destination.Path ??= "";
            (destination.BitLocker ??= new BitLockerUnlock()).ProtectedPassword ??= "";
            var network = destination.Network ??= new NetworkCredentials();
            network.UserName ??= "";
            network.ProtectedPassword ??= "";
            destination.Disks = (destination.Disks ?? []).Where(d => d != null).ToList();
            foreach (var disk in destination.Disks)
            {
                disk.Name ??= "";
                disk.VolumeSerial ??= "";
            }
        }
    }
}

/// <summary>
/// Writes a file through a temporary one that replaces it. Readers see either the
/// old file or the new one, never a half written file. Several instances of this
/// app share one settings directory, so a single <c>File.Replace</c> can still
/// lose when another instance renames the file away in between.
/// <c>File.Replace</c> snapshots the previous version to <c>name.bak</c>, which
/// the loaders fall back to when the current file does not parse.
/// </summary>
internal static class AtomicFile
{
    public const string BackupSuffix = ".bak";
    /// <summary>
    /// Ten attempts means up to nine 100 ms pauses, about 0.9 s, before the error reaches the
    /// caller.
    /// </summary>
    private const int Attempts = 10;

    /// <summary>The JSON document in <paramref name="path"/>; a fresh <typeparamref name="T"/> when the file is missing,
    /// cannot be read, does not parse or holds null.</summary>
    public static T ReadJson<T>(string path) where T : new()
    {
        try
        {
            using var stream = File.OpenRead(path);
            // A file holding JSON "null" also yields a fresh T.
            return JsonSerializer.Deserialize<T>(stream) ?? new T();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new T();
        }
    }

    public static void Write(string path, Action<Stream> write)
    {
        // The path must have a directory part; the directory is created when absent.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        var temporary = path + ".tmp";
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // FileShare.None makes a second writer of the same temporary fail with
                // IOException, and that writer then retries.
                using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    write(stream);
                    // Flush(true) pushes the bytes to disk before the rename, so the replaced file
                    // is never left pointing at data still in cache.
                    stream.Flush(true);
                }
                // File.Replace needs an existing destination, so the very first write moves the
                // temporary into place instead.
                if (File.Exists(path))
                    File.Replace(temporary, path, path + BackupSuffix, true);
                else
                    File.Move(temporary, path);
            }
            catch (Exception e) when ((e is IOException or UnauthorizedAccessException) && attempt < Attempts)
            {
                Thread.Sleep(100);
                continue;
            }
            return;
        }
    }
}
