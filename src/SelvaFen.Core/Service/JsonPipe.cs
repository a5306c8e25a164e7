using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelvaFen.Core.Service;

/// <summary>
/// The exchange on SelvaFen's pipes, for their servers and their clients alike: one connection carries one request and
/// one reply, each a UTF-8 JSON document on one line, enums written by name.
/// </summary>
internal static class JsonPipe
{
    /// <summary>How long a client waits for a server to take the connection.</summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(1);

    /// <summary>How long a whole exchange may take: the service can hold a start request for about a second.</summary>
    private static readonly TimeSpan ExchangeTimeout = TimeSpan.FromSeconds(5);

    private static readonly JsonSerializerOptions Options = new() { Converters = { new JsonStringEnumConverter() } };
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);

    /// <summary>
    /// SYSTEM, the Administrators and the account the server runs under (it needs the right to open further instances of
    /// its own pipe). Null off Windows, where pipes carry no ACL.
    /// </summary>
    public static PipeSecurity? AdminSecurity()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        var security = new PipeSecurity();
        using var self = WindowsIdentity.GetCurrent();
        foreach (var sid in new[]
                 {
                     new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                     new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), self.User!,
                 })
        {
            security.AddAccessRule(new PipeAccessRule(sid, PipeAccessRights.FullControl, AccessControlType.Allow));
        }

        return security;
    }

    /// <summary>
    /// Answers every client of the pipe on a task of its own until <paramref name="stop"/> is cancelled. The first
    /// instance is opened before this returns, so a pipe that cannot be made fails the caller.
    /// </summary>
    public static Task Serve<TRequest, TReply>(string pipeName, PipeSecurity? security, Func<TRequest, TReply> answer,
        CancellationToken stop) where TRequest : class
    {
        var first = Open(pipeName, security);
        return Task.Run(() => AcceptAsync(first, pipeName, security, answer, stop));
    }

    /// <summary>
    /// Sends one request and reads the reply. Null when no server takes the connection or answers in time; only the
    /// caller's own cancellation throws.
    /// </summary>
    public static async Task<TReply?> SendAsync<TRequest, TReply>(string pipeName, TRequest request, CancellationToken ct)
        where TReply : class
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(ExchangeTimeout);
        try
        {
            await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(ConnectTimeout, limit.Token);
            await WriteAsync(pipe, request, limit.Token);
            return await ReadAsync<TReply>(pipe, limit.Token);
        }
        catch (Exception e) when (e is TimeoutException or IOException or UnauthorizedAccessException or JsonException
                                  || e is OperationCanceledException && !ct.IsCancellationRequested)
        {
            return null;
        }
    }

    private static NamedPipeServerStream Open(string pipeName, PipeSecurity? security) =>
        OperatingSystem.IsWindows()
            ? NamedPipeServerStreamAcl.Create(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security)
            : new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    private static async Task AcceptAsync<TRequest, TReply>(NamedPipeServerStream pipe, string pipeName,
        PipeSecurity? security, Func<TRequest, TReply> answer, CancellationToken stop) where TRequest : class
    {
        while (true)
        {
            try
            {
                await pipe.WaitForConnectionAsync(stop);
                var connected = pipe;
                _ = Task.Run(() => AnswerAsync(connected, answer, stop));
            }
            catch (OperationCanceledException)
            {
                await pipe.DisposeAsync();
                return;
            }
            catch (IOException)
            {
                // The client left before it was taken: this instance is done, the next one listens.
                await pipe.DisposeAsync();
            }

            pipe = Open(pipeName, security);
        }
    }

    private static async Task AnswerAsync<TRequest, TReply>(NamedPipeServerStream pipe, Func<TRequest, TReply> answer,
        CancellationToken stop) where TRequest : class
    {
        await using (pipe)
        {
            try
            {
                if (await ReadAsync<TRequest>(pipe, stop) is { } request)
                {
                    // The answer may block (a start waits up to a second for the run lock): a thread of its own
                    // keeps the pool free for the other clients.
                    var reply = await Task.Factory.StartNew(() => answer(request), stop,
                        TaskCreationOptions.LongRunning, TaskScheduler.Default);
                    await WriteAsync(pipe, reply, stop);
                    if (OperatingSystem.IsWindows())
                    {
                        pipe.WaitForPipeDrain();   // closing the server end first would drop an unread reply
                    }
                }
            }
            catch (Exception e) when (e is IOException or JsonException or OperationCanceledException)
            {
                // The client left or sent no request, or the server is stopping: nothing to answer.
            }
        }
    }

    private static async Task<T?> ReadAsync<T>(Stream pipe, CancellationToken ct) where T : class
    {
        using var reader = new StreamReader(pipe, Utf8, false, 4096, leaveOpen: true);
        var line = await reader.ReadLineAsync(ct);
        return line is null ? null : JsonSerializer.Deserialize<T>(line, Options);
    }

    private static async Task WriteAsync<T>(Stream pipe, T value, CancellationToken ct)
    {
        byte[] line = [.. JsonSerializer.SerializeToUtf8Bytes(value, Options), (byte)'\n'];
        await pipe.WriteAsync(line, ct);
        await pipe.FlushAsync(ct);
    }
}

/// <summary>
/// The server end of one of SelvaFen's pipes, what <see cref="ServicePipeServer"/> and <see cref="AgentStatusServer"/> share:
/// from <see cref="Start"/> until it is disposed it answers each request with what its handler returns, several clients at once.
/// </summary>
public abstract class JsonPipeServer<TRequest, TReply> : IAsyncDisposable where TRequest : class
{
    private readonly string _pipeName;
    private readonly PipeSecurity? _security;
    private readonly Func<TRequest, TReply> _answer;
    private readonly CancellationTokenSource _stop = new();
    private Task _serving = Task.CompletedTask;

    private protected JsonPipeServer(string pipeName, PipeSecurity? security, Func<TRequest, TReply> answer)
    {
        _pipeName = pipeName;
        _security = security;
        _answer = answer;
    }

    /// <summary>Opens the pipe and starts answering in the background.</summary>
    public void Start() => _serving = JsonPipe.Serve(_pipeName, _security, _answer, _stop.Token);

    /// <summary>Stops answering and closes the pipe.</summary>
    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync();
        await _serving.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
    }
}
