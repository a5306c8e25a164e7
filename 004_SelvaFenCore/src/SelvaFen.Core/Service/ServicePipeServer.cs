using System.IO.Pipes;

namespace SelvaFen.Core.Service;

/// <summary>
/// The service's end of the window's pipe: answers each request with what the handler returns, several clients at once.
/// </summary>
public sealed class ServicePipeServer : IAsyncDisposable
{
    private readonly string _pipeName;
    private readonly PipeSecurity? _security;
    private readonly Func<ServiceRequest, ServiceResponse> _handler;
    private readonly CancellationTokenSource _stop = new();
    private Task _serving = Task.CompletedTask;

    public ServicePipeServer(string pipeName, PipeSecurity? pipeSecurity, Func<ServiceRequest, ServiceResponse> handler)
    {
        _pipeName = pipeName;
        _security = pipeSecurity;
        _handler = handler;
    }

    /// <summary>Only SYSTEM and the Administrators may drive the service, as only they may change its data folder. Null
    /// off Windows.</summary>
    public static PipeSecurity? DefaultSecurity() => JsonPipe.AdminSecurity();

    /// <summary>Opens the pipe and starts answering in the background.</summary>
    public void Start() => _serving = JsonPipe.Serve(_pipeName, _security, _handler, _stop.Token);

    /// <summary>Stops answering and closes the pipe.</summary>
    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync();
        await _serving.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
    }
}
