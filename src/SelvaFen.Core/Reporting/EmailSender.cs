using SelvaFen.Core.Model;
using SelvaFen.Core.Resources;
using SelvaFen.Core.Storage;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace SelvaFen.Core.Reporting;

/// <summary>
/// Sends one message through the configured SMTP server.
/// </summary>
public sealed class EmailSender(EmailSettings settings)
{
    /// <summary>
    /// One minute.
    /// </summary>
    const int TimeoutMs = 60000;

    /// <summary>The From address, or each address of a comma-separated To list.</summary>
    public static IEnumerable<string> Recipients(string to)
        => to.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// The first address that is not one, or null when both lines are clean.
    /// </summary>
    /// <remarks>
    /// Only the syntax is checked. An address that parses but is not a real
    /// mailbox still fails on the test message, once the server is reachable -
    /// which is the only proof there is.
    /// </remarks>
    public static string? FirstInvalidAddress(string from, string to)
    {
        // Only the first From entry is checked, together with every To entry. An empty To line
        // yields no addresses to check.
        foreach (var address in Recipients(from).Take(1).Concat(Recipients(to)))
            if (!IsAddress(address)) return address;
        // A From line holding more than one address is reported whole and trimmed.
        return Recipients(from).Count() <= 1 ? null : from.Trim();
    }

    static bool IsAddress(string text)
    {
        if (!MailboxAddress.TryParse(text, out var parsed)) return false;
        // The parse alone is not enough. There must be text on both sides of the last '@', so
        // "user" and "user@" are rejected.
        var at = parsed.Address.LastIndexOf('@');
        return at > 0 && at < parsed.Address.Length - 1;
    }

    /// <summary>
    /// Sends a message that may carry one attached file - the report for a
    /// failure, the digest for a digest.
    /// </summary>
    public async Task SendAsync(
        string subject, string html, string text, string? attachmentName, string? attachmentHtml,
        CancellationToken ct)
    {
        var message = new MimeMessage();
        // Parse throws on a malformed From. In a digest pass this is caught and recorded as a send
        // error.
        var sender = MailboxAddress.Parse(settings.From);
        if (!string.IsNullOrWhiteSpace(settings.FromName))
            sender.Name = settings.FromName.Trim();
        message.From.Add(sender);
        foreach (var recipient in Recipients(settings.To))
            message.To.Add(MailboxAddress.Parse(recipient));
        message.Subject = subject;

        var body = new BodyBuilder { HtmlBody = html, TextBody = text };
        // An attachment is added only when both its name and its content are given.
        if (attachmentName is not null && attachmentHtml is not null)
            body.Attachments.Add(attachmentName, System.Text.Encoding.UTF8.GetBytes(attachmentHtml),
                new ContentType("text", "html") { Charset = "utf-8" });
        message.Body = body.ToMessageBody();

        // The send must not hang the service, nor the Send test button.
        using var client = new SmtpClient { Timeout = TimeoutMs };
        // A Security value outside the three listed falls back to Auto.
        await client.ConnectAsync(settings.Host, settings.Port,
            settings.Security switch
            {
                SmtpSecurity.SslOnConnect => SecureSocketOptions.SslOnConnect,
                SmtpSecurity.StartTls => SecureSocketOptions.StartTls,
                SmtpSecurity.None => SecureSocketOptions.None,
                _ => SecureSocketOptions.Auto,
            }, ct);
        // Without a user name the session stays unauthenticated.
        if (!string.IsNullOrEmpty(settings.UserName))
            await client.AuthenticateAsync(
                settings.UserName, SecretProtector.Unprotect(settings.ProtectedPassword), ct);
        await client.SendAsync(message, ct);
        // true sends QUIT before closing.
        await client.DisconnectAsync(true, ct);
    }

    /// <summary>Sends a test message built from the configured addresses.</summary>
    public Task SendTestAsync(CancellationToken ct)
    {
        var body = string.Format(Texts.Email_TestBody, Environment.MachineName);
        var html = "<!DOCTYPE html><html><body style=\"font-family:'Segoe UI',Arial,sans-serif;font-size:15px;\">"
                   + $"<p>{System.Net.WebUtility.HtmlEncode(body)}</p>"
                   + "<p style=\"color:#6b7280;font-size:12px;\">SelvaFen</p></body></html>";
        // A blank Subject uses the fixed test subject. Otherwise the template is filled with
        // sample values.
        var subject = string.IsNullOrWhiteSpace(settings.Subject)
            ? Texts.Email_TestSubject
            : EmailSubject.Build(settings.Subject, SubjectValues.Sample(DateTime.UtcNow));
        return SendAsync(subject, html, body, null, null, ct);
    }
}
