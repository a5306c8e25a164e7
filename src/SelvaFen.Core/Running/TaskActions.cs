using System.Diagnostics;
using System.Globalization;
using System.Text;
using SelvaFen.Core.Model;
using SelvaFen.Core.Resources;

using System.ServiceProcess;
using System.ComponentModel;

namespace SelvaFen.Core.Running;

/// <summary>
/// The "Then" of a rule, done to the machine after a task has run.
///
/// The outcome mirrors <see cref="SelvaFen.Core.Backup.BackupRun"/>: one task's mistake — a
/// program that will not start, a service that exits with an error — is that task's failure
/// and is never raised. Cancellation is different: it is the user (or the application) asking
/// to stop, so it propagates and <see cref="TaskStatus.Interrupted"/> is written by the caller,
/// exactly as for an interrupted backup.
/// </summary>
public static class TaskActions
{
    /// <summary>
    /// How much of a program's own output is kept. A chatty .bat that finishes three hours in
    /// cannot be allowed to grow the process, and the tail is what says why it failed.
    /// </summary>
    private const int OutputLimit = 2000;

    /// <summary>
    /// How long the output streams get to close once the program has exited.
    /// </summary>
    private static readonly TimeSpan OutputGrace = TimeSpan.FromSeconds(2);

    static TaskActions()
    {
        // Output captured from a command is in the console code page (OEM 866 on
        // Russian Windows), which needs the code-page encodings.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public static string Describe(TaskAction action) => action.Kind switch
    {
        TaskActionKind.RunProgram => string.IsNullOrWhiteSpace(action.Arguments)
            ? string.Format(Texts.ActionText_RunProgram, action.Target)
            : string.Format(Texts.ActionText_RunProgram, action.Target + " " + action.Arguments),
        TaskActionKind.StopService => string.Format(Texts.ActionText_StopService, action.Target),
        TaskActionKind.StartService => string.Format(Texts.ActionText_StartService, action.Target),
        TaskActionKind.CloseProgram => string.Format(Texts.ActionText_CloseProgram, action.Target),
        TaskActionKind.Shutdown => Texts.ActionText_Shutdown,
        TaskActionKind.Restart => Texts.ActionText_Restart,
        TaskActionKind.Sleep => Texts.ActionText_Sleep,
        TaskActionKind.Hibernate => Texts.ActionText_Hibernate,
        _ => action.Kind.ToString()
    };

    /// <param name="stopped">
    /// The services this rule has stopped and not yet started again. Must be the same instance
    /// on both sides of a run, which is why it is given rather than built here.
    /// </param>
    public static async Task<ActionOutcome> RunAsync(TaskAction action, CancellationToken ct,
        StoppedServices? stopped = null)
    {
        try
        {
            // Kinds not listed here, including the power actions that Describe knows, come back as
            // a failure with no detail and nothing is done.
            return action.Kind switch
            {
                TaskActionKind.RunProgram => await RunProgramAsync(action, ct),
                TaskActionKind.StopService => await StopServiceAsync(action, stopped, ct),
                TaskActionKind.StartService => await StartServiceAsync(action, stopped, ct),
                TaskActionKind.CloseProgram => await CloseProgramAsync(action, ct),
                _ => new ActionOutcome(false, null)
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception e)
        {
            return new ActionOutcome(false, e.Message);
        }
    }

    /// <summary>
    /// The cast truncates, so a 90-second timeout is reported as 1 minute and anything under a
    /// minute as 0.
    /// </summary>
    private static string Minutes(TaskAction action) =>
        ((int)action.Timeout().TotalMinutes).ToString(CultureInfo.CurrentCulture);

    private static async Task<ActionOutcome> RunProgramAsync(TaskAction action, CancellationToken ct)
    {
        // Surrounding quotes and environment variables such as %ProgramFiles% are accepted, so a
        // path pasted with quotes still resolves.
        var program = Environment.ExpandEnvironmentVariables(action.Target.Trim().Trim('"'));
        if (program.Length == 0 || !File.Exists(program))
        {
            return new ActionOutcome(false, Texts.ActionDetail_ProgramNotFound);
        }

        var info = StartInfo(program, action.Arguments.Trim());
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        info.RedirectStandardInput = true;
        // The code-page encodings registered in the static constructor are what make the OEM page
        // available here.
        var encoding = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
        info.StandardOutputEncoding = encoding;
        info.StandardErrorEncoding = encoding;
        // Relative paths inside the program or script resolve against its own folder, not this
        // process's.
        info.WorkingDirectory = Path.GetDirectoryName(program) ?? "";
        var output = new OutputTail(OutputLimit);
        using var process = new Process { StartInfo = info, EnableRaisingEvents = true };

        // Events are registered before Start. Each one is turned into a task and awaited
        // rather than waited on synchronously, so there is no call to block on, and a program
        // that outlives its timeout is killed instead of holding the run.
        var exited = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var outputEnded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var errorEnded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        process.Exited += (_, _) => exited.TrySetResult();
        process.OutputDataReceived += (_, e) => End(outputEnded, e.Data, output);
        process.ErrorDataReceived += (_, e) => End(errorEnded, e.Data, output);

        process.Start();

        // A .bat or .cmd that reads its input gets an immediate end-of-file instead of the
        // console waiting for input that is never typed.
        process.StandardInput.Close();
        // Reading starts after input is closed; the handlers registered above collect both streams
        // into the same tail.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // Timeout and outer cancellation share the one mechanism, so a hung program is killed
        // rather than leaving the wait below able to outlast what the caller asked for.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(action.Timeout());
        try
        {
            await exited.Task.WaitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            Kill(process);
            // Both the timeout and the outer token end up here. If the caller cancelled, the kill
            // still happens first, then the cancellation is raised; otherwise it was the timeout,
            // which fails the task.
            ct.ThrowIfCancellationRequested();
            return new ActionOutcome(false, Join(string.Format(Texts.ActionDetail_TimedOut, Minutes(action)), output.Text));
        }

        // A program may leave a child running that keeps the side it inherited open; after the
        // exit, a short grace is enough for whatever output has already been written.
        await Task.WhenAny(
            Task.WhenAll(outputEnded.Task, errorEnded.Task),
            Task.Delay(OutputGrace, CancellationToken.None));

        var detail = string.Format(Texts.ActionDetail_ExitCode, process.ExitCode);
        return new ActionOutcome(process.ExitCode == 0, Join(detail, output.Text));
    }

    /// <summary>Closes one stream's collector; null is the end of that stream.</summary>
    private static void End(TaskCompletionSource ended, string? line, OutputTail output)
    {
        if (line is null)
        {
            ended.TrySetResult();
        }
        else
        {
            output.Add(line);
        }
    }

    /// <summary>
    /// Scripts are not executables: CreateProcess will not start a .bat, and a .ps1 cannot be
    /// started as it is either. They are routed through their own interpreter; anything else
    /// is started as it is.
    /// </summary>
    private static ProcessStartInfo StartInfo(string path, string arguments)
    {
        // The comparison is lower-cased, so .BAT and .Cmd take the same route.
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".bat" or ".cmd":
                {
                    var comSpec = Environment.GetEnvironmentVariable("ComSpec")
                                  ?? Path.Combine(Environment.SystemDirectory, "cmd.exe");
                    // cmd strips the outer pair of quotes after /c, which leaves the quoted path
                    // and the arguments intact. /d skips any AutoRun commands registered for cmd.
                    return new ProcessStartInfo(comSpec, $"/d /c \"\"{path}\" {arguments}\"");
                }
            case ".ps1":
                {
                    var powershell = Path.Combine(Environment.SystemDirectory,
                        "WindowsPowerShell\\v1.0\\powershell.exe");
                    // Bypass lets the script run whatever the machine's execution policy is.
                    // NonInteractive makes a prompt fail instead of waiting for input that never
                    // comes.
                    return new ProcessStartInfo(powershell,
                        $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{path}\" {arguments}");
                }
            default:
                return new ProcessStartInfo(path, arguments);
        }
    }

    /// <summary>
    /// Ends the process and its whole tree. A rule that gave up waiting must not leave a
    /// program running behind it.
    /// </summary>
    private static void Kill(Process process)
    {
        try
        {
            process.Kill(true);
            // The wait is bounded at five seconds. The catch covers a process that has already
            // exited or cannot be ended.
            process.WaitForExit(5000);
        }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception) { }
    }

