using SelvaFen.Core.Model;

namespace SelvaFen.Core.Engine;

/// <summary>
/// The folder each source is mirrored into under SelvaFen-Current: the source's own name
/// (made unique), or with full source paths its whole path, without its root when the task
/// drops it. A source keeps its folder once it has one, so later sources never move it.
/// </summary>
public static class MirrorFolders
{
    /// <summary>
    /// Saves the assignments, new ones included, so later runs find the same folders.
    /// </summary>
    public static void Assign(BackupTask task) => task.SourceFolders = Folders(task);

    /// <summary>The mirror folder of each of the task's sources, in order.</summary>
    public static IEnumerable<string> NamesFor(BackupTask task)
    {
        var folders = Folders(task);
        // Find is never null here, because Folders added an entry for every source under the
        // task's current settings.
        return task.Sources.Select(source => Find(folders, task, source)!.Folder).ToList();
    }

    /// <summary>The folder that a relative path of the backup equals or lies in, else null.</summary>
    public static string? Owner(string relative, IEnumerable<string> folders) =>
        folders.Where(f => relative.Equals(f, StringComparison.OrdinalIgnoreCase)
                           || relative.StartsWith(f + "\\", StringComparison.OrdinalIgnoreCase))
               .OrderByDescending(f => f.Length)
               .FirstOrDefault();

    private static List<SourceFolder> Folders(BackupTask task)
    {
        // Saved assignments come first, so a source keeps its folder, and new names are made
        // unique against them too.
        var folders = (task.SourceFolders ?? []).Where(f => f != null).ToList();
        foreach (var source in task.Sources)
        {
            // An entry matches only under the same full-path and omit-root settings, so changing
            // those settings gives a source a new folder.
            if (Find(folders, task, source) is not null) continue;
            var name = Name(source, task.FullSourcePaths, task.OmitPathRoot);
            var unique = name;
            // Two sources named Docs give Docs and Docs (2), and a third gives Docs (3). The check
            // ignores case.
            for (var n = 2; folders.Any(f => f.Folder.Equals(unique, StringComparison.OrdinalIgnoreCase)); n++)
                unique = $"{name} ({n})";
            folders.Add(new SourceFolder
            {
                Source = source, Folder = unique, FullPath = task.FullSourcePaths,
                OmitRoot = task.FullSourcePaths && task.OmitPathRoot,
            });
        }
        return folders;
    }

    private static SourceFolder? Find(List<SourceFolder> folders, BackupTask task, string source) =>
        folders.FirstOrDefault(f => f.FullPath == task.FullSourcePaths
                                    && f.OmitRoot == (task.FullSourcePaths && task.OmitPathRoot)
                                    && f.Source.TrimEnd('\\', '/').Equals(source.TrimEnd('\\', '/'),
                                        StringComparison.OrdinalIgnoreCase));

    /// <summary>"Docs" for C:\Users\X\Docs; with full paths "C\Users\X\Docs", or
    /// "Users\X\Docs" without the root (a share's root is its server and share).</summary>
    private static string Name(string source, bool fullPath, bool omitRoot)
    {
        var path = source.Trim();
        var parts = path.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries)
                        .Select(p => p.TrimEnd(':')).ToList();
        // A source of only separators gets the name Source.
        if (parts.Count == 0) return "Source";
        if (!fullPath) return parts[^1];
        // The root is 2 steps for a share (server and share), 1 for a drive, and 0 otherwise.
        var root = path.StartsWith(@"\\") || path.StartsWith("//") ? 2 : path.Length > 1 && path[1] == ':' ? 1 : 0;
        // The root is dropped only when something is left, so C:\ stays C.
        return string.Join('\\', omitRoot && parts.Count > root ? parts.Skip(root) : parts);
    }
}
