/*
 * Runs real backups through a BackupSetup fixture and checks how copies are verified: right after
 * copying, in a separate verification run, or by a rolling check spread over ordinary runs. It
 * also checks what actions set before and after a backup do to it, and how many version folders
 * survive pruning. Each test changes the fixture's task settings and source files between runs. It
 * then reads the outcome back from the run record, its message codes, the history, the
 * verification queue and the destination folders.
 */
using System.Diagnostics;
using SelvaFen.Core.Engine;
using SelvaFen.Core.Model;
using SelvaFen.Core.Running;
using SelvaFen.Core.Storage;

namespace SelvaFen.Tests;

/// <summary>Checks of the copies, actions around a backup, and the versions a backup keeps.</summary>
public class VerificationTests
{
    [Fact]
    public async Task CheckingAfterTheCopyRecordsTheCopiesAsVerified()
    {
        using var s = new BackupSetup();
        s.Task.Verify = VerifyMode.Full;
        s.Write("a.txt", "one");
        s.Write("b.txt", "two");
        // With full checking both copies are read back, and every entry in the queue of copies to
        // check then carries a verification time.
        var full = await s.RunAsync();
        Assert.Equal((RunStatus.Success, 2L, 2L), (full.Status, full.FilesCopied, full.FilesVerified));
        Assert.All(s.History.GetFiles(full.Id), f => Assert.True(f.Verified));
        Assert.Contains("VerifyBuffered", s.Codes(full));
        Assert.All(s.Database.GetVerificationQueue(s.Task.Id, 0, 10), q => Assert.NotNull(q.Verified));

        // Quick mode counts only the changed a.txt as copied and verified; the unchanged b.txt is
        // neither copied nor counted again.
        s.Task.Verify = VerifyMode.Quick;
        s.Write("a.txt", "one, changed", minutesAgo: 1);
        var quick = await s.RunAsync();
        Assert.Equal((1L, 1L), (quick.FilesCopied, quick.FilesVerified));
        Assert.True(Assert.Single(s.History.GetFiles(quick.Id)).Verified);

        // A copy that fails the check is copied again over itself: the version it replaced stays in the version folder.
        s.Task.Verify = VerifyMode.Full;
        s.Task.KeepVersions = true;
        // With two files at a time, a.txt can be copied while the other worker sits blocked on the
        // named pipe, so the run stays open until the pipe is released.
        s.Task.ParallelFiles = 2;
        s.Write("a.txt", "one, changed again", minutesAgo: 1);
        // mkfifo makes a named pipe among the sources; reading it blocks until some writer opens
        // it, which holds the run.
        var held = Path.Combine(s.Source, "held");
        Process.Start("mkfifo", held).WaitForExit();
        var running = s.RunAsync();
        var clock = Stopwatch.StartNew();
        // Waits for the new a.txt copy to land, giving up after 15 seconds rather than hanging the
        // test.
        while (!(File.Exists(s.Copy("a.txt")) && File.ReadAllText(s.Copy("a.txt")) == "one, changed again")
               && clock.Elapsed < TimeSpan.FromSeconds(15))
            await Task.Delay(20);
        // The copy is damaged after it was written while the run is still held, and the test
        // expects the check of a.txt to see that damage.
        s.Damage("a.txt");
        // An empty write end lets the held copy finish.
        _ = Task.Run(() => new FileStream(held, FileMode.Open, FileAccess.Write).Dispose());
        var recopied = await running;
        // One mismatch is counted, yet the copy ends with the source's text.
        Assert.Equal((1L, "one, changed again"), (recopied.FilesMismatch, File.ReadAllText(s.Copy("a.txt"))));
        Assert.Equal("one, changed",
            File.ReadAllText(Path.Combine(s.Dest, "SelvaFen-Versions", recopied.VersionFolder!, "Docs", "a.txt")));
    }

