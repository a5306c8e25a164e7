using System.ComponentModel;
using System.IO.Pipes;
using SelvaFen.Core.Engine;
using SelvaFen.Core.Reporting;
using SelvaFen.Core.Model;
using SelvaFen.Core.Running;
using SelvaFen.Core.Scheduling;
using SelvaFen.Core.Storage;

namespace SelvaFen.Core.Service;

/// <summary>
/// What the Windows service does: wakes up every 20 seconds, starts any backup that is due, answers the window over a pipe,
/// and arms a timer so a sleeping computer is woken up in time for a backup.
/// </summary>
public sealed partial class ServiceHost : IAsyncDisposable
{
    /// <summary>How often the service checks the schedule.</summary>
    public static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(20);

    public static readonly TimeSpan WakeLead = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan AgentDataLifetime = TimeSpan.FromSeconds(10);

    private const long MaxLogBytes = 1024 * 1024;
    private readonly BackupRunner _runner;
    private readonly ServicePipeServer _server;
    private readonly AgentStatusServer _agentServer;
    private readonly bool _secureFolder;
    private readonly bool _useWakeTimer;
    private readonly ScheduleClock _clock = new(DateTime.UtcNow);
    private readonly Lock _agentGate = new();
    private (IReadOnlyList<BackupTask> Tasks,
        IReadOnlyDictionary<Guid, RunSummary> Last,
        AppSettings Settings,
        IReadOnlyDictionary<Guid, DateTime> Successes) _agentData
        = ([], new Dictionary<Guid, RunSummary>(), new AppSettings(),
            new Dictionary<Guid, DateTime>());
    private DateTime _agentDataUtc = DateTime.MinValue;
    private long _agentDataFinished = -1;
    private System.Threading.Timer? _timer;
    private WakeTimer? _wake;
    private int _ticking;          // one tick at a time
    private volatile bool _stopping;

    // Logging has to run only from one thread at a time; the runs report start and end from their own.
    private readonly object _logGate = new();
    private DateTime _nextOverdueCheckUtc = DateTime.MinValue;
    private static readonly TimeSpan OverdueCheckInterval = TimeSpan.FromMinutes(10);
    private readonly CancellationTokenSource _overdueStop = new();
    private int _overdueSending;
    private DateTime _nextDigestCheckUtc = DateTime.MinValue;
    private static readonly TimeSpan DigestCheckInterval = TimeSpan.FromMinutes(1);
    private int _digestSending;

    /// <param name="secureFolder">Whether to lock down the data folder's permissions. The service does it; a user's own
    /// instance does not, so it cannot clobber the service's grants with its own stricter ones.</param>
    /// <param name="useWakeTimer">Whether this instance may arm the Windows wake timers. Only the service does: two
    /// instances would overwrite each other's, leaving the timer on whichever ran last.</param>
    public ServiceHost(SelvaFenPaths paths, string pipeName, PipeSecurity? pipeSecurity, bool secureFolder,
        bool useWakeTimer)
    {
        _secureFolder = secureFolder;
        _useWakeTimer = useWakeTimer;
        if (secureFolder)
        {
            DataFolderSecurity.Apply(paths.Folder);
        }

        _runner = new BackupRunner(paths);
        _runner.RunFinished += () => ThreadPool.QueueUserWorkItem(_ => Tick());  // to see the result right away
        _server = new ServicePipeServer(pipeName, pipeSecurity, Handle);
        _agentServer = new AgentStatusServer(ServiceNames.AgentPipeFor(paths), AgentStatusServer.DefaultSecurity(),
            BuildAgentStatus);
    }

