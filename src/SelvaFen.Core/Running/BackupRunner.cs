using SelvaFen.Core.Engine;
using SelvaFen.Core.Model;
using SelvaFen.Core.Reporting;
using SelvaFen.Core.Scheduling;
using SelvaFen.Core.Storage;

namespace SelvaFen.Core.Running;

/// <summary>
/// Runs backup tasks one at a time. It keeps an in-memory snapshot of the run's progress, which
/// the UI can poll whether the task was started by hand or by the scheduler.
///
/// Every run holds the run lock for its whole duration, which keeps a manual and an automatic
/// run from working at the same time.
/// </summary>
public sealed class BackupRunner
{
    /// <summary>
    /// Guards _current, _cancel, _running, _finished and the snapshot fields the UI reads.
    /// </summary>
    private readonly object _gate = new();
    private RunSnapshot? _current;
    private CancellationTokenSource? _cancel;
    /// <summary>
    /// Starts completed, so WhenIdle is done before any run.
    /// </summary>
    private Task _running = Task.CompletedTask;
    /// <summary>
    /// Rises by one per finished run, so a poller can tell that a run ended between two polls.
    /// </summary>
    private long _finished;

    // Someone else (a scheduled run, another window) may be holding the lock for a moment.
    private const int ManualStartLockAttempts = 20;

    /// <summary>Confirms and carries out the power action at the end of a run.</summary>
    public IPowerControl Power { get; init; } = new WindowsPowerControl();

    public BackupRunner(SelvaFenPaths paths)
    {
        Paths = paths;
        TaskStore = new TaskStore(paths.Tasks);
        SettingsStore = new SettingsStore(paths.Settings);
        Database = new SelvaFenDatabase(paths.Database);
    }

    public SelvaFenPaths Paths { get; }

    public TaskStore TaskStore { get; }

    public SettingsStore SettingsStore { get; }

    public SelvaFenDatabase Database { get; }

    /// <summary>Raised (on a background thread) after any run, manual or scheduled, has finished.</summary>
    public event Action? RunFinished;

    public bool IsBusy
    {
        get
        {
            lock (_gate)
            {
                // Busy from Begin until the run's finally block clears the snapshot.
                return _current is not null;
            }
        }
    }

    public RunnerStatus GetStatus()
    {
        lock (_gate)
        {
            // A copy, so the caller never reads fields the run is still updating.
            return new RunnerStatus { Current = _current?.Copy(), Finished = _finished };
        }
    }

    /// <summary>Completes when the current run, if there is one, has fully finished.</summary>
    public Task WhenIdle
    {
        get
        {
            lock (_gate)
            {
                return _running;
            }
        }
    }

    /// <param name="simulate">Plan and check the source and every destination, write nothing.</param>
    /// <param name="verify">
    /// Check the existing backups instead of copying. Wins over <paramref name="forceFull"/>.
    /// </param>
    public StartResult Start(Guid taskId, bool forceFull, bool simulate = false, bool verify = false)
    {
        // This only sees runs in this process; the file lock covers other processes.
        if (IsBusy) return StartResult.Busy;

        // A manual start waits a moment for the lock rather than refusing the user straight away.
        var runLock = RunLock.TryAcquire(Paths.RunLock);
        // Up to 20 retries 50 ms apart, so about one second of waiting.
        for (var attempt = 0; runLock is null && attempt < ManualStartLockAttempts; attempt++)
        {
            Thread.Sleep(50);
            runLock = RunLock.TryAcquire(Paths.RunLock);
        }

        if (runLock is null) return StartResult.Busy;

        try
        {
            var tasks = TaskStore.Load();
            var task = tasks.FirstOrDefault(t => t.Id == taskId);
            if (task is null) return StartResult.NotFound;

            // A disabled task is not started by hand either; only simulation and verification
            // are still allowed.
            if (!task.Enabled && !simulate && !verify)
            {
                return StartResult.Disabled;
            }

            // Verification wins over a full backup, as documented above.
            Begin(task, BackupTask.DestinationsOfOthers(tasks, task.Id), forceFull && !verify,
                null, ref runLock, simulate, verify);
            return StartResult.Started;
        }
        finally
        {
            // Begin sets runLock to null when it takes the lock, so this releases it only when no
            // run was started.
            runLock?.Dispose();
        }
    }

