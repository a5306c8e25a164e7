/*
 * Checks the three renderings ReportBuilder makes from one ReportData: the full report, the e-mail
 * body and the plain text. All of them show the status, the size copied and the warning events,
 * and leave out info events. Only the full report lists the copied files.
 */
using System.Globalization;
using SelvaFen.Core.Model;
using SelvaFen.Core.Reporting;
using SelvaFen.Core.Resources;
using SelvaFen.Core.Storage;

namespace SelvaFen.Tests;

public class ReportTests
{
    [Fact]
    public void AReportShowsTheStatusFiguresAndProblemsButNoInfoEvents()
    {
        // The invariant culture fixes the number format, so 1536 bytes shows as 1.5 KB.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        using var dir = new TempFolder();
        var db = new SelvaFenDatabase(new SelvaFenPaths(dir.Path).Database);
        var task = new BackupTask { Name = "Docs", Destination = @"E:\Backup" };
        long id;
        using (var recorder = new RunRecorder(db, task, DateTime.UtcNow.AddMinutes(-5)))
        {
            id = recorder.RunId;
            recorder.Event(EventLevel.Info, "RunStarted");
            recorder.Event(EventLevel.Warning, "FileInUse", @"Docs\mail.pst");
            recorder.Event(EventLevel.Warning, "ShadowCopyFailed", null, "VSS down");
            recorder.File(FileAction.New, @"Docs\a.txt", 1536, "ab", true);
            var counters = new RunCounters();
            counters.AddCopied(1536);
            recorder.Finish(RunStatus.Warning, counters, DateTime.UtcNow, null,
                [new TargetResult(0, task.Destination, RunStatus.Warning, counters, null)]);
        }
        var history = new HistoryReader(db);
        var run = history.GetRun(id)!;
        // ReportData gathers the run, its events and files, and the task once, and each builder
        // renders from it.
        var data = ReportData.Load(history, run, task);

        var report = ReportBuilder.BuildReport(data);
        var email = ReportBuilder.BuildEmail(data);
        var text = ReportBuilder.BuildPlainText(data);
        foreach (var built in new[] { report, email, text })
        {
            Assert.Contains(Texts.Status_Warning, built);
            Assert.Contains("1.5 KB", built);
            Assert.Contains(Texts.Event_FileInUse, built);
            Assert.Contains(@"Docs\mail.pst", built);
            Assert.Contains(string.Format(Texts.Event_ShadowCopyFailed, "VSS down"), built);
            Assert.DoesNotContain(Texts.Event_RunStarted, built);
            // With warnings present, none of the three says there were no problems.
            Assert.DoesNotContain(Texts.Report_NoProblems, built);
        }
        Assert.Contains(@"Docs\a.txt", report);
        Assert.DoesNotContain(@"Docs\a.txt", email);
        // The subject pairs the task name with the status text.
        Assert.Equal(string.Format(Texts.Email_Subject, "Docs", Texts.Status_Warning), ReportBuilder.Subject(run));
    }
}
