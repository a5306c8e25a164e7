using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace SelvaFen.Core.Service;

/// <summary>
/// The service's end of the tray agent's pipe: answers every request with the <see cref="AgentStatus"/> built at that
/// moment, several agents at once.
/// </summary>
public sealed class AgentStatusServer : JsonPipeServer<ServiceRequest, AgentStatus>
{
    public AgentStatusServer(string pipeName, PipeSecurity? security, Func<AgentStatus> build)
        : base(pipeName, security, _ => build())
    {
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
}