    public StartResult StartDue(DateTime watchedSinceUtc, DateTime nowUtc)
    {
        if (IsBusy) return StartResult.Busy;

        var runLock = RunLock.TryAcquire(Paths.RunLock);
        if (runLock is null) return StartResult.Busy;

        try
        {
            var lastRuns = new HistoryReader(Database).GetLastRuns()
                .ToDictionary(r => r.Key, r => r.Value.StartedUtc);

            var tasks = TaskStore.Load();
            var due = SchedulePlanner.Due(tasks, Database.GetScheduleMarks(), lastRuns,
                watchedSinceUtc, nowUtc);

            if (due.Count == 0) return StartResult.NothingDue;

            // Only the first due task starts; the others wait for a later call.
            var first = due[0];
            // Recorded before the run begins, so the mark is set even when the run then fails.
            Database.SetScheduleMark(first.Task.Id, first.DueUtc);

            Begin(first.Task, BackupTask.DestinationsOfOthers(tasks, first.Task.Id), false,
                new RunTrigger(first.DueUtc, first.CatchUp), ref runLock);
            return StartResult.Started;
        }
        finally
        {
            runLock?.Dispose();
        }
    }

    /// <summary>
    /// Closes out runs that a previous, crashed process left open. Does nothing while a backup is
    /// running.
    /// </summary>
    public void RecoverInterruptedRuns()
    {
        if (IsBusy) return;

        // If some other process holds the lock we simply do nothing.
        using (var recoveryLock = RunLock.TryAcquire(Paths.RunLock))
        {
            if (recoveryLock is null) return;

            // Done only while holding the run lock, so a run in another process is never marked
            // interrupted.
            Database.MarkInterruptedRuns();

            ShadowCopies.CleanUpLeftovers(ShadowCopies.ListFile(Database));
        }
    }

    /// <summary>
    /// Stops the active run. A run that is sending its summary email ignores this. While a power
    /// action is waiting for confirmation, this cancels that action instead.
    /// </summary>
    public void Cancel()
    {
        lock (_gate)
        {
            // Once Emailing is set, cancelling is ignored. It is also set again after a power
            // confirmation.
            if (_current is { Emailing: false })
            {
                _current.CancelRequested = true;
                // During a power confirmation, this is the confirmation's own source, not the
                // backup's.
                _cancel?.Cancel();
            }
        }
    }

    private void Begin(BackupTask task, List<string> otherDestinations, bool forceFull,
        RunTrigger? trigger, ref RunLock? runLock, bool simulate = false, bool verify = false)
    {
        var runTask = task;
        if (forceFull && task.Type != BackupType.Full)
        {
            // A copy, so the change cannot leak into anything that saves the in-memory task list.
            runTask = TaskStore.Clone(task);
            runTask.Type = BackupType.Full;
        }

        var snapshot = new RunSnapshot
        {
            TaskId = task.Id,
            TaskName = task.Name,
            Kind = simulate ? RunKind.Simulation
                : verify ? RunKind.Verification
                : trigger is not null ? RunKind.Scheduled
                : forceFull ? RunKind.ManualFull
                : RunKind.Manual,
            StartedUtc = DateTime.UtcNow,
            TargetCount = task.ActiveDestinations().Count
        };

        var cancel = new CancellationTokenSource();
        // Begin is only called with a lock that was acquired.
        var heldLock = runLock!;
        runLock = null; // ownership passes to the background run

        lock (_gate)
        {
            _current = snapshot;
            _cancel = cancel;
            // Assigned under the lock together with _current, so WhenIdle returns this run's task
            // as soon as IsBusy is true.
            _running = Task.Run(() => RunAsync(
                runTask, otherDestinations, trigger, snapshot, cancel, heldLock, simulate, verify));
        }
    }