    [Fact]
    public async Task AVerificationRunRepairsDamagedAndMissingCopiesThenFindsThemIntact()
    {
        using var s = new BackupSetup();
        foreach (var name in new[] { "a", "b", "c", "d" }) s.Write(name + ".txt", "content of " + name);
        Assert.Equal(0L, (await s.RunAsync(verify: true)).FilesScanned); // no backup yet: nothing checked
        await s.RunAsync();

        // Sets up one case per outcome: a damaged copy, a missing copy, a source changed after its
        // backup, a file gone from both sides, and an untracked file in the destination.
        s.Damage("a.txt");
        File.Delete(s.Copy("b.txt"));
        s.Write("c.txt", "changed since", minutesAgo: 1);
        File.Delete(s.Copy("d.txt"));
        File.Delete(Path.Combine(s.Source, "d.txt"));
        File.WriteAllText(s.Copy("stray.txt"), "put here by hand");

        var run = await s.RunAsync(verify: true);
        Assert.True(run.Verification);
        // Four tracked copies are scanned and none passes. a.txt is the mismatch, a.txt and b.txt
        // are copied back, d.txt has no source to rebuild from and fails, and the out-of-date
        // c.txt is skipped.
        Assert.Equal((RunStatus.Warning, 4L, 0L, 1L, 2L, 2L, 1L, 1L),
            (run.Status, run.FilesScanned, run.FilesVerified, run.FilesMismatch, run.FilesDeleted, run.FilesCopied,
                run.FilesFailed, run.FilesSkipped));
        var codes = s.Codes(run);
        foreach (var code in new[] { "VerificationRun", "VerifyDamaged", "VerifyMissing", "VerifyRepaired", "VerifyNotRepairable",
                     "VerifyOutOfDate", "VerifyUntracked" })
            Assert.Contains(code, codes);
        Assert.Equal(("content of a", "content of b"), (File.ReadAllText(s.Copy("a.txt")), File.ReadAllText(s.Copy("b.txt"))));
        // The damaged copy, read back here upper-cased, is kept in the run's version folder.
        Assert.Equal("CONTENT OF A",
            File.ReadAllText(Path.Combine(s.Dest, "SelvaFen-Versions", run.VersionFolder!, "Docs", "a.txt")));
        // Verification does not bring an out-of-date copy up to date: c.txt keeps its old
        // backed-up text.
        Assert.Equal("content of c", File.ReadAllText(s.Copy("c.txt")));

        // The second pass finds a and b intact and skips c again; d.txt is no longer among the
        // scanned copies.
        var again = await s.RunAsync(verify: true);
        Assert.Equal((RunStatus.Success, 3L, 2L, 1L, 0L), (again.Status, again.FilesScanned, again.FilesVerified,
            again.FilesSkipped, again.FilesMismatch + again.FilesDeleted));
    }

    [Fact]
    public async Task RollingVerificationChecksTheNeverCheckedCopiesFirst()
    {
        using var s = new BackupSetup();
        s.Write("a.txt", "one");
        s.Write("b.txt", "two");
        var first = await s.RunAsync();
        // The first run has only just made the copies, so the rotation has nothing to check yet.
        Assert.Equal(0L, first.RotationChecked);

        var second = await s.RunAsync();
        // Both copies fit into the next run's rotation, which then logs that all have been
        // checked.
        Assert.Equal(2L, second.RotationChecked);
        Assert.Contains("RotatingVerifyAllChecked", s.Codes(second));

        s.Write("c.txt", "three");
        await s.RunAsync();
        var fourth = await s.RunAsync();
        Assert.Equal(3L, fourth.RotationChecked);
        // The queue stores relative paths with a backslash; c.txt, the copy never checked before
        // the fourth run, is expected at its head.
        Assert.Equal(@"Docs\c.txt", s.Database.GetVerificationQueue(s.Task.Id, 0, 10)[0].RelativePath);

        s.Damage("a.txt");
        var fifth = await s.RunAsync();
        // An ordinary run's rolling check catches the damage, checks two of the three copies this
        // time, and restores the copy.
        Assert.Equal((RunStatus.Warning, 1L, 2L), (fifth.Status, fifth.FilesMismatch, fifth.RotationChecked));
        Assert.Contains("VerifyDamaged", s.Codes(fifth));
        Assert.Equal("one", File.ReadAllText(s.Copy("a.txt")));
    }

    /// <summary>
    /// Wraps the script in double quotes for /bin/sh -c, so scripts given here must not contain
    /// double quotes themselves.
    /// </summary>
    private static TaskAction Shell(string script, bool stopOnFailure = false, bool onlyIfSucceeded = false) => new()
    {
        Kind = TaskActionKind.RunProgram, Target = "/bin/sh", Arguments = $"-c \"{script}\"",
        StopOnFailure = stopOnFailure, OnlyIfSucceeded = onlyIfSucceeded,
    };

