/*
 * Checks the digest e-mails through a local SMTP listener. SendDueAsync is called at chosen
 * moments and returns the kinds it sent. A kind goes out once its 08:00 slot has passed and not
 * again until the next slot. Each mail counts the backups in its period, the failed ones and the
 * overdue tasks. SendTestAsync instead sends at once, with a test prefix on the subject.
 */
using SelvaFen.Core.Model;
using SelvaFen.Core.Reporting;
using SelvaFen.Core.Resources;
using SelvaFen.Core.Storage;

namespace SelvaFen.Tests;

public class DigestTests
{
    /// <summary>
    /// Times are given in local time and converted to UTC, so the 08:00 schedule lines up whatever
    /// the machine's time zone.
    /// </summary>
    private static DateTime Utc(int day, int hour, int minute = 0) => new DateTime(2025, 6, day, hour, minute, 0, DateTimeKind.Local).ToUniversalTime();

    /// <summary>The subject of a digest of this many backups, one of them failed, with one task overdue.</summary>
    private static string Subject(string kind, int backups)
        => string.Format(kind, Environment.MachineName, string.Format(Texts.Digest_WithProblems, backups, Texts.Digest_FailedOne))
           + string.Format(Texts.Digest_SubjectOverdue, 1);

    [Fact]
    public async Task DailyAndWeeklyDigestsGoOutOnceTheirTimeHasComeWithThePeriodsNews()
    {
        using var dir = new TempFolder();
        using var smtp = new SmtpListener();
        var paths = new SelvaFenPaths(dir.Path);
        var db = new SelvaFenDatabase(paths.Database);
        var email = smtp.Settings();
        email.DailyDigest = email.WeeklyDigest = true;   // both at 08:00, the weekly one on Mondays
        new SettingsStore(paths.Settings).Save(new AppSettings { Email = email });
        var docs = new BackupTask { Name = "Docs", Destination = @"E:\Backup" };
        var photos = new BackupTask { Name = "Photos", Destination = @"E:\Photos", OverdueAlert = true, OverdueSinceUtc = Utc(1, 0) };
        var tasks = new TaskStore(paths.Tasks);
        tasks.Save([docs, photos]);
        HistoryTests.Record(db, docs, Utc(9, 20), RunStatus.Success);
        HistoryTests.Record(db, docs, Utc(10, 3), RunStatus.Failed);
        HistoryTests.Record(db, docs, Utc(12, 20), RunStatus.Success);

        // Switched on on Tuesday before eight: the first daily digest covers Monday 08:00 to Tuesday 08:00.
        Assert.Empty(await DigestNotifier.SendDueAsync(paths, db, tasks, Utc(10, 7)));
        // The daily window holds the runs at 20:00 on day 9 and 03:00 on day 10, one of them
        // failed, hence 2 backups. The run on day 12 falls outside it.
        Assert.Equal([DigestKind.Daily], await DigestNotifier.SendDueAsync(paths, db, tasks, Utc(10, 8, 1)));
        // An hour later the daily slot for this morning has already been used, so nothing is sent.
        Assert.Empty(await DigestNotifier.SendDueAsync(paths, db, tasks, Utc(10, 9)));

        var daily = Assert.Single(smtp.Messages);
        Assert.Equal(Subject(Texts.Digest_SubjectDaily, 2), daily.Subject);
        Assert.Contains(Texts.Status_Failed, daily.HtmlBody);
        // Overdue since day 1 at midnight and checked just after 08:00 on day 10, which is 9 whole
        // days.
        Assert.Contains(string.Format(Texts.Digest_OverdueDays, 9), daily.TextBody);

        // Six days later the Monday slot sends both kinds, daily first. The weekly window starts
        // at day 9 08:00, covers all three runs and so counts 3; Messages[^1] is therefore the
        // weekly mail.
        Assert.Equal([DigestKind.Daily, DigestKind.Weekly], await DigestNotifier.SendDueAsync(paths, db, tasks, Utc(16, 8, 1)));
        var weekly = smtp.Messages[^1];
        Assert.Equal(Subject(Texts.Digest_SubjectWeekly, 3), weekly.Subject);
    }

    [Fact]
    public async Task TestDigestIsSentAtOnceAndMarkedAsATest()
    {
        using var dir = new TempFolder();
        using var smtp = new SmtpListener();
        var db = new SelvaFenDatabase(new SelvaFenPaths(dir.Path).Database);

        await DigestNotifier.SendTestAsync(smtp.Settings(), db, [new BackupTask { Name = "Docs" }], DigestKind.Weekly, CancellationToken.None);

        var mail = Assert.Single(smtp.Messages);
        Assert.StartsWith(Texts.Digest_TestPrefix + string.Format(Texts.Digest_SubjectWeekly, Environment.MachineName, ""), mail.Subject);
        Assert.Contains("Docs", mail.HtmlBody);
    }
}