    private AgentStatus BuildAgentStatus()
    {
        var status = _runner.GetStatus();
        using var gate = _agentGate.EnterScope();
        var now = DateTime.UtcNow;
        if (status.Finished != _agentDataFinished || now - _agentDataUtc > AgentDataLifetime)
        {
            try
            {
                var reader = new HistoryReader(_runner.Database);
                _agentData = (_runner.TaskStore.Load(), reader.GetLastRuns(),
                    new SettingsStore(_runner.Paths.Settings).Load(), reader.GetLastSuccesses());
                _agentDataFinished = status.Finished;
                _agentDataUtc = now;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException
                                          or Microsoft.Data.Sqlite.SqliteException)
            {
                // Keep the previous snapshot; the next request retries.
            }
        }

        var agentStatus = AgentStatusBuilder.Build(_agentData.Tasks, _agentData.Last, _agentData.Settings.Language,
            status.Current, DateTime.Now, _agentData.Successes);
        agentStatus.CheckForUpdates = _agentData.Settings.CheckForUpdates;
        agentStatus.SkippedUpdateVersion = _agentData.Settings.SkippedUpdateVersion;
        return agentStatus;
    }

    public BackupRunner Runner => _runner;

    /// <summary>The instant the wake timer is currently armed for (UTC), or null. For the service's own diagnostics.</summary>
    public DateTime? WakeUtc => _wake?.ArmedUtc;

    public void Start()
    {
        Log("Started" + (_secureFolder ? "" : " (data folder permissions left as they are)"));
        if (_useWakeTimer)
        {
            try
            {
                _wake = new WakeTimer();
            }
            catch (Win32Exception e)
            {
                Log($"Wake timer unavailable: {e.Message}");
            }
        }

        try
        {
            _runner.RecoverInterruptedRuns();
        }
        catch (Exception e)
        {
            Log($"Recovering interrupted runs failed: {e.Message}");
        }

        _server.Start();
        _agentServer.Start();
        _timer = new System.Threading.Timer(_ => Tick(), null, TimeSpan.Zero, TickInterval);
    }

    /// <summary>
    /// The PC resumed: look for what is due now, immediately.
    /// </summary>
    public void Resumed() => ThreadPool.QueueUserWorkItem(_ => Tick());

    private ServiceResponse Handle(ServiceRequest request)
    {
        switch (request.Op)
        {
            case ServiceOp.Start: {
                var result = _stopping ? Running.StartResult.Busy : _runner.Start(request.TaskId, request.Full);
                Log($"Run requested by the window: {request.TaskId} → {result}");
                return new ServiceResponse { Start = result, Status = _runner.GetStatus() };
            }
            case ServiceOp.StartSimulation: {
                var result = _stopping ? Running.StartResult.Busy : _runner.Start(request.TaskId, false, true);
                Log($"Simulated run requested by the window: {request.TaskId} → {result}");
                return new ServiceResponse { Start = result, Status = _runner.GetStatus() };
            }
            case ServiceOp.StartVerification: {
                var result = _stopping
                    ? Running.StartResult.Busy
                    : _runner.Start(request.TaskId, false, false, true);
                Log($"Verification requested by the window: {request.TaskId} → {result}");
                return new ServiceResponse { Start = result, Status = _runner.GetStatus() };
            }
            case ServiceOp.Cancel:
                _runner.Cancel();
                break;
            case ServiceOp.ReloadTasks:
                ThreadPool.QueueUserWorkItem(_ => Tick());   // so a new schedule is taken into account now, and the wake timer too
                break;
        }

        return new ServiceResponse { Status = _runner.GetStatus() };
    }

    /// <summary>One pass: start whatever is due (counted from when we have been watching since its instant), then keep the wake timer pointed at the next one.</summary>
    public void Tick()
    {
        if (Interlocked.Exchange(ref _ticking, 1) == 1)
        {
            return;
        }

        try
        {
            if (_stopping)
            {
                return;
            }

            var nowUtc = DateTime.UtcNow;
            _clock.Tick(nowUtc);
            if (!_runner.IsBusy && _runner.StartDue(_clock.WatchedSinceUtc, nowUtc) == Running.StartResult.Started)
            {
                if (_runner.GetStatus().Current is { } run)
                {
                    Log($"Scheduled run started: {run.TaskName}");
                }
            }

            UpdateWake(nowUtc);
            CheckOverdue(nowUtc);
            CheckDigests(nowUtc);
        }
        catch (Exception e)
        {
            Log($"Check failed: {e.Message}");
        }
        finally
        {
            Volatile.Write(ref _ticking, 0);
        }
    }

