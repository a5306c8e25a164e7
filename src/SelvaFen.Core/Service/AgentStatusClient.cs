namespace SelvaFen.Core.Service;

/// <summary>
/// The tray agent's end of the status pipe (<see cref="ServiceNames.AgentPipeFor"/>).
/// </summary>
public sealed class AgentStatusClient
{
    private readonly string _pipeName;

    public AgentStatusClient(string pipeName) => _pipeName = pipeName;

    /// <summary>The service's status now; null when no service answers within a short time.</summary>
    public Task<AgentStatus?> GetAsync(CancellationToken ct = default) =>
        JsonPipe.SendAsync<ServiceRequest, AgentStatus>(_pipeName, new ServiceRequest { Op = ServiceOp.Status }, ct);
}
