using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace SelvaFen.Core.Storage;

/// What mapped drives resolve to, so that a network share written with a drive letter can be recognised
/// as the same place as one written as a server UNC path. Only resolves what the machine already knows.
public static class MappedDrives
{
    [DllImport("mpr.dll", EntryPoint = "WNetGetConnectionW", CharSet = CharSet.Unicode)]
    private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);

    /// The server share a drive-letter path is mapped to; empty for a network drive whose share can't be
    /// found; null for any other path.
    public static string? ShareOf(string path)
    {
        // Only drive-letter forms qualify, including "Z:" and "Z:docs"; UNC and relative paths
        // give null.
        if (path.Length < 2 || path[1] != ':' || !char.IsAsciiLetter(path[0])) return null;
        var letter = char.ToUpperInvariant(path[0]);

        // Size goes in as the buffer capacity in characters. A nonzero result, or a remote name
        // that isn't UNC, falls through to the registry.
        var buffer = new StringBuilder(512);
        var size = buffer.Capacity;
        if (WNetGetConnection(letter + ":", buffer, ref size) == 0 &&
            buffer.ToString().StartsWith(@"\\", StringComparison.Ordinal))
            return buffer.ToString().TrimEnd('\\');

        // Persistent ("reconnect at logon") mappings are kept here even while disconnected.
        using (var key = Registry.CurrentUser.OpenSubKey(@$"Network\{letter}"))
            if (key?.GetValue("RemotePath") is string remote && remote.StartsWith(@"\\", StringComparison.Ordinal))
                return remote.TrimEnd('\\');

        try { return new DriveInfo(letter + ":").DriveType == DriveType.Network ? "" : null; }
        catch (ArgumentException) { return null; }
    }

    /// `path` with its drive letter replaced by `share`.
    public static string WithShare(string path, string share)
    {
        // "Z:\docs\a" with "\\srv\data" gives "\\srv\data\docs\a"; a bare "Z:" gives the share
        // alone.
        var rest = path.Length > 2 ? path[2..].TrimStart('\\') : "";
        return rest.Length == 0 ? share : share + @"\" + rest;
    }
}
