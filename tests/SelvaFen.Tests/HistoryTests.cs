/*
 * Checks the run history store. RunRecorder writes a run with its events, file entries and
 * per-destination results, HistoryReader reads them back with filters, and the database's
 * DeleteRuns removes runs. The Record helper is also used by the other test classes to put a
 * finished run in the log. The main test records four runs of two tasks, one left unfinished, then
 * checks counts, sums, filters and last-success lookups before deleting.
 */
using SelvaFen.Core.Engine;
using SelvaFen.Core.Model;
using SelvaFen.Core.Storage;

namespace SelvaFen.Tests;

public class HistoryTests
{
    static readonly DateTime T0 = new(2025, 3, 1, 20, 0, 0, DateTimeKind.Utc);

    /// <summary>Records one finished run of the task with one destination.</summary>
    internal static long Record(SelvaFenDatabase db, BackupTask task, DateTime started, RunStatus status)
    {
        using var recorder = new RunRecorder(db, task, started);
        var counters = new RunCounters();
        counters.AddCopied(100);
        recorder.Finish(status, counters, started.AddMinutes(5), null,
            [new TargetResult(0, task.Destination, status, counters, null)]);
        return recorder.RunId;
    }

    [Fact]
    public void ARecordedRunIsReadBackAndDeletedByItsFilter()
    {
        using var dir = new TempFolder();
        var db = new SelvaFenDatabase(new SelvaFenPaths(dir.Path).Database);
        var disk = new RotationDisk { Name = "Blue" };
        var task = new BackupTask { Name = "Docs", Destination = @"E:\Backup" };
        // Destination index 1 is a second target, recorded below with a rotation disk.
        task.DestinationAt(1).Path = @"F:\Turns";
        var other = new BackupTask { Name = "Photos", Destination = @"E:\Photos" };

        var first = Record(db, task, T0, RunStatus.Success);
        var foreign = Record(db, other, T0.AddMinutes(30), RunStatus.Failed);
        long warned;
        // Finish runs inside the block and the recorder is disposed before any reads.
        using (var recorder = new RunRecorder(db, task, T0.AddHours(1)))
        {
            warned = recorder.RunId;
            recorder.Event(EventLevel.Info, "RunStarted");
            recorder.Event(EventLevel.Warning, "FileInUse", @"Docs\b.pst", "locked", target: 1);
            recorder.Event(EventLevel.Error, "ShadowCopyFailed", null, "VSS");
            recorder.File(FileAction.New, @"Docs\a.txt", 10, "ab12", true);
            recorder.File(FileAction.Updated, @"Docs\Big_B.txt", 20, null, false, 1);
            recorder.CatalogSet(@"Docs\a.txt", 10, T0, null);    // a file without a hash yet
            recorder.SourceMeasured(2, 30);
            var main = new RunCounters { SourceBytes = 30 };
            main.AddCopied(10);
            var turn = new RunCounters();
            turn.AddCopied(20);
            turn.AddFailed();
            recorder.Finish(RunStatus.Warning, main, T0.AddHours(2), "2025-03-01 21.00.00",
                [new TargetResult(0, @"E:\Backup", RunStatus.Success, main, null),
                 new TargetResult(1, @"F:\Turns", RunStatus.Warning, turn, "2025-03-01 21.00.00", Disk: disk)]);
        }
        new RunRecorder(db, task, T0.AddHours(3), simulated: true).Dispose();   // still running
        var history = new HistoryReader(db);

        var run = history.GetRun(warned)!;
        // The totals sum the targets: 10 plus 20 bytes copied, and the one failed file on target 1
        // makes TotalErrors 1.
        Assert.Equal((RunStatus.Warning, 2, 30L, 1L, 30L), (run.Status, run.TargetCount, run.TotalBytesCopied, run.TotalErrors, run.SourceBytes));
        Assert.Equal(T0.AddHours(2), run.FinishedUtc);
        Assert.Null(history.GetRun(first)!.VersionFolder);
        Assert.Null(history.GetRun(999));

        // Runs come newest first: the unfinished simulated run, then warned, then first.
        var runs = history.GetRuns(task.Id, false, null, 10);
        Assert.Equal(3, runs.Count);
        Assert.Equal([warned, first], runs.Skip(1).Select(r => r.Id));
        Assert.True(runs[0].Simulated);
        // Passing true keeps only problem runs across all tasks, here warned and the failed
        // foreign run. A start after 45 minutes leaves only warned once simulated runs are set
        // aside.
        Assert.Equal([warned, foreign], history.GetRuns(null, true, null, 10).Select(r => r.Id));
        Assert.Equal([warned], history.GetRuns(null, false, T0.AddMinutes(45), 10).Where(r => !r.Simulated).Select(r => r.Id));

        var targets = history.GetTargets(warned);
        // A target with a rotation disk is shown as its path followed by the disk name.
        Assert.Equal(["E:\\Backup", "F:\\Turns · Blue"], targets.Select(t => t.Shown));
        Assert.Equal((RunStatus.Warning, 1L), (targets[1].Status, targets[1].FilesFailed));
        var grouped = history.GetTargets([warned, first, foreign]);
        Assert.Equal([2, 1, 1], new[] { warned, first, foreign }.Select(id => grouped[id].Count));

        Assert.Equal(["FileInUse", "ShadowCopyFailed"], history.GetEvents(warned).Select(e => e.Code));
        Assert.Equal(3, history.GetEvents(warned, includeInfo: true).Count);
        // Filtering to target 0 keeps the events logged without a target and drops FileInUse,
        // which was logged against target 1.
        Assert.Equal(["RunStarted", "ShadowCopyFailed"], history.GetEvents(warned, true, target: 0).Select(e => e.Code));
        Assert.Equal(1, history.GetEvents(warned, false, 1)[0].Target);

        var found = Assert.Single(history.GetFiles(warned, "big_b"));
        // The search ignores case, and a null hash reads back as an empty string.
        Assert.Equal((FileAction.Updated, "", 1), (found.Action, found.Hash, found.Target));
        Assert.Single(history.GetFiles(warned, limit: 1));
        // The counts are two files in all, one on target 1, and one matching A.TXT. % matches
        // nothing, so it is not treated as a wildcard.
        Assert.Equal((2L, 1L, 1L, 0L), (history.CountFiles(warned), history.CountFiles(warned, 1),
            history.CountFiles(warned, search: "A.TXT"), history.CountFiles(warned, search: "%")));

        // The last run is warned, not the newer unfinished simulated run. The last success is
        // warned's finish time, so a Warning run counts, and the other task's failed run leaves it
        // no entry.
        Assert.Equal(warned, history.GetLastRuns()[task.Id].Id);
        Assert.Equal(T0.AddHours(2), history.GetLastSuccesses()[task.Id]);
        Assert.False(history.GetLastSuccesses().ContainsKey(other.Id));
        // A rotation disk destination is looked up by its RotationDisks.RecordKey, a plain one by
        // path without regard to case. The other task's failed run gives null.
        Assert.Equal(T0.AddHours(2), history.GetLastDestinationSuccess(task.Id, RotationDisks.RecordKey(@"F:\Turns\", disk.Id)));
        Assert.Equal(T0.AddHours(2), history.GetLastDestinationSuccess(task.Id, @"e:\backup"));
        Assert.Null(history.GetLastDestinationSuccess(other.Id, @"E:\Photos"));
        Assert.Equal(30, history.GetSourceSizes()[task.Id].Bytes);

        // Only warned is a problem run of this task. That leaves first and the unfinished run,
        // while the foreign failure is the one problem run left overall.
        Assert.Equal(1, db.DeleteRuns(task.Id, onlyProblems: true));
        Assert.Equal((2L, 1L), (history.CountRuns(task.Id), history.CountRuns(null, true)));
        Assert.Equal(3, db.DeleteRuns(null, onlyProblems: false));
        Assert.Equal(0, history.CountRuns(null));
        Assert.True(history.GetLastSuccesses().ContainsKey(task.Id));   // kept apart from the log
    }
}
