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
            Assert.DoesNotContain(Texts.Report_NoProblems, built);
        }
        Assert.Contains(@"Docs\a.txt", report);
        Assert.DoesNotContain(@"Docs\a.txt", email);
        Assert.Equal(string.Format(Texts.Email_Subject, "Docs", Texts.Status_Warning), ReportBuilder.Subject(run));
    }

    [Fact]
    public void TextsFollowTheCultureAndTheEventCodes()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Assert.Equal(["512 B", "1.5 KB", "150 MB", "5 GB"],
            new[] { 512L, 1536, 150L << 20, 5L << 30 }.Select(TextFormat.Bytes));
        Assert.Equal("1,234,567", TextFormat.Count(1234567));
        Assert.Equal(["—", "3 h 5 min", "3 min 20 s", "12 s"],
            new TimeSpan?[] { null, new(3, 5, 0), TimeSpan.FromSeconds(200), TimeSpan.FromSeconds(12.4) }.Select(TextFormat.Duration));

        Assert.EndsWith(": VSS", TextFormat.EventMessage("ShadowCopyFailed", "VSS"));
        Assert.False(TextFormat.ShowsDetail("ShadowCopyFailed"));
        Assert.Equal(Texts.Event_Unknown, TextFormat.EventMessage("NoSuchCode", "x"));
        Assert.True(TextFormat.ShowsDetail("NoSuchCode"));

        Assert.Equal(["", Texts.Status_Skipped], new[] { RunStatus.None, RunStatus.Skipped }.Select(TextFormat.Status));
        Assert.Equal([Texts.Type_Incremental, "Other"], new[] { "Incremental", "Other" }.Select(TextFormat.Type));
    }
}