    private async Task RunAsync(BackupTask task, List<string> otherDestinations, RunTrigger? trigger,
        RunSnapshot snapshot, CancellationTokenSource cancel, RunLock runLock, bool simulate, bool verify)
    {
        // The mass-deletion override is a single use grant: it is cleared once the run is over,
        // whether or not the run itself succeeded.
        var permissionToConsume = task.AllowMassDeletionOnce && !simulate && !verify;

        try
        {
            // Unreadable settings fall back to defaults rather than stopping the backup.
            var settings = TryLoadSettings() ?? new AppSettings();
            ApplyLanguage(settings);
            Database.MarkInterruptedRuns();

            var result = await new BackupEngine(Database)
            {
                OtherTaskDestinations = otherDestinations,
                Simulate = simulate,
                VerifyBackup = verify,
                PrepareConfigCopy = settings.SaveConfigToDestinations && !simulate && !verify
                    ? () => PrepareConfigCopy(settings) : null,
                ConfigCopyWithHistory = settings.SaveConfigWithHistory
            }.RunAsync(task, new SnapshotProgress(this, snapshot), cancel.Token, trigger);

            // Runs after the engine and before any email or power action.
            ReleaseMemory();

            // A simulation sends no email, prunes no history and takes no power action.
            if (simulate) return;

            if (permissionToConsume)
            {
                try
                {
                    ConsumeMassDeletionPermission(task.Id);
                    // Cleared so the finally block does not try again.
                    permissionToConsume = false;
                }
                catch (Exception)
                {
                    // Tried again in the finally block.
                }
            }

            // The settings may have been changed while the backup was running.
            var current = TryLoadSettings();
            // If the reload fails, the settings read at the start are kept.
            settings = current ?? settings;

            if (settings.Email.CanSend && RunNotifier.ShouldSend(task.EmailWhen, result.Status))
            {
                lock (_gate)
                {
                    // From here on Cancel has no effect, so the summary goes out in full.
                    snapshot.Emailing = true;
                }

                // Not tied to the run's token: once the copy is done, the summary is always sent.
                await RunNotifier.NotifyAsync(Database, settings, task, result.RunId, CancellationToken.None);
            }

            // History is pruned only when the reload succeeded, never on fallback settings.
            if (current?.HistoryLimitUtc(DateTime.UtcNow) is { } limit)
            {
                Database.PruneHistory(limit);
            }

            // A verification still sends its summary but never takes a power action.
            if (!verify)
            {
                var power = task.PowerAction();
                if (power is not null)
                {
                    await RunPowerActionAsync(power, task, result, snapshot, settings);
                }
            }
        }
        catch (Exception)
        {
            // A background failure has nowhere useful to go; the run record already tells the UI
            // what happened.
        }
        finally
        {
            try
            {
                if (permissionToConsume)
                {
                    ConsumeMassDeletionPermission(task.Id);
                }
            }
            catch (Exception)
            {
                // The destructive switch simply survives to the next run.
            }

            // Cleared only after the grant is handled, so IsBusy stays true until then.
            lock (_gate)
            {
                _current = null;
                _cancel = null;
                _finished++;
            }

            cancel.Dispose();
            // The lock is released after the snapshot is cleared, and RunFinished is raised
            // outside _gate.
            runLock.Dispose();

            RunFinished?.Invoke();
        }
    }

