/*
 * Each test builds its own BackupSetup, which is a temporary folder holding a task that backs up
 * Docs, and disposes it at the end. It writes source files with set write times, runs the task
 * through BackupRunner and then checks three things: the run record read back by HistoryReader,
 * the copies under SelvaFen-Current, and the events by their code. Runs within one test share that
 * setup, so each later run sees the copies, catalog and task store left by the earlier ones.
 */
using SelvaFen.Core.Engine;
using SelvaFen.Core.Model;
using SelvaFen.Core.Restore;
using SelvaFen.Core.Running;
using SelvaFen.Core.Storage;

namespace SelvaFen.Tests;

/// <summary>Backups as the program runs them, and restores from what they leave.</summary>
public class BackupTests
{
    [Fact]
    public async Task BackingUpCopiesTheSourcesThenOnlyWhatChanged()
    {
        using var s = new BackupSetup();
        s.Write("a.txt", "one");
        s.Write(Path.Combine("sub", "b.txt"), "two");

        var first = await s.RunAsync();
        // The first run copies both files, and their bytes add up as "one" (3) plus "two" (3),
        // giving 6.
        Assert.Equal((RunStatus.Success, 2L, 2L, 6L), (first.Status, first.FilesScanned, first.FilesCopied, first.BytesCopied));
        Assert.Equal("two", File.ReadAllText(s.Copy("sub", "b.txt")));
        Assert.Equal(File.GetLastWriteTimeUtc(Path.Combine(s.Source, "a.txt")), File.GetLastWriteTimeUtc(s.Copy("a.txt")));
        // Every catalog entry of the task carries a hash of 64 characters, the length of a SHA-256
        // in hex.
        Assert.All(s.Database.GetCatalog(s.Task.Id, 0).Values, e => Assert.Equal(64, e.Hash!.Length));
        // The run leaves no SelvaFen-Temp folder behind in the destination.
        Assert.False(Directory.Exists(Path.Combine(s.Dest, "SelvaFen-Temp")));
        // The recorded paths start with the source folder's name and use backslashes.
        Assert.Equal([@"Docs\a.txt", @"Docs\sub\b.txt"], s.History.GetFiles(first.Id).Select(f => f.RelativePath).Order());

        // One minute ago is newer than the default of sixty, so the incremental run counts a.txt
        // as changed and leaves b.txt unchanged.
        s.Write("a.txt", "one, changed", minutesAgo: 1);
        var second = await s.RunAsync();
        Assert.Equal((RunStatus.Success, 1L, 1L), (second.Status, second.FilesCopied, second.FilesUnchanged));
        Assert.Equal("one, changed", File.ReadAllText(s.Copy("a.txt")));
        Assert.Equal(FileAction.Updated, Assert.Single(s.History.GetFiles(second.Id)).Action);

        // A full run looks at the copies themselves: one gone from the backup is copied again.
        File.Delete(s.Copy("sub", "b.txt"));
        // An incremental run would see nothing new in the source. The full run notices the missing
        // copy of b.txt, so it copies 1 file and leaves a.txt unchanged.
        s.Task.Type = BackupType.Full;
        var full = await s.RunAsync();
        Assert.Equal((1L, 1L), (full.FilesCopied, full.FilesUnchanged));
        Assert.True(File.Exists(s.Copy("sub", "b.txt")));
    }