    private static string Join(string first, string second) =>
        second.Length == 0 ? first : first + Environment.NewLine + second;

    /// <summary>
    /// Captures what the program writes. Kept in a buffer rather than logged line by line: a
    /// runaway tool printing once a second for three hours is still one stored value.
    /// </summary>
    private sealed class OutputTail
    {
        private readonly int _limit;
        private readonly StringBuilder _text;

        public OutputTail(int limit)
        {
            _limit = limit;
            _text = new StringBuilder();
        }

        public void Add(string? line)
        {
            if (line is null)
            {
                return;
            }

            lock (_text)
            {
                _text.AppendLine(line);
                // Trimmed regardless of how quickly lines arrive, so the buffer stays a tail.
                if (_text.Length > _limit * 2)
                {
                    // Trimming happens only once the buffer passes twice the limit and cuts it
                    // back to the last limit characters. With 2000, a buffer that reaches 4001
                    // characters drops to 2000, so the cost of Remove is spread out.
                    _text.Remove(0, _text.Length - _limit);
                }
            }
        }

        public string Text
        {
            get
            {
                lock (_text)
                {
                    var text = _text.ToString().Trim();
                    // Only the last limit characters are returned, with "…" in front when anything
                    // was cut. A 2500-character capture comes back as "…" plus its final 2000.
                    return text.Length <= _limit
                        ? text
                        : "…" + text[^_limit..];
                }
            }
        }
    }