    private static void ReleaseMemory()
    {
        System.Runtime.GCSettings.LargeObjectHeapCompactionMode =
            System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
        // A blocking, compacting collection of every generation, including the large object heap.
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, true, true);
    }

    /// <summary>
    /// Asks for confirmation and then carries out the task's power action. While the confirmation
    /// is pending, <see cref="Cancel"/> cancels the action.
    /// </summary>
    private async Task RunPowerActionAsync(TaskAction power, BackupTask task, RunResult result,
        RunSnapshot snapshot, AppSettings settings)
    {
        var description = TaskActions.Describe(power);
        if (!power.RunsAfter(result.Status))
        {
            Database.AddEvent(result.RunId, EventLevel.Info, "ActionSkipped", description, null);
            return;
        }

        using var cancel = new CancellationTokenSource();

        lock (_gate)
        {
            // Emailing is cleared so Cancel reaches the confirmation, and the backup's earlier
            // cancel request is reset.
            snapshot.Emailing = false;
            snapshot.CancelRequested = false;
            snapshot.PowerAction = power.Kind;
            // Replaces the run's source, so Cancel now aborts the confirmation instead.
            _cancel = cancel;
        }

        var decision = await Power.ConfirmAsync(power.Kind, task.Name, settings, cancel.Token);

        lock (_gate)
        {
            // Set before the using disposes the source, so Cancel never touches a disposed source.
            snapshot.Emailing = true;
            snapshot.PowerAction = null;
        }

        if (decision != PowerDecision.Proceed)
        {
            Database.AddEvent(result.RunId, EventLevel.Info,
                decision == PowerDecision.CancelledByUser ? "PowerCancelledByUser" : "PowerCancelledInWindow",
                description, null);
            return;
        }

        Database.AddEvent(result.RunId, EventLevel.Info, "PowerStarted", description, null);

        var failure = Power.Execute(power.Kind);
        if (failure is not null)
        {
            Database.AddEvent(result.RunId, EventLevel.Warning, "PowerFailed", description, failure);
        }
    }

    /// <summary>
    /// Clears the destructive once-switch on disk, with retries, since another process may be
    /// rewriting the tasks file at the very same moment.
    /// </summary>
    private void ConsumeMassDeletionPermission(Guid taskId)
    {
        // Five attempts with 200 ms after each of the first four failures, so up to 800 ms of
        // waiting.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                var tasks = TaskStore.Load();
                var onDisk = tasks.FirstOrDefault(t => t.Id == taskId);
                // Already cleared on disk: nothing is saved.
                if (onDisk is { AllowMassDeletionOnce: true })
                {
                    onDisk.AllowMassDeletionOnce = false;
                    TaskStore.Save(tasks);
                }

                return;
            }
            // The last failure goes to the caller, which keeps the grant to clear it again.
            catch (Exception error) when ((error is IOException or UnauthorizedAccessException) && attempt < 4)
            {
                Thread.Sleep(200);
            }
        }
    }

    /// <summary>Exports the configuration to a temporary file that the engine copies to the destinations.</summary>
    private string PrepareConfigCopy(AppSettings settings)
    {
        var path = Path.Combine(Path.GetTempPath(), $"selvafen-config-{Guid.NewGuid():N}.selvafen");
        // Major.minor.build, or empty when the assembly has no version.
        var version = typeof(BackupRunner).Assembly.GetName().Version?.ToString(3) ?? "";
        var password = SecretProtector.Unprotect(settings.ConfigCopyProtectedPassword);

        ConfigTransfer.Export(path, TaskStore.Load(), settings,
            settings.SaveConfigWithHistory ? Database : null,
            password.Length > 0 ? password : null, version);
        return path;
    }

    /// <summary>
    /// Settings can be invalid after an update, so loading them must never fail a backup run;
    /// the caller falls back to defaults.
    /// </summary>
    private AppSettings? TryLoadSettings()
    {
        try
        {
            return SettingsStore.Load();
        }
        catch (Exception error) when (error is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Applies the UI language to the background thread the run is on.</summary>
    internal static void ApplyLanguage(AppSettings settings)
    {
        if (string.IsNullOrEmpty(settings.Language)) return;

        try
        {
            Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.GetCultureInfo(settings.Language);
        }
        catch (System.Globalization.CultureNotFoundException)
        {
            // A settings value that is not a language simply leaves the current one in place.
        }
    }

    /// <summary>Copies the engine's progress reports into the run snapshot.</summary>
    private sealed class SnapshotProgress : IProgress<BackupProgress>
    {
        private readonly BackupRunner _runner;
        private readonly RunSnapshot _snapshot;

        public SnapshotProgress(BackupRunner runner, RunSnapshot snapshot)
        {
            _runner = runner;
            _snapshot = snapshot;
        }

        public void Report(BackupProgress p)
        {
            // The same lock GetStatus takes, so a status copy never shows a report half applied.
            lock (_runner._gate)
            {
                // Copying again after a verification pass starts a new copy timer.
                if (_snapshot.Phase is BackupPhase.Verifying or BackupPhase.RotatingVerify
                    && p.Phase == BackupPhase.Copying)
                {
                    _snapshot.CopyStartedUtc = null;
                }

                _snapshot.Phase = p.Phase;
                _snapshot.Target = p.Target;
                _snapshot.TargetCount = p.TargetCount;
                _snapshot.FilesDone = p.FilesDone;
                _snapshot.FilesTotal = p.FilesTotal;
                _snapshot.BytesDone = p.BytesDone;
                _snapshot.BytesTotal = p.BytesTotal;
                _snapshot.CurrentFile = p.CurrentFile;
                // A report without a destination keeps the last one shown.
                _snapshot.Destination = p.Destination ?? _snapshot.Destination;

                switch (p.Phase)
                {
                    case BackupPhase.Scanned:
                        // The scan totals are kept apart from the per-phase totals that follow.
                        _snapshot.TaskFiles = p.FilesTotal;
                        _snapshot.TaskBytes = p.BytesTotal;
                        break;
                    case BackupPhase.Comparing:
                        _snapshot.CopyStartedUtc = null;
                        break;
                    case BackupPhase.Copying:
                    case BackupPhase.Verifying:
                        // The timer starts at the first copying or verifying report and is not
                        // restarted by later ones.
                        _snapshot.CopyStartedUtc ??= DateTime.UtcNow;
                        break;
                }
            }
        }
    }
}
