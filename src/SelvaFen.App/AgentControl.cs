using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security;
using SelvaFen.Core.Service;

namespace SelvaFen.App;

/// <summary>Manages the Windows startup entry for the tray agent. The Core writes and reads the entry itself. If the
/// entry is turned on and its stored command points to a different agent path, <see cref="Apply"/> rewrites the entry
/// and starts the agent from the new path.</summary>
internal static class AgentControl
{
    private static string AgentExe => Path.Combine(AppContext.BaseDirectory, "SelvaFenAgent.exe");

    /// <summary>Tells whether the startup entry is on. Returns null when the app runs against a data path that is not
    /// the default one, because then it must not change the interactive user's autostart. Also returns null when the
    /// entry cannot be read.</summary>
    public static bool? IsOn()
    {
        if (!AppPaths.Data.IsDefault)
        {
            return null;
        }
        try
        {
            return AgentAutoStart.Read() is not null;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or SecurityException or IOException)
        {
            return null;
        }
    }

    /// <summary>Repairs a stored command that points to a different agent path. It never creates a new entry, and it
    /// leaves the entry alone when the agent binary is missing. Read and write errors are ignored.</summary>
    public static void RepairPath()
    {
        if (!AppPaths.Data.IsDefault)
        {
            return; // a non-default data path never writes the interactive autostart
        }
        try
        {
            var stored = AgentAutoStart.Read();
            // Only an existing entry with a different command is rewritten. A null read means the
            // entry is off and stays off.
            if (stored is not null && stored != AgentAutoStart.Command(AgentExe) && File.Exists(AgentExe))
            {
                AgentAutoStart.Set(AgentExe);
            }
        }
        catch (Exception e) when (e is UnauthorizedAccessException or SecurityException or IOException)
        {
            // best effort
        }
    }

    /// <summary>Writes the entry, or removes it when turned off. If turning it on changed the stored command, it starts
    /// the agent from the new path through explorer, so the agent does not run as a child of this process. Returns null
    /// on success, otherwise the error message.</summary>
    public static string? Apply(bool enabled)
    {
        if (!AppPaths.Data.IsDefault)
        {
            return null; // the offers were not shown either
        }
        try
        {
            if (!enabled)
            {
                AgentAutoStart.Remove();
                return null;
            }
            // Nothing happens when the binary is missing or the stored command already matches, so
            // the agent is started only when the command was just written or changed. A missing
            // entry reads as null, never equal to the command.
            if (!File.Exists(AgentExe) || AgentAutoStart.Read() == AgentAutoStart.Command(AgentExe))
            {
                return null;
            }
            AgentAutoStart.Set(AgentExe);
            // The quotes keep a path with spaces as one argument. Dispose releases only the
            // handle, and the agent keeps running.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + AgentExe + "\"") { UseShellExecute = true })?.Dispose();
            return null;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or SecurityException
            or IOException or Win32Exception)
        {
            // Win32Exception comes from Process.Start. By then the entry has already been written.
            return e.Message;
        }
    }
}