    [Fact]
    public async Task KeptVersionsBecomeRestorePointsThatBringTheOldContentBack()
    {
        using var s = new BackupSetup();
        s.Task.KeepVersions = true;
        // With the guard off, deleting c.txt (one of two files) does not depend on the
        // mass-deletion check.
        s.Task.MassDeletionGuard = false;
        s.Write("a.txt", "old a");
        s.Write("c.txt", "old c");
        await s.RunAsync();

        s.Write("a.txt", "new a", minutesAgo: 1);
        File.Delete(Path.Combine(s.Source, "c.txt"));
        var run = await s.RunAsync();
        // The second run copies a.txt, deletes c.txt from the current copy and files the old
        // content under a version folder.
        Assert.Equal((1L, 1L), (run.FilesCopied, run.FilesDeleted));
        Assert.NotNull(run.VersionFolder);
        Assert.False(File.Exists(s.Copy("c.txt")));

        using var browser = BackupBrowser.For(s.Task, s.Dest);
        var points = browser.Points();
        Assert.Equal(2, points.Count);
        // The second point is the state before that run. It carries the run's version folder and
        // still lists both files.
        var before = points[1];
        Assert.Equal(run.VersionFolder, before.VersionFolder);
        var listed = browser.List("Docs", before);
        Assert.Equal(["a.txt", "c.txt"], listed.Select(e => e.Name));
        Assert.Equal(["a.txt"], browser.List("Docs", RestorePoint.Latest).Select(e => e.Name));
        // The current a.txt has no replacing run, while the old one was replaced by the run that
        // made the version folder.
        Assert.Equal([null, run.VersionFolder], browser.VersionsOf(Path.Combine("Docs", "a.txt")).Select(v => v.ReplacedAt?.VersionFolder));

        // To a folder: an existing file is kept, replaced, or kept beside the restored one.
        var target = s.Dir.Combine("restored");
        Directory.CreateDirectory(target);
        var oldA = listed.Where(e => e.Name == "a.txt").ToList();
        // "mine" is written again before each restore. Keep leaves it and restores nothing,
        // KeepBoth leaves it and restores beside it, and Replace writes "old a" over it.
        foreach (var policy in new[] { ExistingFilePolicy.Keep, ExistingFilePolicy.KeepBoth, ExistingFilePolicy.Replace })
        {
            File.WriteAllText(Path.Combine(target, "a.txt"), "mine");
            var result = await Restorer.RunAsync(browser, new RestoreRequest
            {
                Task = s.Task, Point = before, Items = oldA, TargetFolder = target, Existing = policy,
            });
            Assert.Equal(policy == ExistingFilePolicy.Replace ? "old a" : "mine", File.ReadAllText(Path.Combine(target, "a.txt")));
            Assert.Equal(policy == ExistingFilePolicy.Keep ? 0 : 1, result.Restored);
        }
        // Only the KeepBoth pass leaves a second file, named with the "(restored)" suffix.
        Assert.Equal("old a", File.ReadAllText(Assert.Single(Directory.GetFiles(target, "a (restored).txt"))));

        // To where it came from.
        var back = await Restorer.RunAsync(browser, new RestoreRequest
        {
            Task = s.Task, Point = before, Items = listed.Where(e => e.Name == "c.txt").ToList(),
        });
        Assert.Equal(1, back.Restored);
        Assert.Equal("old c", File.ReadAllText(BackupBrowser.OriginalPath(s.Task, @"Docs\c.txt")!));
    }

    [Fact]
    public async Task MirrorDeletionsGoThroughButAMassDeletionWaitsForPermission()
    {
        using var s = new BackupSetup();
        foreach (var name in new[] { "1", "2", "3", "4", "5" }) s.Write(name + ".txt", name);
        await s.RunAsync();

        File.Delete(Path.Combine(s.Source, "1.txt"));
        // Deleting one file of five goes through as a plain mirror deletion.
        var one = await s.RunAsync();
        Assert.Equal((RunStatus.Success, 1L), (one.Status, one.FilesDeleted));
        Assert.False(File.Exists(s.Copy("1.txt")));

        foreach (var name in new[] { "2", "3", "4" }) File.Delete(Path.Combine(s.Source, name + ".txt"));
        // Deleting three of the remaining four is held back. The run ends with a warning, deletes
        // nothing, and the copy of 2.txt remains.
        var blocked = await s.RunAsync();
        Assert.Equal((RunStatus.Warning, 0L), (blocked.Status, blocked.FilesDeleted));
        Assert.Contains("MassDeletionBlocked", s.Codes(blocked));
        Assert.True(File.Exists(s.Copy("2.txt")));

        // RunAsync saves the task, so this one-time permission reaches the runner.
        s.Task.AllowMassDeletionOnce = true;
        var allowed = await s.RunAsync();
        Assert.Equal((RunStatus.Success, 3L), (allowed.Status, allowed.FilesDeleted));
        Assert.Equal(["5.txt"], Directory.GetFiles(s.Copy()).Select(Path.GetFileName));
        // Reading the task store from disk shows that the runner cleared the permission after
        // using it.
        Assert.False(new TaskStore(s.Paths.Tasks).Load().Single().AllowMassDeletionOnce);
    }

