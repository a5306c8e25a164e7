using System.Net;
using System.Text;
using SelvaFen.Core.Model;
using SelvaFen.Core.Resources;
using SelvaFen.Core.Running;

namespace SelvaFen.Core.Reporting;

/// <summary>
/// The "this task has gone without running" message.
/// </summary>
public static class OverdueNotifier
{
    /// <summary>
    /// Whether the overdue message is sent for this task: e-mail has to be
    /// set up, and the task must not have its e-mails switched off.
    /// </summary>
    public static bool ShouldSend(AppSettings settings, BackupTask task)
        => settings.Email.CanSend && task.EmailWhen != EmailWhen.Never;

    /// <summary>Builds the message, with the HTML already encoded for the text/html part.</summary>
    public static (string Subject, string Html, string Text) Build(OverdueTask overdue, string computer)
    {
        var days = overdue.Days;
        var detail = overdue.EverSucceeded
            ? string.Format(Texts.Overdue_LastSuccess, TextFormat.LocalTime(overdue.SinceUtc))
            : string.Format(Texts.Overdue_NoSuccess, TextFormat.LocalTime(overdue.SinceUtc));
        // Shows the configured interval after Overdue.ClampDays, not the raw setting.
        var repeat = string.Format(Texts.Overdue_Repeat, Overdue.ClampDays(overdue.Task.OverdueDays));

        var lines = new[] { string.Format(Texts.Overdue_Body, computer, overdue.Task.Name, days), detail, Texts.Overdue_Advice, repeat };

        var html = new StringBuilder(
            "<!DOCTYPE html><html><body style=\"font-family:'Segoe UI',Arial,sans-serif;font-size:15px;\">");
        // Every line is HTML-encoded because task names and translated texts go in as they are.
        // Only the first line is highlighted.
        html.Append($"<p style=\"color:#b45309;font-weight:600;\">{WebUtility.HtmlEncode(lines[0])}</p>");
        foreach (var line in lines.Skip(1))
            html.Append($"<p>{WebUtility.HtmlEncode(line)}</p>");
        html.Append("<p style=\"color:#6b7280;font-size:12px;\">SelvaFen</p></body></html>");

        // Line breaks, for example from a task name, are flattened so the subject stays on one
        // header line. The text part separates lines with a blank line.
        return (string.Format(Texts.Overdue_Subject, overdue.Task.Name, days).ReplaceLineEndings(" "),
            html.ToString(), string.Join(Environment.NewLine + Environment.NewLine, lines));
    }

    public static Task SendAsync(AppSettings settings, OverdueTask overdue, CancellationToken ct)
    {
        var mail = Build(overdue, Environment.MachineName);
        return new EmailSender(settings.Email).SendAsync(mail.Subject, mail.Html, mail.Text, null, null, ct);
    }
}
