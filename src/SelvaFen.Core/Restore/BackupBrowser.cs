using System.Runtime.CompilerServices;

using SelvaFen.Core.Engine;
using SelvaFen.Core.Model;

namespace SelvaFen.Core.Restore;
/// <summary>
/// What a backup holds, exactly as it looks -- read-only.
/// </summary>
public sealed class BackupBrowser : IDisposable
{
    private readonly NetworkLogon? _logon;

    public BackupBrowser(string destination, NetworkLogon? logon = null)
    {
        Destination = destination;
        // The logon belongs to this browser and is released in Dispose.
        _logon = logon;
    }

    /// <summary>For <paramref name="destination"/> of <paramref name="task"/>.</summary>
    public static BackupBrowser For(BackupTask task, string destination) => new(
        destination,
        NetworkLogon.For(task, task.Destinations.FirstOrDefault(d => d.Path.Equals(destination, StringComparison.OrdinalIgnoreCase))));

    public string Destination { get; }
    /// <summary>The newest mirror.</summary>
    public string CurrentRoot => Path.Combine(Destination, "SelvaFen-Current");
    public string VersionsRoot => Path.Combine(Destination, "SelvaFen-Versions");

    /// <summary>Runs disk work under the logon, if there is one.</summary>
    internal T Io<T>(Func<T> work) => _logon is not null ? _logon.Run(work) : work();

    /// <summary>
    /// Whether there is a backup here at all.
    /// </summary>
    public bool BackupExists() => Io(() => Directory.Exists(CurrentRoot));

    /// <summary>
    /// What the source held, by version: the newest mirror first, then
    /// the dated versions, newest first.
    /// </summary>
    public List<RestorePoint> Points() => Io(() =>
    {
    // Latest is always listed, even when CurrentRoot does not exist.
    var points = new List<RestorePoint> { RestorePoint.Latest };
    // VersionFolders is oldest first, so this reverses it to newest first.
    points.AddRange(VersionFolders().AsEnumerable().Reverse()
        .Select(v => new RestorePoint(v.Folder, v.Stamp)));
    return points;
    });

    /// <summary>The versions, oldest first.</summary>
    private List<(string Folder, DateTime Stamp)> VersionFolders()
    {
    return VersionStore.Folders(VersionsRoot, ListOptions).Select(f => (f.Name, f.Stamp)).ToList();
    }

    /// <summary>What to look in; the first one holding a name wins.</summary>
    private List<(string Root, string? Name)> Layers(RestorePoint point)
    {
    var layers = new List<(string Root, string? Name)>();
    // For a dated point the layers are its version and every later one, oldest to newest, then the
    // current mirror last. An unknown version folder leaves only the current mirror.
    if (!point.IsLatest)
    {
        var all = VersionFolders();
        var at = all.FindIndex(f => f.Folder.Equals(point.VersionFolder, StringComparison.OrdinalIgnoreCase));
        if (at >= 0)
            layers.AddRange(all.Skip(at).Select(f => (Path.Combine(VersionsRoot, f.Folder), (string?)f.Folder)));
    }
    layers.Add((CurrentRoot, null));
    return layers;
    }

    /// <summary>The moment of the point, in UTC, with a minute's leeway.</summary>
    private static DateTime? MomentUtc(RestorePoint point) =>
        point.StampLocal is { } stamp
            ? DateTime.SpecifyKind(stamp, DateTimeKind.Local).ToUniversalTime().AddMinutes(1)
            : null;

    /// <summary>What one folder of the backup held at the point.</summary>
    public List<BackupEntry> List(string relativeDir, RestorePoint point) =>
        Io(() => ListCore(relativeDir, point, Layers(point)));

