using System.IO.Pipes;

namespace SelvaFen.Core.Service;

/// <summary>
/// The service's end of the window's pipe: answers each request with what the handler returns, several clients at once.
/// </summary>
public sealed class ServicePipeServer : JsonPipeServer<ServiceRequest, ServiceResponse>
{
    /// <summary>
    /// Every request goes to the one handler, which may be called for several clients at once.
    /// </summary>
    public ServicePipeServer(string pipeName, PipeSecurity? pipeSecurity, Func<ServiceRequest, ServiceResponse> handler)
        : base(pipeName, pipeSecurity, handler)
    {
    }

    /// <summary>Only SYSTEM and the Administrators may drive the service, as only they may change its data folder. Null
    /// off Windows.</summary>
    public static PipeSecurity? DefaultSecurity() => JsonPipe.AdminSecurity();
}