    private void CheckOverdue(DateTime nowUtc)
    {
        if (nowUtc < _nextOverdueCheckUtc || Volatile.Read(ref _overdueSending) == 1)
        {
            return;
        }

        _nextOverdueCheckUtc = nowUtc + OverdueCheckInterval;
        var settings = new SettingsStore(_runner.Paths.Settings).Load();
        if (!settings.Email.CanSend)
        {
            return;
        }

        var current = _runner.GetStatus().Current?.TaskId;
        var candidates = Overdue.Find(_runner.TaskStore.Load(), new HistoryReader(_runner.Database).GetLastSuccesses(),
                nowUtc, current)
            .Where(o => OverdueNotifier.ShouldSend(settings, o.Task))
            .ToList();
        if (candidates.Count == 0)
        {
            return;
        }

        var log = new OverdueEmailLog(Path.Combine(_runner.Paths.Folder, "overdue-emails.json"));
        var sent = log.Load();
        var due = candidates.Where(o => sent.TryGetValue(o.Task.Id, out var last)
            ? Overdue.ShouldEmail(o, last, nowUtc)
            : Overdue.ShouldEmail(o, null, nowUtc)).ToList();
        if (due.Count == 0)
        {
            return;
        }

        Interlocked.Exchange(ref _overdueSending, 1);
        _ = Task.Run(async () =>
        {
            try
            {
                BackupRunner.ApplyLanguage(settings);   // this thread is from the pool, so nothing above has set the culture
                // One e-mail per task, so a task whose e-mail fails cannot lose the others.
                foreach (var task in due)
                {
                    try
                    {
                        await OverdueNotifier.SendAsync(settings, task, _overdueStop.Token);
                        sent[task.Task.Id] = DateTime.UtcNow;
                        log.Save(sent);
                        Log($"Overdue warning e-mailed: {task.Task.Name} ({task.Days} days)");
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception e)
                    {
                        Log($"Overdue warning not sent: {task.Task.Name}: {e.Message}");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Stopping the service.
            }
            finally
            {
                Volatile.Write(ref _overdueSending, 0);
            }
        });
    }

    private void CheckDigests(DateTime nowUtc)
    {
        if (nowUtc < _nextDigestCheckUtc || Interlocked.Exchange(ref _digestSending, 1) == 1)
        {
            return;
        }

        _nextDigestCheckUtc = nowUtc + DigestCheckInterval;
        _ = Task.Run(async () =>
        {
            try
            {
                await DigestNotifier.SendDueAsync(_runner.Paths, _runner.Database, _runner.TaskStore, nowUtc,
                    Log, _overdueStop.Token);
            }
            catch (OperationCanceledException)
            {
                // Stopping the service.
            }
            catch (Exception e)
            {
                Log($"Digest check failed: {e.Message}");
            }
            finally
            {
                Volatile.Write(ref _digestSending, 0);
            }
        });
    }

    /// <summary>
    /// Points the wake timer at the next scheduled run, if that has changed.
    /// </summary>
    private void UpdateWake(DateTime nowUtc)
    {
        if (_wake is null)
        {
            return;
        }

        var wake = ScheduleCalculator.NextWakeUtc(_runner.TaskStore.Load(), nowUtc, WakeLead);
        if (wake == _wake.ArmedUtc)
        {
            return;
        }

        _wake.Set(wake);
        Log(wake is { } w ? $"Wake timer set for {w.ToLocalTime():yyyy-MM-dd HH:mm}" : "Wake timer off");
    }

    public async Task StopAsync(TimeSpan wait)
    {
        _stopping = true;
        _overdueStop.Cancel();
        while (Volatile.Read(ref _ticking) == 1)
        {
            await Task.Delay(50);
        }

        if (_timer is not null)
        {
            await _timer.DisposeAsync();
            _timer = null;
        }

        if (_runner.IsBusy)
        {
            Log("Stopping: cancelling the run in progress");
            _runner.Cancel();
            await Task.WhenAny(_runner.WhenIdle, Task.Delay(wait));
        }

        await _server.DisposeAsync();
        await _agentServer.DisposeAsync();
        _wake?.Dispose();
        _wake = null;
        Log("Stopped");
    }

    public async ValueTask DisposeAsync() => await StopAsync(TimeSpan.FromSeconds(25));
}
