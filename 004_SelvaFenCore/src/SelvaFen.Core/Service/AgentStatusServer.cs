using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace SelvaFen.Core.Service;

/// <summary>
/// The service's end of the tray agent's pipe: answers every request with the <see cref="AgentStatus"/> built at that
/// moment, several agents at once.
/// </summary>
public sealed class AgentStatusServer : IAsyncDisposable
{
    private readonly string _pipeName;
    private readonly PipeSecurity? _security;
    private readonly Func<AgentStatus> _build;
    private readonly CancellationTokenSource _stop = new();
    private Task _serving = Task.CompletedTask;

    public AgentStatusServer(string pipeName, PipeSecurity? security, Func<AgentStatus> build)
    {
        _pipeName = pipeName;
        _security = security;
        _build = build;
    }

    /// <summary>The service's own accounts, and the signed-in user too: the agent runs unelevated in their session.
    /// Null off Windows.</summary>
    public static PipeSecurity? DefaultSecurity()
    {
        var security = JsonPipe.AdminSecurity();
        security?.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return security;
    }

    /// <summary>Opens the pipe and starts answering in the background.</summary>
    public void Start() =>
        _serving = JsonPipe.Serve<ServiceRequest, AgentStatus>(_pipeName, _security, _ => _build(), _stop.Token);

    /// <summary>Stops answering and closes the pipe.</summary>
    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync();
        await _serving.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
    }
}
