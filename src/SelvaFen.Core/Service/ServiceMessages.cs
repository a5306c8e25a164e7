using SelvaFen.Core.Running;

namespace SelvaFen.Core.Service;

/// <summary>What the window asks the service for. Sent by name, so the order of the members can change.</summary>
public enum ServiceOp { Status, Start, StartSimulation, StartVerification, Cancel, ReloadTasks }

/// <summary>One request from the window to the service.</summary>
public sealed class ServiceRequest
{
    public ServiceOp Op { get; set; }

    /// <summary>The task to start, for the start operations.</summary>
    public Guid TaskId { get; set; }

    /// <summary>Whether <see cref="ServiceOp.Start"/> makes a full backup.</summary>
    public bool Full { get; set; }
}

/// <summary>The service's reply: the runner's status always, and the outcome of a start request.</summary>
public sealed class ServiceResponse
{
    /// <summary>Null for the operations that start nothing.</summary>
    public StartResult? Start { get; set; }

    public RunnerStatus? Status { get; set; }
}
