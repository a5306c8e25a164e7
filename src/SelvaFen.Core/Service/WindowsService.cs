using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Text;

namespace SelvaFen.Core.Service;

/// <summary>
/// Installs, removes and checks the "SelvaFen" Windows service, which runs the scheduled backups also while nobody
/// is signed in, and those started from the window.
/// </summary>
public static class WindowsService
{
    /// <summary>
    /// Used by Start and Stop; TryStart waits only 15 seconds.
    /// </summary>
    private static readonly TimeSpan WaitLimit = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The service at a glance. Asking the control manager on its own cannot tell "the program file is gone" (its status
    /// then is not "installed", but indistinguishable from a service that was never registered) nor "turned off".
    /// </summary>
    public static ServiceDetails Details()
    {
        var state = Query();
        if (state == ServiceState.NotInstalled)
        {
            return new ServiceDetails(state, null, null);
        }

        string? path = null;
        string? mode = null;
        try
        {
            // The registry holds the program path and start type; a missing key leaves both null.
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\SelvaFen");
            // Install stores the path in quotes, so they are stripped here: "C:\A B\x.exe" with
            // its quotes gives C:\A B\x.exe.
            path = (key?.GetValue("ImagePath") as string)?.Trim().Trim('"');
            // -1 when the value is missing or not a DWORD, which maps to a null mode.
            var start = key?.GetValue("Start") is int s ? s : -1;   // 2 automatic, 3 manual, 4 disabled
            // Only read for automatic start (2).
            var delayed = key?.GetValue("DelayedAutostart") is int d && d == 1;
            mode = start switch {
                2 => delayed ? "AutomaticDelayed" : "Automatic",
                3 => "Manual",
                4 => "Disabled",
                _ => null
            };
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
        }

        // If the registry cannot be read, mode and path are null but the state is still reported.
        return new ServiceDetails(state, mode, path);
    }

    /// <summary>Returns null if it worked, otherwise a message.</summary>
    public static string? Install(string exePath)
    {
        // Checked first so that no service gets registered whose program cannot start.
        if (!File.Exists(exePath))
        {
            return new FileNotFoundException(null, exePath).Message;
        }

        // sc.exe wants "binPath=" and its value as separate arguments; the quotes keep a path with
        // spaces whole.
        var error = Sc("create", "SelvaFen",
            "binPath=", "\"" + exePath + "\"",
            "start=", "delayed-auto",
            "DisplayName=", "SelvaFen");
        if (error is not null)
        {
            return error;
        }

        // The service already exists, so errors from these two calls are not reported.
        Sc("description", "SelvaFen",
            "Runs the SelvaFen backups: scheduled ones also with nobody signed in, and those started from the SelvaFen window.");
        // Restart after 60000 ms on the first and second failure, then nothing; the failure count
        // resets after 86400 seconds.
        Sc("failure", "SelvaFen", "reset=", "86400", "actions=",
            "restart/60000/restart/60000/none/0");
        return Start();
    }

    public static string? Uninstall()
    {
        var stopped = Stop();
        // A Stop error counts only if the service is still not stopped afterwards.
        if (stopped is not null && Query() != ServiceState.Stopped)
        {
            return stopped;
        }

        return Sc("delete", "SelvaFen");
    }

    public static string? Start() => Control(c =>
    {
        if (c.Status != ServiceControllerStatus.Running)
        {
            // In a pending state nothing is sent; it only waits.
            if (c.Status == ServiceControllerStatus.Stopped)
            {
                c.Start();
            }

            c.WaitForStatus(ServiceControllerStatus.Running, WaitLimit);
        }
    });

    public static string? Stop() => Control(c =>
    {
        if (c.Status != ServiceControllerStatus.Stopped)
        {
            // If the service cannot take a stop right now, it is only waited for.
            if (c.CanStop)
            {
                c.Stop();
            }

            c.WaitForStatus(ServiceControllerStatus.Stopped, WaitLimit);
        }
    });

    /// <summary>Stop, then start again, so "Restart" really bounces a service that is busy; Start alone leaves a running one alone.</summary>
    public static string? Restart() => Stop() ?? Start();

    private static string? Control(Action<ServiceController> action)
    {
        try
        {
            using var c = new ServiceController("SelvaFen");
            action(c);
            return null;
        }
        catch (Exception e) when (e is InvalidOperationException or System.ServiceProcess.TimeoutException or Win32Exception)
        {
            // The inner exception carries the system error text when there is one.
            return e.InnerException?.Message ?? e.Message;
        }
    }

    /// <summary>sc.exe, with its output read in the encoding Windows reports in (its messages are system error texts).</summary>
    private static string? Sc(params string[] args)
    {
        // Without this provider .NET knows no OEM code pages and GetEncoding throws.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var encoding = Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
        var psi = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "sc.exe"))
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
            RedirectStandardError = true, StandardOutputEncoding = encoding, StandardErrorEncoding = encoding
        };
        foreach (var a in args)
        {
            psi.ArgumentList.Add(a);
        }

        try
        {
            using var p = Process.Start(psi)!;
            // Both streams form the message, whichever one sc.exe wrote to.
            var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode == 0 ? null : output.Trim();
        }
        catch (Win32Exception e)
        {
            return e.Message;
        }
    }

    public static ServiceState Query()
    {
        try
        {
            using var c = new ServiceController("SelvaFen");
            // Paused and any other status count as Stopped.
            return c.Status switch {
                ServiceControllerStatus.Running => ServiceState.Running,
                ServiceControllerStatus.StartPending or ServiceControllerStatus.ContinuePending => ServiceState.Starting,
                ServiceControllerStatus.StopPending or ServiceControllerStatus.PausePending => ServiceState.Stopping,
                _ => ServiceState.Stopped
            };
        }
        catch (InvalidOperationException)
        {
            // Every InvalidOperationException, not just an unknown service name, reads as
            // NotInstalled.
            return ServiceState.NotInstalled;
        }
    }

    /// <summary>Start the service (from the window). Returns true if it is running afterwards.</summary>
    public static bool TryStart()
    {
        try
        {
            using var c = new ServiceController("SelvaFen");
            if (c.Status == ServiceControllerStatus.Stopped)
            {
                c.Start();
            }

            c.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
            return true;
        }
        catch (Exception e) when (e is InvalidOperationException or System.ServiceProcess.TimeoutException or Win32Exception)
        {
            return false;
        }
    }
}