    /// <summary>
    /// The Windows control-manager name of this application's own service. It is a deployment
    /// contract and is deliberately fixed.
    /// </summary>
    public const string OwnServiceName = "SelvaFen";

    /// <summary>
    /// Status changes are noticed up to half a second late.
    /// </summary>
    private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(500);

    private static ServiceController? OpenService(string name)
    {
        var service = new ServiceController(name);
        try
        {
            // ServiceController is lazy: the constructor succeeds for a service that does
            // not exist and the failure surfaces only on first use.
            _ = service.Status;
            return service;
        }
        catch (InvalidOperationException)
        {
            service.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Stops a Windows service together with the services that depend on it.
    ///
    /// The waits are bounded by <see cref="TaskAction.Timeout"/> rather than with Sleep, so a
    /// service that refuses to stop fails the task instead of hanging the run.
    /// </summary>
    private static async Task<ActionOutcome> StopServiceAsync(TaskAction action,
        StoppedServices? stopped, CancellationToken ct)
    {
        var name = action.Target.Trim();
        if (string.Equals(name, OwnServiceName, StringComparison.OrdinalIgnoreCase))
        {
            // Stopping its own service would leave the backups it exists to make switched off.
            return new ActionOutcome(false, Texts.ActionDetail_OwnService);
        }

        using var service = OpenService(name);
        if (service is null)
        {
            return new ActionOutcome(false, Texts.ActionDetail_ServiceNotFound);
        }

        if (service.Status == ServiceControllerStatus.Stopped)
        {
            // Nothing to record: a service that was not running when this ran will not be
            // running again afterwards, and starting it then would undo a choice made outside
            // the application.
            return new ActionOutcome(true, Texts.ActionDetail_ServiceWasStopped);
        }

        // One deadline covers every wait in this action, so the timeout is the total, not a limit
        // per step.
        var deadline = DateTime.UtcNow + action.Timeout();
        if (service.Status == ServiceControllerStatus.StartPending)
        {
            // The result of this wait is not checked; the stop below follows either way.
            await WaitForAsync(service, ServiceControllerStatus.Running, deadline, ct);
        }

        // Dependents are found before Stop(), which stops them along with this service, so
        // they can be started again afterwards.
        var dependents = RunningDependents(service);

        // A stop already under way is not requested again; the wait below still applies to it.
        if (service.Status != ServiceControllerStatus.StopPending)
        {
            service.Stop(true);
        }

        // Recorded before the wait, so dependents are remembered even when this stop then times
        // out.
        stopped?.Record(service.ServiceName, dependents);

        var also = dependents.Count == 0
            ? null
            : string.Format(Texts.ActionDetail_AlsoStopped, string.Join(", ", dependents));

        var finished = await WaitForAsync(service, ServiceControllerStatus.Stopped, deadline, ct);
        return finished
            ? new ActionOutcome(true, also)
            : new ActionOutcome(false, JoinLines(
                string.Format(Texts.ActionDetail_ServiceTimedOut, Minutes(action)), also));
    }

    /// <summary>
    /// Starts a service, then the dependents that the rule's own stop stopped along with it.
    /// </summary>
    private static async Task<ActionOutcome> StartServiceAsync(TaskAction action,
        StoppedServices? stopped, CancellationToken ct)
    {
        using var service = OpenService(action.Target.Trim());
        if (service is null)
        {
            return new ActionOutcome(false, Texts.ActionDetail_ServiceNotFound);
        }

        var deadline = DateTime.UtcNow + action.Timeout();

        // Already running: nothing to do, and not something to report as a failure.
        string? detail = null;
        // A service that is already running still goes on to start the dependents recorded for it.
        if (service.Status == ServiceControllerStatus.Running)
        {
            detail = Texts.ActionDetail_ServiceWasRunning;
        }
        else
        {
            // Start is only issued once a pending stop has finished.
            if (service.Status == ServiceControllerStatus.StopPending)
            {
                await WaitForAsync(service, ServiceControllerStatus.Stopped, deadline, ct);
            }

            if (service.Status != ServiceControllerStatus.StartPending)
            {
                service.Start();
            }

            var started = await WaitForAsync(service, ServiceControllerStatus.Running, deadline, ct);
            if (!started)
            {
                return new ActionOutcome(false,
                    string.Format(Texts.ActionDetail_ServiceTimedOut, Minutes(action)));
            }
        }

        var alsoStarted = new List<string>();
        var failed = new List<string>();
        // Without a shared record, no dependents are started.
        foreach (var dependent in stopped?.Take(service.ServiceName) ?? new List<string>())
        {
            // Dependents share the main service's deadline, not a fresh timeout each.
            var error = await StartDependentAsync(dependent, deadline, ct);
            if (error is not null)
            {
                failed.Add(string.Format(Texts.ActionDetail_DependentNotStarted, dependent, error));
            }
            else
            {
                alsoStarted.Add(dependent);
            }
        }

        if (alsoStarted.Count > 0)
        {
            detail = JoinLines(detail,
                string.Format(Texts.ActionDetail_AlsoStarted, string.Join(", ", alsoStarted)));
        }

        foreach (var failure in failed)
        {
            detail = JoinLines(detail, failure);
        }

        // Success requires every recorded dependent to have started; the main service having
        // already been running is not a failure.
        return new ActionOutcome(failed.Count == 0, detail);
    }

    /// <summary>
    /// Starts one dependent service and waits for it to be running. Returns null on success,
    /// otherwise why it did not start.
    /// </summary>
    private static async Task<string?> StartDependentAsync(string name,
        DateTime deadline, CancellationToken ct)
    {
        try
        {
            using var dependent = OpenService(name);
            if (dependent is null)
            {
                return Texts.ActionDetail_ServiceNotFound;
            }

            if (dependent.Status == ServiceControllerStatus.Running)
            {
                return null;
            }

            if (dependent.Status != ServiceControllerStatus.StartPending)
            {
                dependent.Start();
            }

            return await WaitForAsync(dependent, ServiceControllerStatus.Running, deadline, ct)
                ? null
                : Texts.ActionDetail_DependentTimedOut;
        }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception)
        {
            // ServiceController wraps the system error in an InvalidOperationException, and the
            // inner message carries the system's reason.
            return e.InnerException?.Message ?? e.Message;
        }
    }

    /// <summary>
    /// Everything that currently depends on this service and is not stopped, depth-first —
    /// dependents of dependents.
    /// </summary>
    internal static List<string> RunningDependents(ServiceController service)
    {
        var running = new List<string>();
        // Case-insensitive, like service names, so a service reached through two paths is visited
        // once and a cycle cannot recurse forever.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Visit(ServiceController service)
        {
            // DependentServices makes new controllers on every call, so each is disposed here.
            foreach (var dependent in service.DependentServices)
            {
                using (dependent)
                {
                    if (!seen.Add(dependent.ServiceName))
                    {
                        continue;
                    }

                    // A stopped dependent is not listed, but its own dependents are still visited
                    // below.
                    if (dependent.Status != ServiceControllerStatus.Stopped)
                    {
                        running.Add(dependent.ServiceName);
                    }

                    Visit(dependent);
                }
            }
        }

        Visit(service);
        return running;
    }

    /// <summary>False when the deadline passes first — a service stuck in a pending state.</summary>
    private static async Task<bool> WaitForAsync(ServiceController service,
        ServiceControllerStatus wanted, DateTime deadline, CancellationToken ct)
    {
        do
        {
            // The delay comes before the check, so the status is always refreshed at least once,
            // even when the deadline has already passed. A dependent started late in the run still
            // gets one look.
            await Task.Delay(Poll, ct);
            // Status is cached by the controller and only changes after Refresh.
            service.Refresh();
            if (service.Status == wanted)
            {
                return true;
            }
        }
        while (DateTime.UtcNow <= deadline);
        return false;
    }

    private static string? JoinLines(string? first, string? second) =>
        first is null ? second : second is null ? first : first + Environment.NewLine + second;

    /// <summary>
    /// Ends a user program, giving it the chance to close gracefully before anything harsher.
    /// </summary>
    /// <remarks>
    /// A graceful close asks the program's window to close; a window does not have to close on
    /// a request, so the exit is waited for, and only when the action allows it is the program
    /// then ended by force.
    /// </remarks>
    private static async Task<ActionOutcome> CloseProgramAsync(TaskAction action, CancellationToken ct)
    {
        // GetProcessesByName takes the name without ".exe", so only the file name without its
        // extension is kept.
        var name = Path.GetFileNameWithoutExtension(action.Target.Trim().Trim('"'));
        if (name.Length == 0)
        {
            return new ActionOutcome(false, Texts.ActionDetail_ProgramNotFound);
        }

        var open = Process.GetProcessesByName(name);
        try
        {
            return await CloseAsync(action, name, open, ct);
        }
        finally
        {
            foreach (var process in open)
            {
                process.Dispose();
            }
        }
    }

    private static async Task<ActionOutcome> CloseAsync(TaskAction action, string name, Process[] open, CancellationToken ct)
    {
        if (open.Length == 0)
        {
            // "Was not open" is not a failure to report.
            return new ActionOutcome(true, Texts.ActionDetail_NotOpen);
        }

        // Graceful close: the equivalent of the close button, sent in each session the
        // program runs in.
        foreach (var session in open.Select(p => p.SessionId).Distinct())
        {
            UserSessions.RunHidden(session, Path.Combine(Environment.SystemDirectory, "taskkill.exe"),
                $"/im \"{name}.exe\"");
        }

        var deadline = DateTime.UtcNow + action.Timeout();
        // Only the processes found at the start are watched. An instance opened during the wait is
        // not counted.
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(Poll, ct);
            if (open.All(HasExited))
            {
                return new ActionOutcome(true, null);
            }
        }

        if (!action.Force)
        {
            return new ActionOutcome(false, string.Format(Texts.ActionDetail_StillOpen, Minutes(action)));
        }

        // Kill ends the whole tree and waits up to five seconds for each process.
        foreach (var process in open.Where(p => !HasExited(p)))
        {
            Kill(process);
        }
        // Checked again after the kill, since Kill swallows the errors of a process it could not
        // end.
        return open.All(HasExited)
            ? new ActionOutcome(true, Texts.ActionDetail_ClosedForcibly)
            : new ActionOutcome(false, string.Format(Texts.ActionDetail_StillOpen, Minutes(action)));
    }

    /// <summary>
    /// HasExited throws for a process that cannot be opened with the needed access; such a
    /// process is then looked up by its id instead.
    /// </summary>
    private static bool HasExited(Process process)
    {
        try
        {
            return process.HasExited;
        }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception)
        {
            try
            {
                // GetProcessById throws ArgumentException when no process has that id. An id that
                // has been reused by another process counts as still open.
                using var reopened = Process.GetProcessById(process.Id);
                return false;
            }
            catch (ArgumentException)
            {
                return true;
            }
        }
    }
}
