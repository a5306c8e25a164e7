using SelvaFen.Core.Model;

namespace SelvaFen.Core.Running;

/// <summary>Confirms and carries out the power step at the end of a run.</summary>
public interface IPowerControl
{
    /// <summary>Asks the signed-in user, who may keep the computer on; cancelling
    /// <paramref name="ct"/> cancels the step.</summary>
    Task<PowerDecision> ConfirmAsync(TaskActionKind kind, string taskName, AppSettings settings, CancellationToken ct);

    /// <summary>Shuts down, restarts, sleeps or hibernates; null on success, else what went wrong.</summary>
    string? Execute(TaskActionKind kind);
}
