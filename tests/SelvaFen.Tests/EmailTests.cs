/*
 * Checks three kinds of e-mail against a local SMTP listener: the per-run summary from
 * RunNotifier, the overdue warning from OverdueNotifier and the test mail from EmailSender.
 * Expected subjects and bodies are built from the same resource formats the senders use.
 * RunNotifier's outcome, sent or failed, is also read back as events of the run in the history
 * log.
 */
using SelvaFen.Core.Model;
using SelvaFen.Core.Reporting;
using SelvaFen.Core.Resources;
using SelvaFen.Core.Running;
using SelvaFen.Core.Storage;

namespace SelvaFen.Tests;

public class EmailTests
{
    [Fact]
    public async Task RunSummaryIsMailedWhenTheTaskAsksAndTheOutcomeIsRecorded()
    {
        using var dir = new TempFolder();
        using var smtp = new SmtpListener();
        var db = new SelvaFenDatabase(new SelvaFenPaths(dir.Path).Database);
        var settings = new AppSettings { Email = smtp.Settings() };
        var task = new BackupTask { Name = "Docs", Destination = @"E:\Backup", EmailWhen = EmailWhen.Problems };
        var history = new HistoryReader(db);

        var clean = HistoryTests.Record(db, task, DateTime.UtcNow.AddHours(-2), RunStatus.Success);
        // With EmailWhen.Problems a clean run sends nothing and NotifyAsync returns false; the
        // warning run is mailed and it returns true.
        Assert.False(await RunNotifier.NotifyAsync(db, settings, task, clean));
        var warned = HistoryTests.Record(db, task, DateTime.UtcNow.AddHours(-1), RunStatus.Warning);
        Assert.True(await RunNotifier.NotifyAsync(db, settings, task, warned));

        var mail = Assert.Single(smtp.Messages);
        var run = history.GetRun(warned)!;
        Assert.Equal(string.Format(Texts.Email_Subject, "Docs", Texts.Status_Warning), mail.Subject);
        Assert.Equal("ana@example.com", mail.To.ToString());
        Assert.Contains(Texts.Status_Warning, mail.HtmlBody);
        // The single attachment is the run report, named the way ReportBuilder.FileName names it.
        Assert.Equal(ReportBuilder.FileName(run), Assert.Single(mail.Attachments).ContentDisposition?.FileName);
        // EmailSent is found only with includeInfo, so it is logged below warning level.
        Assert.Contains(history.GetEvents(warned, includeInfo: true), e => e.Code == "EmailSent");

        // With the server refusing, NotifyAsync returns false instead of throwing. It logs
        // EmailFailed as a warning, and the message count stays at one.
        smtp.Refuse = true;
        var failed = HistoryTests.Record(db, task, DateTime.UtcNow, RunStatus.Failed);
        Assert.False(await RunNotifier.NotifyAsync(db, settings, task, failed));
        Assert.Contains(history.GetEvents(failed), e => e.Code == "EmailFailed" && e.Level == EventLevel.Warning);
        Assert.Single(smtp.Messages);
    }

    [Fact]
    public async Task OverdueWarningNamesTheTaskItsDaysAndSince()
    {
        using var smtp = new SmtpListener();
        var settings = new AppSettings { Email = smtp.Settings() };
        var task = new BackupTask { Name = "Photos", OverdueAlert = true, OverdueDays = 5 };
        var since = DateTime.UtcNow.AddDays(-9);
        // ShouldSend holds with the alert on and e-mail set up, and turns false once the task's
        // EmailWhen is Never.
        Assert.True(OverdueNotifier.ShouldSend(settings, task));

        await OverdueNotifier.SendAsync(settings, new OverdueTask(task, 9, since, false), CancellationToken.None);

        var mail = Assert.Single(smtp.Messages);
        Assert.Equal(string.Format(Texts.Overdue_Subject, "Photos", 9), mail.Subject);
        Assert.Contains(string.Format(Texts.Overdue_Body, Environment.MachineName, "Photos", 9), mail.TextBody);
        Assert.Contains(string.Format(Texts.Overdue_NoSuccess, TextFormat.LocalTime(since)), mail.TextBody);
        // The repeat line quotes the task's OverdueDays, 5, not the 9 days that have passed.
        Assert.Contains(string.Format(Texts.Overdue_Repeat, 5), mail.TextBody);
        task.EmailWhen = EmailWhen.Never;
        Assert.False(OverdueNotifier.ShouldSend(settings, task));
    }

    [Fact]
    public async Task TestEmailReachesTheServer()
    {
        using var smtp = new SmtpListener();

        await new EmailSender(smtp.Settings()).SendTestAsync(CancellationToken.None);

        var mail = Assert.Single(smtp.Messages);
        Assert.Equal(Texts.Email_TestSubject, mail.Subject);
        Assert.Contains(string.Format(Texts.Email_TestBody, Environment.MachineName), mail.TextBody);
    }
}
