/*
 * Calls the Core helpers the settings window relies on: explaining an exclusion rule, picking what
 * a log entry could be excluded by, checking a destination folder, measuring what a backup would
 * take and previewing what each rule leaves out. The last two share one task built by
 * TaskWithSources over a temporary folder. Each of its files falls into exactly one group, so the
 * expected counts are sums of known sizes. The measurement is also compared with a real backup run
 * of the same task.
 */
using SelvaFen.Core.Engine;
using SelvaFen.Core.Model;
using SelvaFen.Core.Running;
using SelvaFen.Core.Storage;
using static SelvaFen.Core.Engine.RuleMeaning;

namespace SelvaFen.Tests;

/// <summary>The checks and previews the window asks of Core.</summary>
public class WindowCheckTests
{
    [Fact]
    public void ExplainingARuleSaysWhatItsKindLeavesOut()
    {
        // A blank rule has no meaning, so Explain returns null.
        Assert.Null(ExclusionMeaning.Explain("  ", false));
        // Each case gives a rule, the Exists flag passed to Explain, the expected kind, the part
        // matched on and the folder it is tied to, with an empty Parent meaning none.
        // C:\Data\Cache reads as one folder when Exists is true.
        var cases = new (string Rule, bool Exists, RuleMeaning Meaning, string Part, string Parent)[]
        {
            ("Thumbs.db", false, Name, "Thumbs.db", ""),
            ("~$*", false, NamePrefix, "~$", ""),
            ("*.tmp", false, Extension, ".tmp", ""),
            (".~lock.*#", false, NameMatching, ".~lock.*#", ""),
            (@"obj\", false, FoldersMatching, "obj", ""),
            (@"Build\Out", false, PathInSources, "Out", ""),
            (@"C:\Data\Cache\", false, OneFolder, "", ""),
            (@"C:\Data\Cache", true, OneFolder, "", ""),
            (@"C:\Data\secret.txt", false, OneFile, "", ""),
            (@"C:\Data\tmp*\", false, FoldersPrefix, "tmp", @"C:\Data"),
            (@"C:\Data\*\", false, FoldersAll, "*", @"C:\Data"),
            (@"C:\Data\b?n\", false, FoldersNameIn, "b?n", @"C:\Data"),
            (@"C:\Data\**\bin\", false, FoldersNameDeep, "bin", @"C:\Data"),
            (@"C:\Users\*\AppData\Temp\", false, FoldersMatching, "Temp", ""),
            (@"C:\Logs\old*", false, FilesPrefix, "old", @"C:\Logs"),
            (@"C:\*.bak", false, FilesExtension, ".bak", @"C:\"),
            (@"C:\Data\**\*.log", false, FilesExtensionDeep, ".log", @"C:\Data"),
            (@"C:\Data\v?.txt", false, FilesNameIn, "v?.txt", @"C:\Data"),
            (@"C:\Data\**\~*.docx", false, FilesNameDeep, "~*.docx", @"C:\Data"),
            (@"C:\Data\**\Logs\*.log", false, FilesMatching, "*.log", @"C:\Data"),
        };
        foreach (var (rule, exists, meaning, part, parent) in cases)
        {
            var e = ExclusionMeaning.Explain(rule, exists)!;
            // The rule sits in both tuples so a failing comparison shows which case broke.
            Assert.Equal((rule, meaning, part, parent), (rule, e.Meaning, e.Part, e.Parent));
        }

        // Names apply anywhere; a pattern taking every file leaves its folders behind, empty.
        Assert.True(ExclusionMeaning.Explain("*.tmp", false)!.AnyDepth);
        // A relative path with a folder part matches only under the sources, while a leading **
        // lets it match at any depth.
        Assert.False(ExclusionMeaning.Explain(@"Build\Out", false)!.AnyDepth);
        Assert.True(ExclusionMeaning.Explain(@"**\bin\", false)!.AnyDepth);
        // Only patterns that take every file in a folder leave that folder behind, empty; an
        // extension pattern does not.
        Assert.Equal((FilesAll, true), Explained(@"C:\Cache\*"));
        Assert.Equal((FilesAllDeep, true), Explained(@"C:\Cache\**\*"));
        Assert.Equal((FilesExtension, false), Explained(@"C:\Cache\*.log"));
        // Deeper holds what follows the ** when a folder name comes before the file pattern, and
        // is null when the file pattern follows ** directly.
        Assert.Equal(@"Logs\*.log", ExclusionMeaning.Explain(@"C:\Data\**\Logs\*.log", false)!.Deeper);
        Assert.Null(ExclusionMeaning.Explain(@"C:\Data\**\*.log", false)!.Deeper);

        // Gives the default pair when Explain returns null, so such a case fails on the comparison
        // rather than on a null reference.
        static (RuleMeaning, bool) Explained(string rule) =>
            ExclusionMeaning.Explain(rule, false) is { } e ? (e.Meaning, e.FoldersStayEmpty) : default;
    }

    [Fact]
    public void ExcludingFromTheLogOffersOnlyWhatLiesInsideASource()
    {
        var data = Path.Combine(Path.GetTempPath(), "sf-data");
        var sub = Path.Combine(data, "Sub");
        List<string> sources = [data + Path.DirectorySeparatorChar, sub];

        // With nested sources the deepest one holding the path is chosen.
        Assert.Equal(sub, ExclusionPick.SourceOf(sources, Path.Combine(sub, "a.txt")));
        // Matching ignores letter case and returns the source as stored, trailing separator
        // included.
        Assert.Equal(sources[0], ExclusionPick.SourceOf(sources, Path.Combine(data.ToUpperInvariant(), "a.txt")));
        // A source is not inside itself, and "sf-data2" is not inside "sf-data" despite sharing
        // its start.
        Assert.Null(ExclusionPick.SourceOf(sources, data));
        Assert.Null(ExclusionPick.SourceOf(sources, data + "2" + Path.DirectorySeparatorChar + "a.txt"));

        // Parent gives the folder holding the file, but for a file lying directly in the first
        // source the expected answer is null.
        Assert.Equal(Path.Combine(sub, "x"), ExclusionPick.Parent(sources, Path.Combine(sub, "x", "a.txt")));
        Assert.Equal(sub, ExclusionPick.Parent(sources, Path.Combine(sub, "a.txt")));
        Assert.Null(ExclusionPick.Parent(sources, Path.Combine(data, "a.txt")));
    }

    [Fact]
    public async Task CheckingADestinationWritesThereOrSaysWhyNot()
    {
        using var dir = new TempFolder();
        // A working destination gives success with no code or detail and leaves nothing of the
        // check behind.
        Assert.Equal(new DestinationCheckResult(true, null, null), await DestinationCheck.RunAsync(dir.Path, null, null));
        Assert.Empty(Directory.EnumerateFileSystemEntries(dir.Path));

        var missing = await DestinationCheck.RunAsync(dir.Combine("gone"), null, null);
        Assert.Equal((false, "NotFound"), (missing.Ok, missing.Code));
        // A missing destination is reported as NotFound with a non-empty explanation.
        Assert.False(string.IsNullOrEmpty(missing.Detail));

        Assert.True(DestinationCheck.IsValidPath(dir.Path));
        Assert.False(DestinationCheck.IsValidPath(" "));
        // Whitespace and relative paths are not valid destinations; only the UNC path counts as a
        // network path, and null gives false.
        Assert.False(DestinationCheck.IsValidPath(@"Backups\Daily"));
        Assert.True(DestinationCheck.IsNetworkPath(@"\\server\share\Backups"));
        Assert.False(DestinationCheck.IsNetworkPath(null));
        Assert.False(DestinationCheck.IsNetworkPath(dir.Path));
    }

    /// <summary>Docs with two files to back up, one a mask takes, a folder excluded with two files,
    /// one over the size limit and another task's destination; and a source that is not there.</summary>
    private static BackupTask TaskWithSources(TempFolder dir)
    {
        var docs = dir.Combine("Docs");
        // Sizes make each group's total distinct: 4 + 6 = 10 bytes backed up, 9 for the mask, 5 +
        // 7 = 12 in the excluded folder, one byte over 1 MB for the size limit, and 3 in the other
        // task's destination.
        foreach (var (relative, size) in new[] { ("keep.txt", 4), ("sub/b.txt", 6), ("scratch.tmp", 9), ("cache/x.bin", 5),
                     ("cache/deep/y.bin", 7), ("big.iso", 1024 * 1024 + 1), ("other/SelvaFen-Current/z.txt", 3) })
        {
            var path = Path.Combine(docs, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, new byte[size]);
        }
        var task = new BackupTask
        {
            Name = "Docs", Sources = [docs, dir.Combine("Gone")], MaxFileSizeMB = 1,
            ExcludeMasks = ["*.tmp", "", ExclusionRules.ForFolder(Path.Combine(docs, "cache"))],
        };
        task.Destination = dir.Combine("backup");
        return task;
    }

    [Fact]
    public async Task MeasuringTheSourcesCountsWhatTheirBackupCopies()
    {
        using var dir = new TempFolder();
        var task = TaskWithSources(dir);
        List<string> others = [Path.Combine(task.Sources[0], "other")];
        // The other task's destination is passed in here, while the runner below learns it from
        // the saved task list.
        var measured = await SourceMeasurer.MeasureAsync(task, CancellationToken.None, others, null);
        // Only keep.txt and b.txt count, 4 + 6 = 10 bytes; the missing source is listed and does
        // not fail the measurement.
        Assert.Equal((true, 2L, 10L, (string?)null), (measured.Succeeded, measured.Files, measured.Bytes, measured.ErrorCode));
        Assert.Equal([task.Sources[1]], measured.MissingSources);
        // An already cancelled token makes measuring throw.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            SourceMeasurer.MeasureAsync(task, new CancellationToken(true), others, null));

        // The backup, with the other task's destination where it is, takes the same.
        var paths = new SelvaFenPaths(dir.Combine("data"));
        Directory.CreateDirectory(paths.Folder);
        var other = new BackupTask { Name = "Other", Sources = [dir.Combine("elsewhere")] };
        other.Destination = others[0];
        var runner = new BackupRunner(paths);
        runner.TaskStore.Save([task, other]);
        Assert.Equal(StartResult.Started, runner.Start(task.Id, forceFull: false));
        await runner.WhenIdle;
        var run = new HistoryReader(new SelvaFenDatabase(paths.Database)).GetRuns(task.Id, false, null, 1).Single();
        // The real run scanned and copied as many files as were measured and recorded the same
        // source bytes.
        Assert.Equal((measured.Files, measured.Files, measured.Bytes), (run.FilesScanned, run.FilesCopied, run.SourceBytes));
    }

    [Fact]
    public async Task PreviewingCountsWhatEachRuleAndTheSizeLimitLeaveOut()
    {
        using var dir = new TempFolder();
        var task = TaskWithSources(dir);
        var result = await ExclusionPreview.RunAsync(task, [Path.Combine(task.Sources[0], "other")], CancellationToken.None, null);

        Assert.True(result.Succeeded);
        // The folder rule counts the folder and all it holds; the blank rule keeps its place.
        Assert.Equal([new PreviewCount(0, 1, 9), default, new PreviewCount(2, 2, 12)], result.PerRule);
        // big.iso is left out by the 1 MB limit, not by any rule.
        Assert.Equal(new PreviewCount(0, 1, 1024 * 1024 + 1), result.LargeFiles);
        // Docs loses 2 folders and 4 files, the sum of the three counts above; the missing source
        // gets the default.
        Assert.Equal([new PreviewCount(2, 4, 9 + 12 + 1024 * 1024 + 1), default], result.PerSource);
        // Docs and sub, keep.txt and b.txt; the other task's backup is neither taken nor excluded.
        Assert.Equal(new PreviewCount(2, 2, 10), result.Included);
        Assert.Equal([task.Sources[1]], result.MissingSources);
        Assert.Equal(0, result.UnreadableFolders);
    }
}
