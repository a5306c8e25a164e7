/*
 * Runs a background host either as a Windows service or, when "--console" is among the arguments,
 * as a console process that stops on Enter. Both paths build a ServiceHost from a data folder, a
 * pipe name and default pipe security, start it, and later stop it with a bounded wait. The
 * service form also passes system resume events to the host.
 */
using SelvaFen.Core.Service;
using SelvaFen.Core.Storage;

namespace SelvaFen.Service;

internal static class Program
{
    private static int Main(string[] args)
    {
        // The match ignores case, so "--CONSOLE" also selects console mode.
        if (args.Contains("--console", StringComparer.OrdinalIgnoreCase))
        {
            return RunInConsole();
        }

        System.ServiceProcess.ServiceBase.Run(new SelvaFenWindowsService());
        return 0;
    }

    private static int RunInConsole()
    {
        var paths = SelvaFenPaths.FromEnvironment();
        Console.WriteLine($"SelvaFen service in console mode. Data: {paths.Folder}");
        Console.WriteLine("Press Enter to stop.");
        var host = new ServiceHost(
            paths,
            ServiceNames.PipeFor(paths),
            ServicePipeServer.DefaultSecurity(),
            secureFolder: paths.IsDefault,
            useWakeTimer: true);
        host.Start();
        // With redirected input, ReadLine would return at once at end of input, so the process
        // sleeps forever and never reaches the stop call.
        if (Console.IsInputRedirected)
        {
            Thread.Sleep(Timeout.Infinite);
        }

        Console.ReadLine();
        host.StopAsync(TimeSpan.FromSeconds(25)).GetAwaiter().GetResult();
        return 0;
    }
}

internal sealed class SelvaFenWindowsService : System.ServiceProcess.ServiceBase
{
    private static readonly TimeSpan StopWait = TimeSpan.FromSeconds(15);
    private ServiceHost? _host;

    public SelvaFenWindowsService()
    {
        ServiceName = "SelvaFen";
        CanStop = true;
        CanShutdown = true;
        CanHandlePowerEvent = true;
        AutoLog = false;
    }

    protected override void OnStart(string[] args)
    {
        var paths = new SelvaFenPaths(SelvaFenPaths.DefaultFolder);
        _host = new ServiceHost(
            paths,
            "SelvaFen.Service.v1",
            ServicePipeServer.DefaultSecurity(),
            secureFolder: true,
            useWakeTimer: true);
        _host.Start();
    }

    protected override void OnStop()
    {
        Stop(StopWait);
    }

    protected override void OnShutdown()
    {
        Stop(StopWait);
    }

    private void Stop(TimeSpan wait)
    {
        try
        {
            // Asks for the stop wait plus five seconds, e.g. 15 s becomes 20000 ms; if this
            // throws, stopping still goes ahead.
            RequestAdditionalTime((int)(wait.TotalMilliseconds + 5_000));
        }
        catch (InvalidOperationException)
        {
        }

        _host?.StopAsync(wait).GetAwaiter().GetResult();
        // Clearing the host makes a later Stop, such as OnShutdown after OnStop, do nothing.
        _host = null;
    }

    protected override bool OnPowerEvent(System.ServiceProcess.PowerBroadcastStatus powerStatus)
    {
        if (powerStatus is System.ServiceProcess.PowerBroadcastStatus.ResumeAutomatic
            or System.ServiceProcess.PowerBroadcastStatus.ResumeSuspend)
        {
            _host?.Resumed();
        }

        // Returns true for every power event, including ones it ignores.
        return true;
    }
}