    [Fact]
    public async Task ActionsRunAroundTheBackupAndAFailingOneStopsIt()
    {
        using var s = new BackupSetup();
        s.Write("a.txt", "one");
        var before = s.Dir.Combine("before.txt");
        var after = s.Dir.Combine("after.txt");
        s.Task.ActionsBefore = [Shell($"echo ran > {before}")];
        // This action is limited to successful backups and runs because the backup succeeds.
        s.Task.ActionsAfter = [Shell($"echo ran > {after}", onlyIfSucceeded: true)];
        var run = await s.RunAsync();
        Assert.Equal((RunStatus.Success, 1L), (run.Status, run.FilesCopied));
        Assert.True(File.Exists(before) && File.Exists(after));
        Assert.Equal(["ActionBeforeDone", "ActionAfterDone"], s.Codes(run).Where(c => c.StartsWith("Action")));

        File.Delete(after);
        s.Write("a.txt", "one, changed", minutesAgo: 1);
        // A before action exiting with 3 that is set to stop the backup fails the run before
        // anything is copied, so the copy keeps its old text.
        s.Task.ActionsBefore = [Shell("exit 3", stopOnFailure: true)];
        // On a failed backup the plain after action still runs, while the one limited to
        // successful backups is skipped.
        s.Task.ActionsAfter = [Shell($"echo ran > {after}"), Shell("echo never", onlyIfSucceeded: true)];
        var stopped = await s.RunAsync();
        Assert.Equal((RunStatus.Failed, 0L), (stopped.Status, stopped.FilesCopied));
        Assert.Equal("one", File.ReadAllText(s.Copy("a.txt")));
        Assert.True(File.Exists(after));
        // Codes come in order: the before failure, the stop, then each after action in its listed
        // order.
        Assert.Equal(["ActionBeforeFailed", "BackupStoppedByAction", "ActionAfterDone", "ActionSkipped"],
            s.Codes(stopped).Where(c => c.StartsWith("Action") || c == "BackupStoppedByAction"));
    }

    [Fact]
    public async Task RetentionKeepsOnlyTheNewestVersionFolders()
    {
        using var s = new BackupSetup();
        s.Task.KeepVersions = true;
        s.Task.KeepVersionsCount = 3;
        var versions = Path.Combine(s.Dest, "SelvaFen-Versions");
        // Four folders named as version folders 1, 2, 3 and 40 days old, plus "notes", which does
        // not follow that naming.
        var old = new[] { 1, 2, 3, 40 }.Select(days => VersionStore.FolderName(DateTime.Now.AddDays(-days))).ToList();
        foreach (var name in old.Append("notes")) Directory.CreateDirectory(Path.Combine(versions, name, "Docs"));
        var temp = Path.Combine(s.Dest, "SelvaFen-Temp", "left.tmp");
        Directory.CreateDirectory(Path.GetDirectoryName(temp)!);
        File.WriteAllText(temp, "half a copy");
        s.Write("a.txt", "one");

        var first = await s.RunAsync();
        // The first run replaces nothing, so it makes no version folder and pruning to three drops
        // only the 40-day-old one; "notes" is not counted and stays.
        Assert.Equal(old.Take(3).Append("notes").Order(), Directory.GetDirectories(versions).Select(Path.GetFileName).Order());
        Assert.Contains("VersionsPruned", s.Codes(first));
        Assert.Contains("StaleTempRemoved", s.Codes(first));
        // The whole temporary folder goes, not just the stale file in it.
        Assert.False(Directory.Exists(Path.GetDirectoryName(temp)));

        s.Task.KeepVersionsCount = 2;
        s.Write("a.txt", "one, changed", minutesAgo: 1);
        var second = await s.RunAsync();
        // The new run's version folder counts toward the limit of two, leaving it and the
        // one-day-old folder.
        Assert.Equal(new[] { second.VersionFolder!, old[0], "notes" }.Order(),
            Directory.GetDirectories(versions).Select(Path.GetFileName).Order());
    }
}
