using SelvaFen.Core.Model;
using SelvaFen.Core.Resources;
using SelvaFen.Core.Running;
using SelvaFen.Core.Storage;

namespace SelvaFen.Core.Reporting;

/// <summary>
/// Sends the daily and weekly digest e-mails.
/// </summary>
/// <remarks>
/// Like the other e-mail kinds, a digest covers a fixed period and is sent at
/// the local <see cref="DigestSchedule.SendAt"/> time once that period is due,
/// no matter when the service last ran - switched off while the machine was
/// down, it is sent on the next scan. Its period is independent of the others:
/// the daily digest is also sent on Sundays, together with the weekly one.
/// </remarks>
public static class DigestNotifier
{
    /// <summary>How long a digest that could not be sent waits before the next try.</summary>
    public static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Sends every digest that is due, advancing the stored marks as it goes.
    /// </summary>
    /// <param name="log">Receives a short note for each event, for the debug log.</param>
    /// <param name="send">
    /// Sends one message, also used in tests; defaults to the real SMTP sender.
    /// </param>
    /// <returns>The kinds that were sent on this pass.</returns>
    public static async Task<List<DigestKind>> SendDueAsync(
        SelvaFenPaths paths,
        SelvaFenDatabase database,
        TaskStore tasks,
        DateTime nowUtc,
        Action<string>? log = null,
        CancellationToken ct = default,
        Func<EmailSettings, (string Subject, string Html, string Text), CancellationToken, Task>? send = null)
    {
        var sent = new List<DigestKind>();
        var settings = new SettingsStore(paths.Settings).Load();
        var file = DigestLog.For(paths);

        // The lock is held for the whole pass and released by the using. Disposing it deletes the
        // lock file.
        using var gate = TryLock(file.Path);
        if (gate is null) return sent;     // another scan has it

        var marks = file.Load();
        // Align runs before the CanSend check, so marks it changes are still saved by the finally
        // even when e-mail cannot be sent.
        var changed = DigestLog.Align(marks, settings.Email, nowUtc);

        try
        {
            // Returning here still runs the finally, so aligned marks are written.
            if (!settings.Email.CanSend) return sent;

            foreach (var kind in DigestSchedule.Kinds)
            {
                if (!marks.TryGetValue(kind, out var mark)) continue;

                var period = DigestSchedule.Due(kind, settings.Email, mark.CoveredUntilUtc, nowUtc);
                if (period is null) continue;
                // If the error stamp lies ahead of now, for example after the clock was set back,
                // the difference is negative and would block retries. The last condition lets that
                // send go ahead. An error at 10:00 is skipped at 10:10 and retried at 10:15.
                if (mark.ErrorUtc is { } error
                    && nowUtc - error < RetryAfter
                    && error <= nowUtc)
                    continue;   // the last attempt failed; do not hammer a broken server

                // Set before the attempt, so either the sent mark or the error is saved.
                changed = true;
                try
                {
                    BackupRunner.ApplyLanguage(settings);
                    var data = DigestData.Load(period, database, tasks.Load(), nowUtc, false);
                    var mail = DigestBuilder.Build(data);
                    await (send ?? SendAsync)(settings.Email, mail, ct);

                    // The covered mark moves only after a successful send. A failure leaves the
                    // same period due for the next try.
                    mark.CoveredUntilUtc = period.ToUtc;
                    mark.SentUtc = nowUtc;
                    mark.Error = null;
                    mark.ErrorUtc = null;
                    sent.Add(kind);
                    log?.Invoke($"{kind} digest e-mailed ({period.FromUtc.ToLocalTime():yyyy-MM-dd HH:mm} - {period.ToUtc.ToLocalTime():yyyy-MM-dd HH:mm})");
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // CoveredUntilUtc is left alone, so this period is retried once RetryAfter has
                    // passed. Cancellation is not caught; it propagates after the finally saves
                    // kinds already sent.
                    mark.Error = ex.Message;
                    mark.ErrorUtc = nowUtc;
                    // This period is a day or a week away; telling the operator is enough.
                    log?.Invoke($"{kind} digest not sent: {ex.Message}");
                }
            }
        }
        finally
        {
            // A save failure is only logged. The stored marks then stay behind, and a digest
            // already sent can be due again on the next pass.
            if (changed)
                try { file.Save(marks); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { log?.Invoke($"Digest marks not saved: {ex.Message}"); }
        }

        return sent;
    }

    /// <summary>Sends a digest of the last period at once, for the test button.</summary>
    public static async Task SendTestAsync(
        EmailSettings email,
        SelvaFenDatabase database,
        IReadOnlyList<BackupTask> tasks,
        DigestKind kind,
        CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        // The period ends now and is not aligned to SendAt. The true argument marks this as the
        // test load.
        var period = new DigestPeriod(kind, now - DigestSchedule.Length(kind), now);
        var data = DigestData.Load(period, database, tasks, now, true);
        await SendAsync(email, DigestBuilder.Build(data), ct);
    }

    private static Task SendAsync(EmailSettings email, (string Subject, string Html, string Text) mail, CancellationToken ct)
        => new EmailSender(email).SendAsync(mail.Subject, mail.Html, mail.Text, null, null, ct);

    /// <remarks>
    /// A second scan starting while one is still sending must not send the same
    /// period twice, so whoever holds this file may send; the others skip the
    /// pass. DeleteOnClose keeps the file from piling up beside the log.
    /// </remarks>
    internal static FileStream? TryLock(string logPath)
    {
        try
        {
            // FileShare.None makes a second open fail with IOException, which returns null.
            return new FileStream(logPath + ".lock", FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
