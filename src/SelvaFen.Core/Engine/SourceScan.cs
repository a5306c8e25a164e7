using SelvaFen.Core.Model;
using SelvaFen.Core.Storage;

namespace SelvaFen.Core.Engine;

/// <summary>What the scan makes of one entry of a source.</summary>
internal enum ScanVerdict { Missing, Unreadable, Included, Excluded, OtherBackup, Link, CloudOnly, TooLarge }

/// <summary>
/// One entry the scan met: <paramref name="Original"/> is its path in the source,
/// <paramref name="Relative"/> its path in the backup (steps separated by \). <paramref name="Rule"/>
/// is the exclusion rule that left it or a folder around it out, else -1.
/// </summary>
internal readonly record struct ScanEntry(ScanVerdict Verdict, FileSystemInfo Info, string Original, string Relative,
    int Rule = -1, Exception? Error = null);

/// <summary>
/// The walk through a task's sources that decides what a backup takes: the backup itself, the
/// measuring of the sources and the preview of the exclusions all read the sources through it,
/// so they agree. Other backups (the other tasks' destinations and the task's own) and links are
/// not entered; exclusion rules, online-only cloud files under the Skip policy and the size
/// limit leave files out.
/// </summary>
internal sealed class SourceScan
{
    /// <summary>A cloud file whose bytes are fetched on first read (FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS,
    /// RECALL_ON_OPEN), or one marked offline.</summary>
    private const FileAttributes OnlineOnly = (FileAttributes)0x400000 | (FileAttributes)0x40000 | FileAttributes.Offline;

    /// <summary>
    /// AttributesToSkip None keeps hidden and system files, which the default options skip.
    /// IgnoreInaccessible false makes a folder that cannot be listed throw, so it becomes an
    /// Unreadable entry.
    /// </summary>
    private static readonly EnumerationOptions ListOptions = new()
    {
        RecurseSubdirectories = false,
        IgnoreInaccessible = false,
        AttributesToSkip = FileAttributes.None,
        ReturnSpecialDirectories = false,
    };

    private readonly BackupTask _task;
    private readonly ExclusionRules _rules;
    private readonly long _maxBytes;
    private readonly bool _skipCloud;
    private readonly HashSet<string> _backups;