    [Fact]
    public async Task ExclusionsAndTheSizeLimitLeaveTheirFilesOut()
    {
        using var s = new BackupSetup();
        s.Write("keep.txt", "kept");
        s.Write("scratch.tmp", "temporary");
        s.Write(Path.Combine("cache", "x.bin"), "cached");
        // One byte over 1 MiB, so it is above the MaxFileSizeMB limit of 1 set below.
        var big = s.Write("big.iso", new string('x', 1024 * 1024 + 1));
        s.Task.ExcludeMasks = ["*.tmp", ExclusionRules.ForFolder(Path.Combine(s.Source, "cache"))];
        s.Task.MaxFileSizeMB = 1;

        var run = await s.RunAsync();
        // Excluded files are neither scanned nor skipped. The oversized file counts only as
        // skipped, so keep.txt is the one file scanned and copied.
        Assert.Equal((RunStatus.Success, 1L, 1L, 1L), (run.Status, run.FilesScanned, run.FilesCopied, run.FilesSkipped));
        Assert.Equal(["keep.txt"], Directory.GetFiles(s.Copy()).Select(Path.GetFileName));
        Assert.False(Directory.Exists(s.Copy("cache")));
        var skipped = Assert.Single(s.History.GetEvents(run.Id, includeInfo: true), e => e.Code == "LargeFileSkipped");
        Assert.Equal(big, skipped.Path);
    }

    [Fact]
    public async Task ASimulationWritesNothingAndCountsWhatItWouldCopy()
    {
        using var s = new BackupSetup();
        s.Write("a.txt", "one");
        s.Write("b.txt", "four");

        // The simulation counts 2 files of 3 + 4 = 7 bytes as copied. It creates no destination
        // folder and adds nothing to the catalog.
        var run = await s.RunAsync(simulate: true);
        Assert.True(run.Simulated);
        Assert.Equal((RunStatus.Success, 2L, 7L), (run.Status, run.FilesCopied, run.BytesCopied));
        Assert.False(Directory.Exists(s.Dest));
        Assert.Empty(s.Database.GetCatalog(s.Task.Id, 0));
        Assert.Contains("SimulatedRun", s.Codes(run));
    }

    [Fact]
    public async Task ACancelledRunEndsCancelled()
    {
        using var s = new BackupSetup();
        // Three hundred files give the run work to cancel, since Cancel is called straight after
        // the start.
        for (var i = 0; i < 300; i++) s.Write(Path.Combine("many", i + ".txt"), "data " + i);
        var run = await s.RunAsync(cancel: true);
        Assert.Equal(RunStatus.Cancelled, run.Status);
        Assert.Contains("Cancelled", s.Codes(run));
        // A cancelled run still gets a finish time.
        Assert.NotNull(run.FinishedUtc);
    }

    [Fact]
    public async Task AnAbsentOptionalDestinationIsSkipped()
    {
        using var s = new BackupSetup();
        s.Write("a.txt", "one");
        // The second destination points at a folder that is never created.
        var optional = s.Task.DestinationAt(1);
        optional.Path = s.Dir.Combine("unplugged", "backup");
        optional.Optional = true;

        var run = await s.RunAsync();
        Assert.Equal(RunStatus.Success, run.Status);
        // The destinations come back in order: the present one succeeded and the absent optional
        // one was skipped, so the run as a whole stays Success.
        Assert.Equal([RunStatus.Success, RunStatus.Skipped], s.History.GetTargets(run.Id).Select(t => t.Status));
        Assert.Contains("OptionalDestinationSkipped", s.Codes(run, target: 1));
    }

