namespace SelvaFen.Core.Service;

/// <summary>
/// The window's end of the service pipe. A reply of null means no service answered in time; the window then works on
/// its own.
/// </summary>
public sealed class ServiceClient : IDisposable
{
    private readonly string _pipeName;
    private readonly CancellationTokenSource _closed = new();

    public ServiceClient(string pipeName) => _pipeName = pipeName;

    /// <summary>Sends one request; null when no service answers within a short time, or once this client is disposed.
    /// Only <paramref name="ct"/> being cancelled throws.</summary>
    public async Task<ServiceResponse?> SendAsync(ServiceRequest request, CancellationToken ct = default)
    {
        using var both = CancellationTokenSource.CreateLinkedTokenSource(ct, _closed.Token);
        try
        {
            return await JsonPipe.SendAsync<ServiceRequest, ServiceResponse>(_pipeName, request, both.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>Ends the requests still waiting for a reply.</summary>
    public void Dispose() => _closed.Cancel();
}
