using SelvaFen.Core.Model;
using SelvaFen.Core.Storage;

namespace SelvaFen.Core.Reporting;

/// <summary>
/// Sends the per-run report through the configured E-mail settings.
/// </summary>
public static class RunNotifier
{
    /// <summary>Whether a run of this status is reported for this task.</summary>
    public static bool ShouldSend(EmailWhen when, RunStatus status)
        => when switch
        {
            EmailWhen.Always => true,
            EmailWhen.Problems => status is RunStatus.Warning
                or RunStatus.Failed,
            EmailWhen.Failures => status == RunStatus.Failed,
            _ => false,
        };

    /// <summary>
    /// Builds and sends the report for a finished run. Any problem is recorded
    /// in the run's log and returned as false rather than thrown: a missing
    /// report must never fail the backup itself.
    /// </summary>
    public static async Task<bool> NotifyAsync(
        SelvaFenDatabase database, AppSettings settings, BackupTask task, long runId,
        CancellationToken ct = default)
    {
        var history = new HistoryReader(database);
        // An unknown run id returns false and nothing is logged.
        if (history.GetRun(runId) is not { } run) return false;
        // Mail not set up, or a status this task does not report, also returns false. So false
        // does not always mean a failed send.
        if (!settings.Email.CanSend || !ShouldSend(task.EmailWhen, run.Status)) return false;

        try
        {
            // Loading the history is inside the try, so a read error is logged as EmailFailed
            // rather than thrown.
            var data = ReportData.Load(history, run, task);
            var subject = ReportBuilder.Subject(run, settings.Email.Subject, data.Targets);
            var html = ReportBuilder.BuildEmail(data);
            var text = ReportBuilder.BuildPlainText(data);
            var report = ReportBuilder.BuildReport(data);
            await new EmailSender(settings.Email).SendAsync(subject, html, text, ReportBuilder.FileName(run), report, ct);
            // Logged only after SendAsync has completed.
            database.AddEvent(runId, EventLevel.Info, "EmailSent", settings.Email.To, null);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is let through to the caller. Every other error becomes a warning with
            // the host and the message.
            database.AddEvent(runId, EventLevel.Warning, "EmailFailed", settings.Email.Host, ex.Message);
            return false;
        }
    }

}
