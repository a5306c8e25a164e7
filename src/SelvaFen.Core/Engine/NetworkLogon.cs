using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using SelvaFen.Core.Model;
using SelvaFen.Core.Storage;

namespace SelvaFen.Core.Engine;

/// <summary>
/// The account a destination share is reached with, when the task holds one for it: a logon
/// whose credentials serve network access only (LOGON32_LOGON_NEW_CREDENTIALS), so local work
/// keeps running as the program itself. Disk work for the share runs inside <see cref="Run{T}"/>.
/// </summary>
public sealed class NetworkLogon : IDisposable
{
    /// <summary>
    /// Type 9 is LOGON32_LOGON_NEW_CREDENTIALS. Provider 3 is LOGON32_PROVIDER_WINNT50, which is
    /// the provider that logon type needs.
    /// </summary>
    private const int LogonNewCredentials = 9;
    private const int ProviderWinNT50 = 3;

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool LogonUser(string user, string? domain, string password,
        int logonType, int provider, out SafeAccessTokenHandle token);

    private readonly SafeAccessTokenHandle _token;

    private NetworkLogon(SafeAccessTokenHandle token) => _token = token;

    /// <summary>
    /// The logon for a destination: null when no credential applies (none set, not a network
    /// path, or not Windows), so the work runs as the program itself. Throws
    /// <see cref="Win32Exception"/> when Windows refuses the logon.
    /// </summary>
    public static NetworkLogon? For(BackupTask task, BackupDestination? destination)
    {
        // These checks run before the credential is looked up, so no password is unprotected for a
        // local destination.
        if (!OperatingSystem.IsWindows() || destination is null || !IsNetworkPath(destination.Path)) return null;
        if (task.CredentialsFor(destination) is not { } credentials) return null;
        return LogOn(credentials.UserName, SecretProtector.Unprotect(credentials.ProtectedPassword));
    }

    /// <summary>A logon with a name and password as typed (Windows only). Throws
    /// <see cref="Win32Exception"/> when Windows refuses it.</summary>
    internal static NetworkLogon LogOn(string userName, string password)
    {
        var (user, domain) = Split(userName.Trim());
        if (!LogonUser(user, domain, password, LogonNewCredentials, ProviderWinNT50, out var token))
        {
            // Read before Dispose, since closing the handle could overwrite the last error.
            var error = Marshal.GetLastWin32Error();
            // The out handle is closed on failure as well, whatever it holds.
            token.Dispose();
            throw new Win32Exception(error);
        }
        return new NetworkLogon(token);
    }

    /// <summary>Runs the work under this logon.</summary>
    public T Run<T>(Func<T> work) => OperatingSystem.IsWindows()
        ? WindowsIdentity.RunImpersonated(_token, work)
        : work();

    public void Dispose() => _token.Dispose();

    /// <summary>A share (\\server\share) or a drive letter mapped to one.</summary>
    internal static bool IsNetworkPath(string path)
    {
        path = path.Trim();
        // Both slash styles count as a share, on any system.
        if (path.StartsWith(@"\\") || path.StartsWith("//")) return true;
        return OperatingSystem.IsWindows() && MappedDrives.ShareOf(path) is not null;
    }

    /// <summary>"DOMAIN\user" and "user@domain" as LogonUser takes them.</summary>
    private static (string User, string? Domain) Split(string userName)
    {
        var slash = userName.IndexOf('\\');
        return slash > 0 ? (userName[(slash + 1)..], userName[..slash]) : (userName, null);
    }
}