    /// <param name="otherBackups">The other tasks' destinations.</param>
    public SourceScan(BackupTask task, IEnumerable<string> otherBackups)
    {
        _task = task;
        _rules = new ExclusionRules(task.ExcludeMasks);
        _maxBytes = task.MaxFileBytes();
        _skipCloud = task.CloudFiles == CloudFilePolicy.Skip;
        // The task's own active destinations join the others, so the scan never enters them. All
        // are compared as FolderKey values, without case.
        _backups = otherBackups.Concat(task.ActiveDestinations().Select(d => d.Path))
            .Where(p => !string.IsNullOrWhiteSpace(p)).Select(SelvaFenDatabase.FolderKey)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Every entry of all the task's sources, in order, each source walked (<see cref="Walk"/>)
    /// from its full path into its mirror folder, with its index and its path as the task lists
    /// it. <paramref name="starting"/> hears of each source before its path is read;
    /// <paramref name="readRootOf"/> says where a source's full path is read from (a shadow
    /// copy), by default the path itself.
    /// </summary>
    public IEnumerable<(int Index, string Source, ScanEntry Entry)> WalkSources(CancellationToken ct,
        bool intoExcluded = false, Action<int, string>? starting = null, Func<string, string>? readRootOf = null)
    {
        var index = 0;
        // Zip pairs each source with its mirror folder name by position and stops at the shorter
        // list.
        foreach (var (source, folder) in _task.Sources.Zip(MirrorFolders.NamesFor(_task)))
        {
            starting?.Invoke(index, source);
            var root = Path.GetFullPath(source.Trim());
            // Only reading goes through readRoot. The original path is what the rules and the
            // entries use.
            var readRoot = readRootOf is null ? root : readRootOf(root);
            foreach (var entry in Walk(root, readRoot, folder, ct, intoExcluded))
                yield return (index, source, entry);
            index++;
        }
    }

    /// <summary>
    /// Every entry of one source: first the source folder itself (Included, or Missing and
    /// nothing more), then each folder before what it holds. <paramref name="readRoot"/> is where
    /// the source is read (a shadow copy of <paramref name="root"/>, or the root itself).
    /// With <paramref name="intoExcluded"/> the walk also goes through excluded folders, and
    /// all they hold comes out Excluded with the folder's rule.
    /// </summary>
    private IEnumerable<ScanEntry> Walk(string root, string readRoot, string relativeRoot, CancellationToken ct,
        bool intoExcluded = false)
    {
        var top = new DirectoryInfo(readRoot);
        if (!top.Exists)
        {
            yield return new(ScanVerdict.Missing, top, root, relativeRoot);
            yield break;
        }
        yield return new(ScanVerdict.Included, top, root, relativeRoot);

        // A stack, so the walk is depth first: all of a folder's entries are given before any of
        // its subfolders is entered.
        var pending = new Stack<(string Read, string Original, string Relative, int ExcludedBy)>();
        pending.Push((readRoot, root, relativeRoot, -1));
        while (pending.Count > 0)
        {
            // Cancellation is checked once per folder listed.
            ct.ThrowIfCancellationRequested();
            var (readDir, originalDir, relativeDir, excludedBy) = pending.Pop();
            List<FileSystemInfo> entries;
            // C# allows no yield inside a try that has a catch, so the failure is kept and
            // reported after the try.
            Exception? failure = null;
            try
            {
                entries = new DirectoryInfo(readDir).EnumerateFileSystemInfos("*", ListOptions).ToList();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                (entries, failure) = ([], e);
            }
            if (failure is not null)
            {
                // An unreadable folder keeps the rule of an excluded folder around it.
                yield return new(ScanVerdict.Unreadable, new DirectoryInfo(readDir), originalDir, relativeDir, excludedBy, failure);
                continue;
            }

            foreach (var entry in entries)
            {
                var original = Path.Join(originalDir, entry.Name);
                var relative = relativeDir + "\\" + entry.Name;
                var onlineOnly = (entry.Attributes & OnlineOnly) != 0;
                // An online-only file never counts as a link, even when it has the reparse
                // attribute.
                var link = !onlineOnly && (entry.Attributes & FileAttributes.ReparsePoint) != 0 && entry.LinkTarget is not null;
                var rule = excludedBy;
                // For folders, another backup wins over a link, and a link wins over exclusion.
                // For files, exclusion comes first, then link, cloud policy and size. A rule
                // inherited from an excluded folder stands without asking the rules again.
                var verdict = entry is DirectoryInfo
                    ? _backups.Contains(SelvaFenDatabase.FolderKey(original)) ? ScanVerdict.OtherBackup
                    : link ? ScanVerdict.Link
                    : rule >= 0 || (rule = _rules.FolderRule(root, original)) >= 0 ? ScanVerdict.Excluded
                    : ScanVerdict.Included
                    : rule >= 0 || (rule = _rules.FileRule(root, original)) >= 0 ? ScanVerdict.Excluded
                    : link ? ScanVerdict.Link
                    : onlineOnly && _skipCloud ? ScanVerdict.CloudOnly
                    : ((FileInfo)entry).Length > _maxBytes ? ScanVerdict.TooLarge
                    : ScanVerdict.Included;
                yield return new(verdict, entry, original, relative, rule);

                // Links and other backups are never entered. The pushed rule makes everything
                // below an excluded folder Excluded by that rule.
                if (entry is DirectoryInfo && (verdict == ScanVerdict.Included || (verdict == ScanVerdict.Excluded && intoExcluded)))
                    pending.Push((entry.FullName, original, relative, rule));
            }
        }
    }
}