    private static List<BackupEntry> ListCore(string relativeDir, RestorePoint point, List<(string Root, string? Name)> layers)
    {
    // Null for Latest, so nothing is filtered by creation time.
    var moment = MomentUtc(point);
    // Names compare case-insensitively. The first layer that holds a name wins.
    var seen = new Dictionary<string, BackupEntry>(StringComparer.OrdinalIgnoreCase);

    foreach (var (root, versionName) in layers)
    {
        var folder = relativeDir.Length == 0 ? root : Path.Join(root, relativeDir);
        // A layer lacking this folder is passed over.
        if (!Directory.Exists(folder)) continue;

        foreach (var info in new DirectoryInfo(folder).EnumerateFileSystemInfos("*", ListOptions))
        {
            var isDir = info is DirectoryInfo;
            // The duplicate check comes before the time filter. An entry skipped for being too new
            // is not marked seen, so a later layer may still supply that name.
            if (seen.ContainsKey(info.Name)) continue;
            // Anything it has grown since, is not part of it.
            if (!isDir && moment is { } t && info.CreationTimeUtc > t) continue;

            // Backslash-separated, relative to the backup root.
            var rel = relativeDir.Length == 0 ? info.Name : relativeDir + "\\" + info.Name;
            seen[info.Name] = new BackupEntry(
                info.Name, rel, isDir,
                isDir ? 0 : ((FileInfo)info).Length,
                info.LastWriteTimeUtc, info.CreationTimeUtc, info.FullName, versionName);
        }
    }

    // Folders first; within each kind, by name.
    return seen.Values
        .OrderByDescending(e => e.IsDirectory)
        .ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase)
        .ToList();
    }

    /// <summary>The entries, each folder among them followed by everything under it.</summary>
    public IEnumerable<BackupEntry> Expand(IEnumerable<BackupEntry> entries, RestorePoint point, CancellationToken ct)
    {
        // Layers are worked out once, so the version list is read once for the whole expansion.
        var layers = Io(() => Layers(point));
        foreach (var entry in entries)
        {
            yield return entry;
            if (!entry.IsDirectory) continue;

            // An explicit stack, so deep trees do not recurse.
            var pending = new Stack<string>();
            pending.Push(entry.RelativePath);
            while (pending.Count > 0)
            {
                // Checked once per folder. Being an iterator, the throw reaches the caller while
                // it enumerates.
                ct.ThrowIfCancellationRequested();
                var dir = pending.Pop();
                // Each listing runs under the logon on its own, since a yield cannot sit inside
                // the Io delegate.
                foreach (var child in Io(() => ListCore(dir, point, layers)))
                {
                    yield return child;
                    if (child.IsDirectory) pending.Push(child.RelativePath);
                }
            }
        }
    }

    /// <summary>
    /// Everything at this relative path, current and dated -- so that one
    /// of them can be restored, not all of them.
    /// </summary>
    public List<FileVersion> VersionsOf(string relativeFile) => Io(() =>
    {
    var result = new List<FileVersion>();

        // The current copy comes first with no restore point, then the dated ones newest first.
        var current = new FileInfo(Path.Join(CurrentRoot, relativeFile));
        if (current.Exists)
            result.Add(new FileVersion(null, current.FullName,
                current.Length, current.LastWriteTimeUtc, current.CreationTimeUtc));

        foreach (var (folder, stamp) in VersionFolders().AsEnumerable().Reverse())
        {
            var file = new FileInfo(Path.Join(VersionsRoot, folder, relativeFile));
            if (file.Exists)
                result.Add(new FileVersion(new RestorePoint(folder, stamp), file.FullName,
                    file.Length, file.LastWriteTimeUtc, file.CreationTimeUtc));
        }
        return result;
    });

    /// <summary>
    /// Where an entry of a backup stood, in its source.
    /// </summary>
    public static string? OriginalPath(BackupTask task, string relative)
    {
        var folders = SourceFolders(task);
        var folder = MirrorFolders.Owner(relative, folders.Select(f => f.Folder));
        // A path under no mirror folder has no source.
        if (folder is null) return null;

        var source = folders.First(f => f.Folder.Equals(folder, StringComparison.OrdinalIgnoreCase)).Source;
        // The rest keeps its leading separator. With folder "Docs", source "D:\Docs\" and relative
        // "Docs\x.txt", the rest is "\x.txt", giving "D:\Docs\x.txt".
        var rest = relative[folder.Length..];
        return rest.Length == 0
            ? source
            : source.TrimEnd('\\', '/') + rest;
    }

    /// <summary>Whether this entry is where some selected source lives.</summary>
    public static bool HoldsSources(BackupTask task, string relative) =>
        relative.Length > 0 && SourceFolders(task).Any(f => f.Folder.StartsWith(relative + "\\", StringComparison.OrdinalIgnoreCase));

    /// <summary>Each mirror folder, with the source it mirrors.</summary>
    private static List<(string Folder, string Source)> SourceFolders(BackupTask task) =>
        task.SourceFolders.Select(f => (f.Folder, f.Source))
            .Concat(MirrorFolders.NamesFor(task).Zip(task.Sources, (folder, source) => (folder, source)))
            .ToList();

    public void Dispose() => _logon?.Dispose();

    /// <summary>
    /// One level only. Unreadable entries are skipped rather than thrown. With no attributes
    /// skipped, hidden and system files are listed too.
    /// </summary>
    private static readonly EnumerationOptions ListOptions = new()
    {
        RecurseSubdirectories = false,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.None,
        ReturnSpecialDirectories = false,
    };
}
