using System.Net;
using System.Net.Sockets;
using System.Text;
using MimeKit;
using SelvaFen.Core.Model;

namespace SelvaFen.Tests;

/// <summary>A minimal SMTP server on 127.0.0.1 that keeps the messages it is given, or refuses
/// every sender with a 5xx reply while <see cref="Refuse"/> is set.</summary>
public sealed class SmtpListener : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly List<MimeMessage> _messages = [];

    public SmtpListener()
    {
        _listener.Start();
        _ = AcceptAsync();
    }

    public bool Refuse { get; set; }

    public List<MimeMessage> Messages { get { lock (_messages) return [.. _messages]; } }

    /// <summary>E-mail settings that send here, without login.</summary>
    public EmailSettings Settings() => new()
    {
        Enabled = true, Host = "127.0.0.1", Port = ((IPEndPoint)_listener.LocalEndpoint).Port,
        Security = SmtpSecurity.None, From = "selvafen@example.com", To = "ana@example.com",
    };

    private async Task AcceptAsync()
    {
        try
        {
            while (true) _ = ServeAsync(await _listener.AcceptTcpClientAsync());
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        using var reader = new StreamReader(stream, Encoding.Latin1);
        using var writer = new StreamWriter(stream, Encoding.Latin1) { NewLine = "\r\n", AutoFlush = true };
        await writer.WriteLineAsync("220 127.0.0.1 SMTP");
        while (await reader.ReadLineAsync() is { } line)
        {
            var verb = line.Split(' ')[0].ToUpperInvariant();
            if (verb == "QUIT") { await writer.WriteLineAsync("221 Bye"); return; }
            if (verb == "DATA")
            {
                await writer.WriteLineAsync("354 Go ahead");
                var data = new StringBuilder();
                while (await reader.ReadLineAsync() is { } body && body != ".")
                    data.Append(body.StartsWith('.') ? body[1..] : body).Append("\r\n");
                lock (_messages) _messages.Add(MimeMessage.Load(new MemoryStream(Encoding.Latin1.GetBytes(data.ToString()))));
            }
            await writer.WriteLineAsync(verb switch
            {
                "EHLO" or "HELO" => "250 127.0.0.1",
                "MAIL" when Refuse => "550 Sender refused",
                "MAIL" or "RCPT" or "RSET" or "NOOP" or "DATA" => "250 OK",
                _ => "502 Not implemented",
            });
        }
    }

    public void Dispose() => _listener.Stop();
}
