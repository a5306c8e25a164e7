using System.Security.Cryptography;
using System.Text;
using SelvaFen.Core.Storage;

namespace SelvaFen.Core.Service;

/// <summary>
/// The names of the pipes a service instance answers on. The service on the default data folder uses the fixed names;
/// an instance on any other folder (a test, a portable copy) gets names of its own, so it never answers the real window
/// or agent.
/// </summary>
public static class ServiceNames
{
    /// <summary>
    /// These two names serve the default data folder as they stand. Any other folder gets them with
    /// a dot and 16 hex digits appended, making 36 characters in all.
    /// </summary>
    private const string ServicePipe = "SelvaFen.Service.v1";
    private const string AgentPipe = "SelvaFen.Agent.v1";

    /// <summary>The pipe the window talks to the service on.</summary>
    public static string PipeFor(SelvaFenPaths paths) => NameFor(ServicePipe, paths);

    /// <summary>The pipe the tray agent reads the status from.</summary>
    public static string AgentPipeFor(SelvaFenPaths paths) => NameFor(AgentPipe, paths);

    /// <summary>
    /// Two instances on different folders never share a pipe name, so a test copy cannot answer the
    /// installed window or agent.
    /// </summary>
    private static string NameFor(string name, SelvaFenPaths paths)
    {
        if (paths.IsDefault)
        {
            return name;
        }

        return name + "." + FolderHash(paths);
    }

    /// <summary>The data folder as a name may hold it, for the pipes here and the window's session-wide names: 16 hex
    /// digits of the SHA-256 of the folder as SelvaFenPaths.IsDefault compares folders (full path, no trailing separator,
    /// any case).</summary>
    public static string FolderHash(SelvaFenPaths paths)
    {
        // Normalising here makes the same folder written with other case or a trailing slash give
        // the same hash. Changing it renames every non-default pipe.
        var folder = Path.GetFullPath(paths.Folder).TrimEnd('\\', '/').ToUpperInvariant();
        // Only the first 8 of the 32 hash bytes are kept, written as 16 upper-case hex digits.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(folder)), 0, 8);
    }
}