    [Fact]
    public async Task ARotationDiskIsKnownByItsNoteAndAnUnregisteredOneIsReported()
    {
        using var s = new BackupSetup();
        s.Write("a.txt", "one");
        var disk = new RotationDisk { Name = "Blue", RegisteredUtc = DateTime.UtcNow };
        s.Task.Destinations[0].Rotation = true;
        s.Task.Destinations[0].Disks = [disk];
        // The disk note written in the first destination is what identifies it as the registered
        // disk Blue.
        RotationDisks.Write(s.Dest, new DiskFile(disk.Id, s.Task.Id, disk.Name, "", disk.RegisteredUtc, "PC"));
        var other = s.Task.DestinationAt(1);
        other.Path = s.Dir.Combine("stranger");
        other.Rotation = true;
        // This rotation folder exists but holds no note of this task, so the run reports it as
        // unregistered and marks that destination Failed.
        Directory.CreateDirectory(other.Path);

        var run = await s.RunAsync();
        Assert.Equal(RunStatus.Warning, run.Status);
        Assert.Contains("RotationDiskFound", s.Codes(run, target: 0));
        Assert.Contains("RotationDiskNotRegistered", s.Codes(run, target: 1));
        Assert.Equal([("Blue", RunStatus.Success), (null, RunStatus.Failed)],
            s.History.GetTargets(run.Id).Select(t => (t.DiskName, t.Status)));
        Assert.True(File.Exists(s.Copy("a.txt")));
        // A rotation disk's last success is kept under the record key made from the destination
        // and the disk id, not under the plain path.
        Assert.NotNull(s.History.GetLastDestinationSuccess(s.Task.Id, RotationDisks.RecordKey(s.Dest, disk.Id)));
    }

    [Fact]
    public async Task TheConfigurationCopyLandsBesideTheBackup()
    {
        using var s = new BackupSetup();
        s.Write("a.txt", "one");
        new SettingsStore(s.Paths.Settings).Save(new AppSettings { SaveConfigToDestinations = true });
        // The temporary exports that exist before the run are noted so that only ones the run
        // itself leaves behind would fail the last check.
        var exports = Directory.GetFiles(Path.GetTempPath(), "selvafen-config-*.selvafen").ToHashSet();

        var run = await s.RunAsync();
        Assert.True(new FileInfo(Path.Combine(s.Dest, "SelvaFen-Configuration.selvafen")).Length > 0);
        Assert.Contains("ConfigCopySaved", s.Codes(run));
        Assert.DoesNotContain(Directory.GetFiles(Path.GetTempPath(), "selvafen-config-*.selvafen"), f => !exports.Contains(f));
    }

    /// <summary>Answers the power prompt as told and remembers what it was asked to do.</summary>
    private sealed class Power(PowerDecision answer) : IPowerControl
    {
        /// <summary>
        /// The power actions Execute was asked to carry out, in order.
        /// </summary>
        public List<TaskActionKind> Done { get; } = [];

        public Task<PowerDecision> ConfirmAsync(TaskActionKind kind, string taskName, AppSettings settings, CancellationToken ct) =>
            System.Threading.Tasks.Task.FromResult(answer);

        /// <summary>
        /// Records the action and reports no problem by returning null.
        /// </summary>
        public string? Execute(TaskActionKind kind)
        {
            Done.Add(kind);
            return null;
        }
    }

    [Fact]
    public async Task APowerActionAfterTheRunIsConfirmedThenCarriedOutOrCancelled()
    {
        using var s = new BackupSetup();
        s.Write("a.txt", "one");
        s.Task.ActionsAfter = [new TaskAction { Kind = TaskActionKind.Hibernate }];

        // With Proceed, hibernation is carried out once and logged as PowerStarted.
        var yes = new Power(PowerDecision.Proceed);
        var run = await s.RunAsync(power: yes);
        Assert.Equal([TaskActionKind.Hibernate], yes.Done);
        Assert.Contains("PowerStarted", s.Codes(run));

        // With CancelledInWindow nothing is carried out, and the event says so.
        var no = new Power(PowerDecision.CancelledInWindow);
        run = await s.RunAsync(power: no);
        Assert.Empty(no.Done);
        Assert.Contains("PowerCancelledInWindow", s.Codes(run));
    }
}
