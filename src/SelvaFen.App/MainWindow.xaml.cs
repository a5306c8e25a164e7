using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SelvaFen.Core.Engine;
using SelvaFen.Core.Model;
using SelvaFen.Core.Restore;
using SelvaFen.Core.Reporting;
using SelvaFen.Core.Running;
using SelvaFen.Core.Service;
using SelvaFen.Core.Storage;
using SelvaFen.Core.Updates;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Strings = SelvaFen.App.Resources.Strings;

namespace SelvaFen.App;

public partial class MainWindow : Window
{
    private const int FileListLimit = 5000;

    private readonly BackupRunner _runner = new(AppPaths.Data);
    private TaskStore _store => _runner.TaskStore;
    private SelvaFenDatabase _database => _runner.Database;
    private SettingsStore _settingsStore => _runner.SettingsStore;
    private readonly HistoryReader _history;
    private readonly ServiceClient _client = new(ServiceNames.PipeFor(AppPaths.Data));

    private System.Collections.Generic.List<BackupTask> _tasks;
    private readonly DispatcherTimer _searchDelay = new() { Interval = TimeSpan.FromMilliseconds(300) };

    private readonly DispatcherTimer _updateTimer = new() { Interval = UpdateSchedule.FirstCheckDelay };
    private static readonly TimeSpan UpdateLookInterval = TimeSpan.FromMinutes(10);

    private DateTime _nextDigestCheckUtc = DateTime.MinValue;
    private bool _digestSending;

    // Due tasks are looked for every 20 seconds.
    private readonly DispatcherTimer _scheduleTimer = new() { Interval = TimeSpan.FromSeconds(20) };
    private readonly ScheduleClock _clock = new(DateTime.UtcNow);

    private RunnerStatus _status = new();
    private readonly DispatcherTimer _statusTimer = new() { Interval = TimeSpan.FromMilliseconds(1000) };

    // Set when the user chose to close the window once the running backup stops.
    private bool _closeAfterRun;

    private readonly System.Collections.Generic.Dictionary<Guid, Measurement> _measuring = new();

    public MainWindow()
    {
        InitializeComponent();
        WindowLayout.RememberPlacement(this, "window");
        SingleInstance.AcceptShowRequests(this, ShowUpdates);
        _history = new HistoryReader(_database);
        _tasks = _store.Load();

        _searchDelay.Tick += (_, _) => { _searchDelay.Stop(); LoadFiles(); };

        Settings.Initialize(_settingsStore, _store, _database, AppPaths.Data);
        Settings.Saved += (_, settings) =>
        {
            PruneHistory(settings);

            // Update checks may have been switched on or off.
            ShowUpdateBanner(UpdateSchedule.Read());
        };
        StatsView.Initialize(_database, () => _tasks);
        StatsView.RunRequested += (_, runId) => OpenRunFromStatistics(runId);
        Settings.ServiceBusy = () => _remote && IsBusy;
        Settings.BackupBusy = () => IsBusy || _runner.IsBusy;
        About.InitializeUpdates(_settingsStore, () => IsBusy || _runner.IsBusy);
        About.UpdateStateChanged += (_, _) => ShowUpdateBanner(UpdateSchedule.Read());

        // A new version is looked for while the program is running, not
        // only when it starts: a machine left on for a week should still
        // hear of one.
        _updateTimer.Tick += async (_, _) =>
        {
            _updateTimer.Interval = UpdateLookInterval;
            await CheckForUpdatesAsync();
        };
        _updateTimer.Start();
        Settings.Imported += (_, settings) =>
        {
            _tasks = _store.Load();
            _runner.RecoverInterruptedRuns();
            PruneHistory(settings);
            RefreshTasks();
            RefreshTaskFilter();
            NotifyTasksChanged();
        };
        Settings.ServiceChanged += async (_, _) =>
        {
            _nextConnectUtc = DateTime.MinValue;
            await PollStatusAsync();
            UpdateServiceBanner();
        };

        var settings = _settingsStore.Load();
        PruneHistory(settings);

        // If a run was interrupted by power loss or a crash, its interrupted
        // operations are rolled back before anything else runs.
        _runner.RecoverInterruptedRuns();

        RefreshTasks();
        RefreshTaskFilter();

        _scheduleTimer.Tick += ScheduleTimer_Tick;
        _scheduleTimer.Start();

        _statusTimer.Tick += StatusTimer_Tick;
        _statusTimer.Start();

        var version = typeof(MainWindow).Assembly.GetName().Version;
        VersionText.Text = version is null ? "" : string.Format(Strings.Header_Version, version.ToString(3));
        UpdateServiceBanner();
        Loaded += async (_, _) =>
        {
            // The banner can be put up as soon as the window exists; the
            // network part starts after the window is on screen.
            ShowUpdateBanner(UpdateSchedule.Read());
            await PollStatusAsync();
            ScheduleTimer_Tick(this, EventArgs.Empty);

            // The installer reopens with --updated once the engine and the
            // service have been put in their place, and --updates when the
            // user asks from outside the window.
            var given = Environment.GetCommandLineArgs();
            if (given.Contains(UpdatedArgument, StringComparer.OrdinalIgnoreCase))
                MessageDialog.Show(this, string.Format(Strings.About_UpdatedTo, UpdateChecker.CurrentVersion),
                    "SelvaFen", MessageBoxButton.OK, MessageBoxImage.Information);
            else if (given.Contains(UpdatesArgument, StringComparer.OrdinalIgnoreCase))
                ShowUpdates();
        };
        Closed += (_, _) =>
        {
            _statusTimer.Stop();
            _scheduleTimer.Stop();
            _searchDelay.Stop();
            _updateTimer.Stop();
            _client.Dispose();
        };
    }

    // Tab Info, knowing whether a new release is out and getting it.
    private void ShowUpdates()
    {
        AboutTab.IsSelected = true;
        About.CheckNowAsync();
    }

    private bool _checkingUpdates;

    public const string UpdatesArgument = "--updates";
    public const string UpdatedArgument = "--updated";

    // Asks the release manifest when a check is due, and only when update
    // checks are switched on. Either answer is remembered, and the banner
    // follows it.
    //
    // Quietly: without a connection the application goes on as if nobody
    // had been asked.
    private async Task CheckForUpdatesAsync()
    {
        if (_checkingUpdates) return;

        var settings = _settingsStore.Load();
        if (!settings.CheckForUpdates)
        {
            ShowUpdateBanner(null);
            return;
        }

        var state = UpdateSchedule.Read();

        // An offer skipped earlier is not left standing while it still
        // claims to be newer than what is running.
        if (UpdateSchedule.ForgetStaleOffer(state, UpdateChecker.CurrentVersion, settings.SkippedUpdateVersion))
            UpdateSchedule.Write(state);

        ShowUpdateBanner(state);

        var now = DateTime.UtcNow;
        if (!UpdateSchedule.IsDue(state, now) || UpdateChecker.Official() is not { } checker) return;

        _checkingUpdates = true;
        try
        {
            var result = await checker.CheckAsync(settings.SkippedUpdateVersion);
            state = UpdateSchedule.Checked(result, now);
        }
        catch (UpdateException)
        {
            UpdateSchedule.Failed(state, now);
        }
        finally
        {
            _checkingUpdates = false;
        }

        UpdateSchedule.Write(state);
        ShowUpdateBanner(state);
    }

    // Up while a version newer than the running one is on offer and update
    // checks are on; down otherwise.
    private void ShowUpdateBanner(UpdateState? state)
    {
        var version = UpdateManifest.ParseVersion(state?.OfferVersion);
        if (state is null || version is null || version <= UpdateChecker.CurrentVersion || !_settingsStore.Load().CheckForUpdates)
        {
            UpdateBanner.Visibility = Visibility.Collapsed;
            return;
        }

        UpdateBanner.Content = string.Format(
            state.Important ? Strings.Header_UpdateImportant : Strings.Header_UpdateAvailable, version);

        if (state.Important)
            UpdateBanner.SetResourceReference(StyleProperty, "AccentButtonStyle");
        else
            UpdateBanner.ClearValue(StyleProperty);

        UpdateBanner.Visibility = Visibility.Visible;
    }

    private void UpdateBanner_Click(object sender, RoutedEventArgs e) => ShowUpdates();

    // Sends the daily and weekly digests that are due while no service does
    // it; looked at once a minute at most, off the dispatcher thread.
    private async void CheckDigests(DateTime nowUtc)
    {
        if (_digestSending || nowUtc < _nextDigestCheckUtc) return;

        _digestSending = true;
        _nextDigestCheckUtc = nowUtc + TimeSpan.FromMinutes(1);

        try
        {
            await Task.Run(() => DigestNotifier.SendDueAsync(AppPaths.Data, _runner.Database, _runner.TaskStore, nowUtc));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or SqliteException)
        {
            // tried again at the next check
        }
        finally
        {
            _digestSending = false;
        }
    }

    private void ScheduleTimer_Tick(object? sender, EventArgs e)
    {
        var now = DateTime.UtcNow;
        _clock.Tick(now);

        UpdateServiceBanner();

        if (TaskGrid.ItemsSource is System.Collections.Generic.List<TaskRow> rows
            && TaskGrid.ContextMenu?.IsOpen != true
            && rows.Any(r => r.NextRun?.ToUniversalTime() <= now))
            RefreshTasks();

        if (!_remote) CheckDigests(now);

        if (_remote || IsBusy || OwnedWindows.Count > 0 || _closeAfterRun) return;
        try
        {
            if (_runner.StartDue(_clock.WatchedSinceUtc, now) == StartResult.Started)
                // Shown at once rather than at the next status poll.
                ApplyStatus(_runner.GetStatus(), remote: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or SqliteException)
        {
            // the tasks file cannot be read or written: try again next time
        }
    }

    // ---- live progress -------------------------------------------------

    // When the service is present it runs the backups; here we only watch it.
    // When it cannot be reached, the application runs a backup itself, so
    // nothing is left unprotected.
    private bool _remote;

    private bool IsBusy => _status.Current is not null;

    private long _seenFinished;

    // What the window is currently showing, so a different run, when it
    // comes, is shown with an empty bar rather than carrying on from where
    // the previous one had got to. Task and start time identify the run.
    private (Guid TaskId, DateTime StartedUtc)? _shownRunKey;

    // Whether the run on screen has had its scanned total counted into the
    // task's grid line. Re-filling the grid is costly, so it is done once
    // per run rather than on every reading that shows it.
    private bool _shownScanned;

    // Overlap guard for the poll loop: the pipe round trip is awaited, and
    // the 250 ms / 1000 ms timer keeps firing meanwhile — two polls must not
    // interleave whenever the service takes longer than one tick to answer.
    private bool _polling;

    // Back-off for the pipe: when the service does not answer, it is asked
    // again three seconds later rather than on every tick. While the window
    // is watching the service, it is asked every time.
    private DateTime _nextConnectUtc;

    private async void StatusTimer_Tick(object? sender, EventArgs e) => await PollStatusAsync();

    private async Task PollStatusAsync()
    {
        if (_polling) return;
        _polling = true;
        try
        {
            RunnerStatus? remote = null;
            if (_remote || DateTime.UtcNow >= _nextConnectUtc)
            {
                remote = (await _client.SendAsync(new ServiceRequest { Op = ServiceOp.Status }))?.Status;
                if (remote is null) _nextConnectUtc = DateTime.UtcNow.AddSeconds(3);
            }

            // The service's view counts only when it answered and no backup
            // is running here; otherwise the local runner is watched.
            var useRemote = remote is not null && !_runner.IsBusy;
            ApplyStatus(useRemote ? remote! : _runner.GetStatus(), useRemote);
        }
        finally { _polling = false; }
    }

    private async Task<ServiceResponse?> SendToServiceAsync(ServiceRequest request) => await _client.SendAsync(request);

    private void ApplyStatus(RunnerStatus status, bool remote)
    {
        if (remote != _remote)
        {
            var wasRemote = _remote;
            _remote = remote;
            _seenFinished = status.Finished;

            // Once control is local again, runs the service left
            // interrupted are recovered.
            UpdateServiceBanner();
            if (wasRemote) _runner.RecoverInterruptedRuns();
        }

        var wasBusy = IsBusy;
        _status = status;

        var run = status.Current;
        _statusTimer.Interval = TimeSpan.FromMilliseconds(run is null ? 1000 : 250);

        var key = run is null ? ((Guid, DateTime)?)null : (run.TaskId, run.StartedUtc);
        var finishedNow = status.Finished != _seenFinished;
        _seenFinished = status.Finished;

        if (finishedNow || (wasBusy && key != _shownRunKey)) RunEnded();
        if (run is not null)
        {
            var newRun = key != _shownRunKey;
            if (newRun) RunStarted(run);
            _shownRunKey = key;
            ShowProgress(run);
        }
        else _shownRunKey = null;
    }

    private void RunStarted(RunSnapshot run)
    {
        // A simulation answer only belongs to the run it was asked for: one
        // the scheduler starts instead must not be reported as the one that
        // was clicked.
        if (!(run.Kind == _askedKind && run.TaskId == _simulationAsked)) _simulationAsked = null;
        _shownScanned = false;

        RunProgress.IsIndeterminate = true;
        RunPanel.Visibility = Visibility.Visible;
        RunWhere.Visibility = _remote ? Visibility.Visible : Visibility.Collapsed;
        UpdateTaskButtons();
        UpdateLogButtons();
        if (LogTab.IsSelected) RefreshLog(selectNewest: true);
    }

    private void RunEnded()
    {
        RunPanel.Visibility = Visibility.Collapsed;

        _tasks = _store.Load();
        RefreshTasks();
        RefreshTaskFilter();
        if (LogTab.IsSelected) RefreshLog(selectNewest: true);
        if (StatsTab.IsSelected) StatsView.Refresh();
        UpdateLogButtons();

        if (_closeAfterRun && !IsBusy)
        {
            Close();
            return;
        }

        // The outcome of a simulation or a verification this window asked
        // for is reported once the window has caught up.
        if (_simulationAsked is { } asked)
        {
            _simulationAsked = null;
            var verification = _askedKind == RunKind.Verification;
            Dispatcher.BeginInvoke(() =>
            {
                if (verification) ShowVerificationEnded(asked);
                else ShowSimulationEnded(asked);
            });
        }
    }

    // After a verification this window asked for: what was compared, what
    // differed, and an offer to open the run in the log.
    private void ShowVerificationEnded(Guid taskId)
    {
        var summary = _history.GetRuns(taskId, false, null, 5).FirstOrDefault(r => r.Verification);
        if (summary is null || summary.Status == RunStatus.Running) return;

        if (summary.Status == RunStatus.Cancelled)
        {
            MessageDialog.Show(this, string.Format(Strings.Verify_Cancelled, summary.TaskName),
                "SelvaFen", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var skipped = summary.FilesSkipped;
        var message = string.Format(
            summary.Status == RunStatus.Success ? Strings.Verify_EndedIntact : Strings.Verify_EndedProblems,
            summary.TaskName,
            (summary.FilesScanned - skipped).ToString("N0"),
            (summary.FilesMismatch + summary.FilesDeleted).ToString("N0"),
            summary.FilesCopied.ToString("N0"),
            summary.FilesFailed.ToString("N0"));

        // A copy whose changes have not reached it is not a damaged one; say
        // so before the closing question.
        var splitAt = message.LastIndexOf("\n\n", StringComparison.Ordinal);
        if (skipped > 0 && splitAt > 0)
        {
            message = message.Insert(splitAt, "\n" + string.Format(Strings.Verify_OutOfDateNote, skipped.ToString("N0")));
            splitAt = message.LastIndexOf("\n\n", StringComparison.Ordinal);
        }

        // And the destinations that were skipped, one line each.
        if (splitAt > 0)
            foreach (var skippedTarget in _history.GetTargets(summary.Id).Where(t => t.Status == RunStatus.Skipped))
            {
                var note = "\n" + string.Format(Strings.Verify_SkippedNote, skippedTarget.Index + 1, skippedTarget.Destination);
                message = message.Insert(splitAt, note);
                splitAt += note.Length;
            }

        var icon = summary.Status switch
        {
            RunStatus.Success => MessageBoxImage.Information,
            RunStatus.Warning => MessageBoxImage.Warning,
            _ => MessageBoxImage.Error,
        };

        if (MessageDialog.Show(this, message, "SelvaFen", MessageBoxButton.YesNo, icon, MessageBoxResult.Yes) == MessageBoxResult.Yes)
            ShowRunInLog(summary);
    }

    // The task whose simulation or verification this window asked for, and
    // which of the two it was.
    private Guid? _simulationAsked;
    private RunKind _askedKind = RunKind.Simulation;

    private void ShowSimulationEnded(Guid taskId)
    {
        var summary = _history.GetRuns(taskId, false, null, 5).FirstOrDefault(r => r.Simulated);
        if (summary is null || summary.Status == RunStatus.Running) return;

        if (summary.Status == RunStatus.Cancelled)
        {
            MessageDialog.Show(this, string.Format(Strings.Simulate_Cancelled, summary.TaskName),
                "SelvaFen", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var message = string.Format(Strings.Simulate_Ended,
            summary.TaskName,
            Format.Status(summary.Status),
            summary.FilesCopied.ToString("N0"),
            Format.Bytes(summary.BytesCopied),
            summary.FilesDeleted.ToString("N0"));

        var icon = summary.Status == RunStatus.Success ? MessageBoxImage.Information : MessageBoxImage.Warning;

        if (MessageDialog.Show(this, message, "SelvaFen", MessageBoxButton.YesNo, icon, MessageBoxResult.Yes) == MessageBoxResult.Yes)
            ShowRunInLog(summary);
    }

    private void ShowRunInLog(RunSummary run)
    {
        LogTab.IsSelected = true;

        // A filter that would hide the run is cleared first: a task filter
        // for another task, or the problems filter for a successful run.
        if (TaskFilter.SelectedItem is FilterItem { TaskId: { } } item && item.TaskId != run.TaskId)
            TaskFilter.SelectedIndex = 0;
        if (run.Status == RunStatus.Success) OnlyProblems.IsChecked = false;

        RefreshLog(selectNewest: false);

        if (RunGrid.ItemsSource is IEnumerable<RunRow> rows
            && rows.FirstOrDefault(r => r.Run.Id == run.Id) is { } row)
        {
            RunGrid.SelectedItem = row;
            RunGrid.ScrollIntoView(row);
        }
    }

    private void UpdateServiceBanner()
    {
        StartServiceButton.Visibility = Visibility.Collapsed;

        if (_remote)
        {
            ServiceDot.Fill = Format.StatusBrush(RunStatus.Success);
            ServiceStatusText.Text = Strings.Service_Running;
        }
        else if (!AppPaths.Data.IsDefault)
        {
            ServiceDot.Fill = Brushes.Gray;
            ServiceStatusText.Text = string.Format(Strings.Service_TestFolder, AppPaths.Data.Folder);
        }
        else
        {
            var state = WindowsService.Query();
            ServiceDot.Fill = Format.StatusBrush(RunStatus.Warning);
            ServiceStatusText.Text = state switch
            {
                ServiceState.NotInstalled => Strings.Service_NotInstalled,
                ServiceState.Stopped => Strings.Service_Stopped,
                // Installed but not answering the window: Start is only
                // offered when it is really stopped.
                _ => Strings.Service_NotResponding,
            };
            if (state == ServiceState.Stopped) StartServiceButton.Visibility = Visibility.Visible;
        }

        ServiceStatusText.ToolTip = ServiceStatusText.Text;
        About.Refresh(ServiceStatusText.Text);
    }

    private async void StartService_Click(object sender, RoutedEventArgs e)
    {
        StartServiceButton.IsEnabled = false;
        var started = await Task.Run(WindowsService.TryStart);
        StartServiceButton.IsEnabled = true;

        if (!started)
            MessageDialog.Show(this, Strings.Service_StartFailed, "SelvaFen", MessageBoxButton.OK, MessageBoxImage.Warning);

        _nextConnectUtc = DateTime.MinValue;
        await PollStatusAsync();
        UpdateServiceBanner();
    }

    private void NotifyTasksChanged()
    {
        if (_remote) _ = SendToServiceAsync(new ServiceRequest { Op = ServiceOp.ReloadTasks });
    }

    private void PruneHistory(AppSettings settings)
    {
        if (settings.HistoryLimitUtc(DateTime.UtcNow) is { } limit)
            _database.PruneHistory(limit);
    }

    private void OpenRunFromStatistics(long runId)
    {
        if (_history.GetRun(runId) is { } run) ShowRunInLog(run);
        else MessageDialog.Show(this, Strings.Stats_RunNotInLog, "SelvaFen", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // ---- tasks ---------------------------------------------------------

    private void RefreshTasks()
    {
        var selected = (TaskGrid.SelectedItem as TaskRow)?.Task.Id;
        var last = _history.GetLastRuns();

        // The last measured size of each task's sources.
        var sizes = _history.GetSourceSizes();

        // Tasks whose last success is older than their schedule allows; the
        // one running now is left out.
        var overdue = Overdue.Find(_tasks, _history.GetLastSuccesses(), DateTime.UtcNow, _status.Current?.TaskId)
            .ToDictionary(o => o.Task.Id);

        var rows = _tasks.OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(t => new TaskRow(
                t,
                last.GetValueOrDefault(t.Id),
                sizes.GetValueOrDefault(t.Id),
                _measuring.GetValueOrDefault(t.Id),
                overdue.GetValueOrDefault(t.Id)))
            .ToList();

        TaskGrid.ItemsSource = rows;
        TaskGrid.SelectedItem = rows.FirstOrDefault(r => r.Task.Id == selected) ?? rows.FirstOrDefault();

        EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateTaskButtons();
    }

    private void RefreshTaskFilter()
    {
        var selected = (TaskFilter.SelectedItem as FilterItem)?.TaskId;
        var items = new System.Collections.Generic.List<FilterItem>
        {
            new(Strings.Log_AllTasks, null),
        };
        items.AddRange(_tasks
            .OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(t => new FilterItem(t.Name, t.Id)));

        TaskFilter.ItemsSource = items;
        TaskFilter.SelectedItem = items.FirstOrDefault(i => i.TaskId == selected) ?? items[0];

        StatsView.RefreshTasks();
    }

    private void UpdateTaskButtons()
    {
        var selected = TaskGrid.SelectedItem is TaskRow;
        var busy = IsBusy;
        var busyTip = selected && busy ? Strings.Tip_Busy : null;

        Tips.Enable(EditButton, selected && !busy, busyTip);
        Tips.Enable(DeleteButton, selected && !busy, busyTip);
        RestoreButton.IsEnabled = selected;

        // A disabled task is edited and restored as before — only running it
        // is refused.
        Tips.Enable(RunButton, selected && !busy && TaskGrid.SelectedItem is TaskRow { Task.Enabled: true },
            TaskGrid.SelectedItem is TaskRow { IsDisabled: true } ? Strings.Tasks_DisabledHint : busyTip);
    }

    private void SaveTasks(Action<System.Collections.Generic.List<BackupTask>> change)
    {
        _tasks = _store.Load();
        change(_tasks);
        _store.Save(_tasks);
        RefreshTasks();
        RefreshTaskFilter();
        NotifyTasksChanged();
    }

    private void TaskGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateTaskButtons();

    private void TaskGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        if (FindRow(e.OriginalSource) is { Item: TaskRow row } && !IsBusy) EditTask(row.Task.Id);
    }

    private void New_Click(object sender, RoutedEventArgs e) =>
        // A new task starts with the default exclusions, full source paths,
        // an overdue alert and rotating verification.
        AddTask(new BackupTask
        {
            ExcludeMasks = TaskEditorWindow.DefaultExclusions.ToList(),
            FullSourcePaths = true,
            OverdueAlert = true,
            RotatingVerify = true,
        });

    private void Duplicate_Click(object sender, RoutedEventArgs e)
    {
        if (TaskGrid.SelectedItem is not TaskRow row || IsBusy) return;

        var copy = TaskStore.Clone(row.Task);
        copy.Id = Guid.NewGuid();
        copy.Name = string.Format(Strings.Tasks_CopyName, row.Task.Name);

        // The copy starts with one empty destination, and without the
        // original's one-off permission for a mass deletion.
        copy.Destinations = [new BackupDestination()];
        copy.AllowMassDeletionOnce = false;

        AddTask(copy);
    }

    // Single tasks are exported and imported as files of their own
    // (ConfigTransfer).
    private static string TaskFileFilter =>
        $"{Strings.TaskTransfer_FileType} ({TaskFilePattern})|{TaskFilePattern}";

    private const string TaskFilePattern = "*.kbtask";

    private async void ExportTask_Click(object sender, RoutedEventArgs e)
    {
        if (TaskGrid.SelectedItem is not TaskRow row) return;

        BackupTask? task;
        try { task = _store.Load().FirstOrDefault(t => t.Id == row.Task.Id); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            MessageDialog.Show(this, string.Format(Strings.ExportTask_Failed, ex.Message),
                Strings.ExportTask_Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (task is null) return;

        // A password protecting the exported secrets is asked for only when
        // this task holds one at all.
        string? password = null;
        if (task.Destinations.Any(d => d.Network.ProtectedPassword.Length > 0 || d.BitLocker.ProtectedPassword.Length > 0))
        {
            var ask = new ExportWindow(task.Name) { Owner = this };
            if (ask.ShowDialog() != true) return;
            password = ask.Password;
        }

        var dialog = new SaveFileDialog
        {
            Title = Strings.ExportTask_Title,
            Filter = TaskFileFilter,
            DefaultExt = ".kbtask",
            AddExtension = true,
            OverwritePrompt = true,
            FileName = SafeFileName(task.Name),
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (dialog.ShowDialog(this) != true) return;

        var file = dialog.FileName;
        var version = typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "";
        try { await Task.Run(() => ConfigTransfer.ExportTask(file, task, password, version)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageDialog.Show(this, string.Format(Strings.ExportTask_Failed, ex.Message),
                Strings.ExportTask_Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        MessageDialog.Show(this, string.Format(Strings.ExportTask_Done, file),
            Strings.ExportTask_Title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    internal static string SafeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        return safe.Length == 0 ? "SelvaFen" : safe;
    }

    private async void ImportTask_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = Strings.ImportTask_Title,
            Filter = TaskFileFilter,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (dialog.ShowDialog(this) != true) return;

        var file = dialog.FileName;
        ImportedTask imported;
        string? check;
        try
        {
            var existing = _store.Load();

            // A task file that carries secrets goes through the import
            // window, which asks for what it needs to read them.
            var found = ConfigTransfer.ReadTaskManifest(file);
            if (found.Secrets)
            {
                var importer = new ImportWindow(file, found, existing) { Owner = this };
                if (importer.ShowDialog() != true || importer.TaskResult is not { } fromWindow) return;
                imported = fromWindow;
            }
            else
                imported = await Task.Run(() => ConfigTransfer.ReadTask(file, null, DateTime.UtcNow, existing));
        }
        catch (Exception ex) when (SettingsView.ImportProblem(ex, Strings.ImportTask_ErrFullConfig) is { } problem)
        {
            MessageDialog.Show(this, problem,
                Strings.ImportTask_Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if ((check = ImportCheckList(imported)) is not null)
            MessageDialog.Show(this, check, Strings.ImportTask_Title, MessageBoxButton.OK, MessageBoxImage.Information);

        AddTask(imported.Task, string.Format(Strings.ImportTask_EditorTitle, imported.Task.Name));
    }

    private static string? ImportCheckList(ImportedTask imported)
    {
        var report = new System.Collections.Generic.List<string>();

        if (imported.MissingPaths.Count > 0)
        {
            report.Add("• " + Strings.ImportTask_CheckPaths);
            report.AddRange(imported.MissingPaths.Take(15).Select(p => "    " + p));
            if (imported.MissingPaths.Count > 15)
                report.Add("    " + string.Format(Strings.Import_ReportMore, imported.MissingPaths.Count - 15));
        }

        if (imported.NetworkPasswordMissing) report.Add("• " + Strings.ImportTask_CheckNetworkPassword);
        if (imported.BitLockerPasswordMissing) report.Add("• " + Strings.ImportTask_CheckBitLockerPassword);

        return report.Count == 0
            ? null
            : string.Format(Strings.ImportTask_Check, imported.Task.Name) + Environment.NewLine + Environment.NewLine
                + string.Join(Environment.NewLine, report);
    }

    // Opens the editor for a new task and, once confirmed, saves it, carries
    // over renamed disks to the history and selects its line.
    private void AddTask(BackupTask task, string? title = null)
    {
        var editor = new TaskEditorWindow(task, isNew: true, EmailConfigured, _tasks, DigestsOn,
            LastBackupLookup(task.Id)) { Owner = this };
        if (title is not null) editor.Title = title;

        if (editor.ShowDialog() != true) return;
        SaveTasks(tasks => tasks.Add(editor.Task));
        ApplyDiskRenames(editor);

        // Straight to its line, not the first one: with the grid sorted by name
        // that is often not where the task just added has landed.
        TaskGrid.SelectedItem = ((System.Collections.Generic.List<TaskRow>)TaskGrid.ItemsSource).First(r => r.Task.Id == editor.Task.Id);
    }

    // When the task last completed a backup to a given destination, as the
    // history records it.
    private Func<string, DateTime?> LastBackupLookup(Guid taskId) => key
        => new HistoryReader(_database).GetLastDestinationSuccess(taskId, key);

    private void ApplyDiskRenames(TaskEditorWindow editor)
    {
        var renames = editor.DiskRenames;
        if (renames.Count == 0) return;

        try { _database.RenameDisks(editor.Task.Id, renames.Select(p => (p.Key, p.Value)).ToList()); }
        catch (SqliteException) { /* the history keeps the old disk names */ }
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (TaskGrid.SelectedItem is TaskRow row) EditTask(row.Task.Id);
    }

    private void EditTask(Guid taskId)
    {
        var original = _tasks.FirstOrDefault(t => t.Id == taskId);
        if (original is null || IsBusy) return;

        var editor = new TaskEditorWindow(
            TaskStore.Clone(original),
            isNew: false,
            EmailConfigured,
            _tasks,
            DigestsOn,
            LastBackupLookup(original.Id)) { Owner = this };

        if (editor.ShowDialog() != true) return;

        SaveTasks(tasks =>
        {
            var index = tasks.FindIndex(t => t.Id == taskId);
            if (index < 0) return;
            // The one-off permission for a mass deletion is kept as it was
            // saved; the editor does not change it.
            editor.Task.AllowMassDeletionOnce = tasks[index].AllowMassDeletionOnce;
            tasks[index] = editor.Task;
        });

        ApplyDiskRenames(editor);
    }

    private void ToggleEnabled_Click(object sender, RoutedEventArgs e)
    {
        if (TaskGrid.SelectedItem is TaskRow row && !IsBusy)
        {
            var enable = !row.Task.Enabled;
            SaveTasks(tasks =>
            {
                if (tasks.FirstOrDefault(t => t.Id == row.Task.Id) is not { } task) return;
                task.Enabled = enable;
                if (enable) task.SwitchedOn(DateTime.UtcNow);
            });
        }
    }

    private async void TaskOpenDestination_Click(object sender, RoutedEventArgs e)
    {
        if (TaskGrid.SelectedItem is TaskRow row) await OpenDestinationFolderAsync(row.Task.Destination);
    }

    private async void TaskOpenOtherDestination_Click(object sender, RoutedEventArgs e)
    {
        if (TaskGrid.SelectedItem is TaskRow row
            && sender is FrameworkElement { Tag: string s } && int.TryParse(s, out var i)
            && i < row.Task.Destinations.Count)
            await OpenDestinationFolderAsync(row.Task.Destinations[i].Path);
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (TaskGrid.SelectedItem is TaskRow row)
            new RestoreWindow(TaskStore.Clone(row.Task), () => IsBusy,
                LastBackupLookup(row.Task.Id)) { Owner = this }.ShowDialog();
    }

    private void ShowTaskLog_Click(object sender, RoutedEventArgs e)
    {
        if (TaskGrid.SelectedItem is not TaskRow row) return;
        TaskFilter.SelectedItem = ((System.Collections.Generic.List<FilterItem>)TaskFilter.ItemsSource)
            .FirstOrDefault(i => i.TaskId == row.Task.Id);
        LogTab.IsSelected = true;
    }

    private void TaskGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (FindRow(e.OriginalSource) is not { Item: TaskRow row } gridRow)
        {
            e.Handled = true;
            return;
        }
        TaskGrid.SelectedItem = row;
        gridRow.Focus();

        var idle = !IsBusy;
        TaskMenuCancel.Visibility = _status.Current?.TaskId == row.Task.Id ? Visibility.Visible : Visibility.Collapsed;
        Tips.Enable(TaskMenuCancel, CancelRunButton.IsEnabled, CancelRunButton.ToolTip as string);
        var busyTip = idle ? null : Strings.Tip_Busy;
        var runTip = row.Task.Enabled ? busyTip : Strings.Tasks_DisabledHint;
        Tips.Enable(TaskMenuRun, idle && row.Task.Enabled, runTip);
        Tips.Enable(TaskMenuRunFull, idle && row.Task.Enabled, runTip, Strings.Tip_RunFull);
        TaskMenuRunFull.Visibility = row.Task.Type == BackupType.Full ? Visibility.Collapsed : Visibility.Visible;
        Tips.Enable(TaskMenuSimulate, idle, busyTip, Strings.Tip_Simulate);
        Tips.Enable(TaskMenuVerify, idle, busyTip, Strings.Tip_Verify);
        Tips.Enable(TaskMenuEdit, idle, busyTip);
        Tips.Enable(TaskMenuDuplicate, idle, busyTip);
        Tips.Enable(TaskMenuToggle, idle, busyTip);
        TaskMenuToggle.Header = row.Task.Enabled ? Strings.Menu_Disable : Strings.Menu_Enable;
        AppIcon.SetGlyph(TaskMenuToggle, row.Task.Enabled ? "\uE769" : "\uE73E");
        Tips.Enable(TaskMenuDelete, idle, busyTip);

        Tips.Enable(TaskMenuOpenDestination, CanOfferFolder(row.Task.Destination), Strings.Tip_DestinationUnreachable);
        foreach (var (item, i) in new[] { (TaskMenuOpenDestination2, 1), (TaskMenuOpenDestination3, 2) })
        {
            var path = i < row.Task.Destinations.Count ? row.Task.Destinations[i].Path : "";
            item.Header = string.Format(Strings.Menu_OpenDestinationN, i + 1);
            item.Visibility = path.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            Tips.Enable(item, CanOfferFolder(path), Strings.Tip_DestinationUnreachable);
        }

        TaskMenuMeasure.IsEnabled = !_measuring.ContainsKey(row.Task.Id);
    }

    private async void Measure_Click(object sender, RoutedEventArgs e)
    {
        if (TaskGrid.SelectedItem is not TaskRow row || _measuring.ContainsKey(row.Task.Id)) return;

        var task = row.Task;
        var cancel = new CancellationTokenSource();
        try
        {
            var measurement = _measuring[task.Id] = new Measurement(cancel);
            RefreshTasks();

            // The rows are rebuilt on every refresh, so the one being measured
            // is looked up again each time by its task id.
            var progress = new Progress<SourceMeasureProgress>(p =>
            {
                measurement.Progress = p;
                if (TaskGrid.ItemsSource is IEnumerable<TaskRow> current)
                    current.FirstOrDefault(r => r.Task.Id == task.Id)?.SizeChanged();
            });

            SourceMeasurement measured;
            try
            {
                measured = await SourceMeasurer.MeasureAsync(task, cancel.Token,
                    BackupTask.DestinationsOfOthers(_tasks, task.Id), progress);
            }
            catch (OperationCanceledException) { return; }
            finally { _measuring.Remove(task.Id); }

            if (measured.Succeeded)
                _database.SetSourceSize(task.Id, DateTime.UtcNow, measured.Files, measured.Bytes);

            RefreshTasks();

            if (measured.MissingSources.Count > 0)
                MessageDialog.Show(this,
                    string.Format(Strings.Measure_MissingSources, task.Name,
                        string.Join(Environment.NewLine, measured.MissingSources)),
                    "SelvaFen", MessageBoxButton.OK, MessageBoxImage.Warning);
            else if (measured.ErrorCode is not null)
                MessageDialog.Show(this,
                    string.Format(Strings.Measure_Failed, task.Name,
                        Format.EventMessage(measured.ErrorCode, measured.ErrorDetail)),
                    "SelvaFen", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            cancel.Dispose();
        }
    }

    private static DataGridRow? FindRow(object? source) => FindAncestor<DataGridRow>(source);

    private static T? FindAncestor<T>(object? source) where T : DependencyObject
    {
        DependencyObject? current = source as DependencyObject;
        while (current is not null && current is not T)
            current = (current is Visual or System.Windows.Media.Media3D.Visual3D)
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        return current as T;
    }

    // Offered for a folder that exists, and for any network path, whose
    // check could stall the menu.
    private static bool CanOfferFolder(string? path) =>
        !string.IsNullOrWhiteSpace(path) && (DestinationCheck.IsNetworkPath(path) || Directory.Exists(path));

    // Re-checked at the moment of use as well: the menu may have been drawn
    // a moment ago, and a disk does go away.
    private static void OpenFolder(string path)
    {
        if (Directory.Exists(path)) Explorer.OpenFolder(path);
    }

    // Checked off the dispatcher thread: a network share that has gone can
    // stall for the network timeout.
    private async Task OpenDestinationFolderAsync(string path)
    {
        if (await Task.Run(() => Directory.Exists(path))) OpenFolder(path);
        else MessageDialog.Show(this, string.Format(Strings.Log_DestinationUnavailable, path),
            "SelvaFen", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (TaskGrid.SelectedItem is not TaskRow row) return;
        if (IsBusy) return; // the menu can still be open when a run starts

        if (MessageDialog.Show(this, string.Format(Strings.Tasks_DeleteConfirm, row.Name), "SelvaFen",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;

        var id = row.Task.Id;

        // A run under way works with a copy of the task: removing it here
        // would orphan the run.
        if (_status.Current?.TaskId == id)
        {
            MessageDialog.Show(this, Strings.Tasks_OneAtATime, "SelvaFen", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        SaveTasks(tasks => tasks.RemoveAll(t => t.Id == id));

        // Its file catalog goes with it.
        _database.DeleteCatalog(id);

        // Its logged runs are removed only when the user says so.
        var runs = _history.CountRuns(id);
        if (runs > 0 && MessageDialog.Show(this, string.Format(Strings.Tasks_DeleteHistoryConfirm, runs.ToString("N0"), row.Name),
                "SelvaFen", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes)
        {
            _database.DeleteRuns(id, onlyProblems: false);
            if (LogTab.IsSelected) RefreshLog(selectNewest: false);
        }
    }

    private async void Run_Click(object sender, RoutedEventArgs e) => await RunSelectedAsync(forceFull: false);
    private async void RunFull_Click(object sender, RoutedEventArgs e) => await RunSelectedAsync(forceFull: true);
    private async void Simulate_Click(object sender, RoutedEventArgs e) => await RunSelectedAsync(forceFull: false, simulate: true);

    private async void Verify_Click(object sender, RoutedEventArgs e)
    {
        if (TaskGrid.SelectedItem is not TaskRow row || IsBusy) return;

        var ask = MessageDialog.Show(this, string.Format(Strings.Verify_Confirm, row.Task.Name),
            "SelvaFen", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);
        if (ask == MessageBoxResult.Yes)
            await RunTaskAsync(row.Task, forceFull: false, simulate: false, verify: true);
    }

    private async Task RunSelectedAsync(bool forceFull, bool simulate = false)
    {
        if (TaskGrid.SelectedItem is TaskRow row) await RunTaskAsync(row.Task, forceFull, simulate);
    }

    private async Task RunTaskAsync(BackupTask task, bool forceFull, bool simulate, bool verify = false)
    {
        if (IsBusy)
        {
            MessageDialog.Show(this, Strings.Tasks_OneAtATime, "SelvaFen", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // A disabled task can still be simulated or verified.
        if (!task.Enabled && !simulate && !verify)
        {
            MessageDialog.Show(this, Strings.Tasks_DisabledHint, "SelvaFen", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Remembered first: the reply may already carry the run's status
        // (ApplyStatus below).
        _simulationAsked = simulate || verify ? task.Id : null;
        _askedKind = verify ? RunKind.Verification : RunKind.Simulation;

        // Through the service when it is there; without it the backup runs
        // right here (BackupRunner.Start).
        StartResult? result = null;
        ServiceResponse? response = null;
        if (_remote)
        {
            response = await SendToServiceAsync(new ServiceRequest
            {
                Op = verify ? ServiceOp.StartVerification : simulate ? ServiceOp.StartSimulation : ServiceOp.Start,
                TaskId = task.Id,
                Full = forceFull
            });
            result = response?.Start ?? StartResult.Busy;

            // No need to wait for the poll: show it now.
            if (response?.Status is { } sent) ApplyStatus(sent, remote: true);
        }

        if (response is null)
        {
            result = _runner.Start(task.Id, forceFull, simulate, verify);
            ApplyStatus(_runner.GetStatus(), remote: false);
        }

        if (result != StartResult.Started) _simulationAsked = null;

        switch (result)
        {
            case StartResult.Busy:
                MessageDialog.Show(this, Strings.Tasks_OneAtATime, "SelvaFen", MessageBoxButton.OK, MessageBoxImage.Information);
                break;

            case StartResult.Disabled:
                MessageDialog.Show(this, Strings.Tasks_DisabledHint, "SelvaFen", MessageBoxButton.OK, MessageBoxImage.Information);
                break;

            case StartResult.NotFound:
                _tasks = _store.Load();
                RefreshTasks();
                break;
        }
    }

    private void ShowProgress(RunSnapshot p)
    {
        var action = p.Kind switch
        {
            RunKind.Scheduled => Strings.Tasks_RunningScheduledTitle,
            RunKind.ManualFull => Strings.Tasks_RunningFullTitle,
            RunKind.Simulation => Strings.Tasks_RunningSimulatedTitle,
            RunKind.Verification => Strings.Tasks_RunningVerificationTitle,
            _ => Strings.Tasks_RunningTitle,
        };
        RunTitle.Text = string.Format(action, p.TaskName);

        // The size of the task's sources, once the scan has counted it.
        if (p.TaskBytes is { } taskBytes && p.TaskFiles is { } taskFiles)
        {
            RunTitle.Text += " · " + string.Format(Strings.Progress_TaskTotal,
                Format.Bytes(taskBytes), taskFiles.ToString("N0"));

            // Carried into the grid once per run.
            if (!_shownScanned)
            {
                _shownScanned = true;
                RefreshTasks();
            }
        }

        // Cancelling is refused while the report is mailed and while the
        // closing actions run.
        var saving = p.Emailing || p.Phase == BackupPhase.ActionsAfter;
        Tips.Enable(CancelRunButton, !p.CancelRequested && !saving, saving ? Strings.Tip_CannotCancel : null);

        // A power action at the end of the run, in place of a phase.
        if (p.PowerAction is { } kind)
        {
            RunPhase.Text = string.Format(Strings.Phase_Power, SelvaFen.Core.Running.TaskActions.Describe(new TaskAction { Kind = kind }));
            RunProgress.IsIndeterminate = true;
            PathTrim.SetPath(RunFile, "");
            return;
        }

        if (p.Emailing)
        {
            RunPhase.Text = Strings.Phase_Email;
            RunProgress.IsIndeterminate = true;
            PathTrim.SetPath(RunFile, "");
            return;
        }

        // Only a task with more than one destination names which one is
        // being written.
        var where = p.TargetCount > 1
            ? string.Format(Strings.Progress_Target, p.Target + 1, p.TargetCount) + " · "
            : "";

        switch (p.Phase)
        {
            case BackupPhase.Scanning:
            case BackupPhase.Scanned:
                RunPhase.Text = Strings.Phase_Scanning;
                RunProgress.IsIndeterminate = true;
                PathTrim.SetPath(RunFile, "");
                break;

            case BackupPhase.Comparing:
                RunPhase.Text = Strings.Phase_Comparing;
                RunProgress.IsIndeterminate = true;
                break;

            case BackupPhase.Awaiting:
                RunPhase.Text = where + Strings.Phase_Comparing;
                RunProgress.IsIndeterminate = true;
                PathTrim.SetPath(RunFile, "");
                break;

            case BackupPhase.Copying:
            case BackupPhase.Verifying:
                // The speed is measured from when copying started, over at
                // least half a second; no remaining time before there is one.
                var elapsed = Math.Max(0.5, (DateTime.UtcNow - (p.CopyStartedUtc ?? DateTime.UtcNow)).TotalSeconds);
                var speed = p.BytesDone / elapsed;
                var remaining = speed > 0 ? TimeSpan.FromSeconds(Math.Max(0, p.BytesTotal - p.BytesDone) / speed) : (TimeSpan?)null;

                RunProgress.IsIndeterminate = false;
                RunProgress.Value = p.BytesTotal > 0 ? (double)p.BytesDone / p.BytesTotal : 0;

                var verb = p.Phase == BackupPhase.Verifying ? Strings.Phase_Verifying
                    : string.IsNullOrEmpty(p.Destination) ? Strings.Phase_Copying
                    : string.Format(Strings.Phase_CopyingTo, p.Destination);

                RunPhase.Text = where + verb + " · " + string.Format(Strings.Progress_Detail,
                    p.FilesDone.ToString("N0"),
                    p.FilesTotal.ToString("N0"),
                    Format.Bytes(p.BytesDone),
                    Format.Bytes(p.BytesTotal),
                    Format.Bytes((long)speed),
                    Format.Duration(remaining));
                PathTrim.SetPath(RunFile, p.CurrentFile);
                break;

            case BackupPhase.RotatingVerify:
                // A rotating verification reports the seconds spent in
                // FilesTotal and the seconds allowed in BytesTotal: the bar
                // shows the share of the time used.
                var done = p.FilesTotal;
                var allowed = p.BytesTotal;
                RunProgress.IsIndeterminate = false;
                RunProgress.Value = allowed > 0 ? Math.Min(1, (double)done / allowed) : 0;
                RunPhase.Text = where + string.Format(
                    Strings.Phase_RotatingVerify,
                    p.FilesDone.ToString("N0"),
                    Format.Bytes(p.BytesDone),
                    Format.Bytes(done > 0 ? p.BytesDone / done : 0),
                    Format.Duration(TimeSpan.FromSeconds(Math.Max(0, allowed - done))));
                PathTrim.SetPath(RunFile, p.CurrentFile);
                break;

            case BackupPhase.Retrying:
                RunPhase.Text = where + Strings.Phase_Retrying;
                RunProgress.IsIndeterminate = true;
                break;

            case BackupPhase.Cleanup:
                RunPhase.Text = where + Strings.Phase_Cleaning;
                RunProgress.IsIndeterminate = true;
                PathTrim.SetPath(RunFile, "");
                break;

            case BackupPhase.SavingConfig:
                RunPhase.Text = where + Strings.Phase_SavingConfig;
                RunProgress.IsIndeterminate = true;
                PathTrim.SetPath(RunFile, "");
                break;

            case BackupPhase.WaitingDestination:
                RunPhase.Text = where + Strings.Phase_WaitingDestination;
                RunProgress.IsIndeterminate = true;
                PathTrim.SetPath(RunFile, p.CurrentFile);
                break;

            case BackupPhase.ActionsBefore:
            case BackupPhase.ActionsAfter:
                // The actions the task runs before and after the backup.
                RunPhase.Text = p.Phase == BackupPhase.ActionsBefore
                    ? Strings.Phase_ActionsBefore
                    : Strings.Phase_ActionsAfter;
                RunProgress.IsIndeterminate = true;
                PathTrim.SetPath(RunFile, p.CurrentFile);
                break;

            case BackupPhase.Completed:
                // Shown briefly before the panel disappears.
                RunPhase.Text = Strings.Phase_Done;
                RunProgress.IsIndeterminate = false;
                RunProgress.Value = 1;
                break;
        }
    }

    private async void CancelRun_Click(object sender, RoutedEventArgs e)
    {
        CancelRunButton.IsEnabled = false;

        if (_remote) await SendToServiceAsync(new ServiceRequest { Op = ServiceOp.Cancel });
        else _runner.Cancel();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing in the middle of a copy would leave destinations incomplete;
        // say so rather than doing it silently.
        if (IsBusy && !_remote)
        {
            e.Cancel = true;

            if (!_closeAfterRun &&
                MessageDialog.Show(this, Strings.Tasks_CloseWhileRunning, "SelvaFen", MessageBoxButton.YesNo,
                    MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                _closeAfterRun = true;
                CancelRun_Click(this, new RoutedEventArgs());
            }
        }
        else if (IsLoaded && !_closeAfterRun && Settings.HasChanges &&
                 MessageDialog.Show(this, Strings.Settings_CloseUnsaved,
                     "SelvaFen", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            e.Cancel = true;
            SettingsTab.IsSelected = true;
        }

        // Measurements still running are cancelled with the window.
        if (!e.Cancel) foreach (var measurement in _measuring.Values) measurement.Cancel.Cancel();

        base.OnClosing(e);
    }

    // ---- log -----------------------------------------------------------

    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ReferenceEquals(e.Source, Tabs) && LogTab.IsSelected) RefreshLog();
        if (ReferenceEquals(e.Source, Tabs) && StatsTab.IsSelected) StatsView.Refresh();
        if (ReferenceEquals(e.Source, Tabs) && AboutTab.IsSelected) About.Refresh(ServiceStatusText.Text);
    }

    private void LogFilter_Changed(object sender, RoutedEventArgs e)
    {
        if (IsLoaded) RefreshLog();
    }

    private void RefreshLog_Click(object sender, RoutedEventArgs e) => RefreshLog();

    private void RefreshLog(bool selectNewest = false)
    {
        var selected = selectNewest ? null : (RunGrid.SelectedItem as RunRow)?.Run.Id;
        var filter = TaskFilter.SelectedItem as FilterItem;

        var runs = _history.GetRuns(filter?.TaskId, OnlyProblems.IsChecked == true, null, 500);

        // The results per destination, for the runs that wrote to several.
        var targets = _history.GetTargets(runs.Where(r => r.HasSeveralTargets).Select(r => r.Id).ToList());
        var rows = runs.Select(r => new RunRow(r, targets.GetValueOrDefault(r.Id))).ToList();

        RunGrid.ItemsSource = rows;
        RunGrid.SelectedItem = rows.FirstOrDefault(r => r.Run.Id == selected) ?? rows.FirstOrDefault();

        // The detail panel only lasts as long as the selection — after the
        // grid has settled on the new one, not before.
        if (RunGrid.SelectedItem is null) ShowRun(null);

        UpdateLogButtons();
    }

    private void UpdateLogButtons()
    {
        Tips.Enable(DeleteAllRunsButton, !IsBusy && RunGrid.Items.Count > 0, IsBusy ? Strings.Tip_Busy : null);
    }

    private void RunGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (FindRow(e.OriginalSource) is not { Item: RunRow row } gridRow)
        {
            e.Handled = true;
            return;
        }
        if (!RunGrid.SelectedItems.Contains(row)) RunGrid.SelectedItem = row;
        gridRow.Focus();

        var single = RunGrid.SelectedItems.Count == 1;
        var task = single ? _tasks.FirstOrDefault(t => t.Id == row.Run.TaskId) : null;
        var idle = !IsBusy;

        RunMenuOpenReport.IsEnabled = single;
        RunMenuSaveReport.IsEnabled = single;
        Tips.Enable(RunMenuOpenDestination,
            single && ShownDestination() is { } destination && CanOfferFolder(destination),
            single && ShownDestination() is not null ? Strings.Tip_DestinationUnreachable : null);
        var busyTip = idle ? null : Strings.Tip_Busy;
        var editTip = single && task is null ? Strings.Tip_TaskDeleted : busyTip;
        Tips.Enable(RunMenuEditTask, task is not null && idle, editTip);
        Tips.Enable(RunMenuDelete, idle, busyTip);

        // Running again is offered for a run that failed or was cancelled;
        // for a disabled task only a simulation or a verification is run
        // again.
        RunMenuRunAgain.Visibility = single && row.Run.Status is RunStatus.Failed or RunStatus.Cancelled
            ? Visibility.Visible : Visibility.Collapsed;
        var canRunAgain = task is not null && (task.Enabled || !row.Run.IsBackup);
        Tips.Enable(RunMenuRunAgain, task is not null && idle && canRunAgain,
            task is null ? Strings.Tip_TaskDeleted
            : !canRunAgain ? Strings.Tasks_DisabledHint
            : busyTip);
    }

    private async void RunAgain_Click(object sender, RoutedEventArgs e)
    {
        if (RunGrid.SelectedItem is not RunRow row) return;
        if (_tasks.FirstOrDefault(t => t.Id == row.Run.TaskId) is not { } task) return;

        await RunTaskAsync(task, forceFull: false, simulate: row.Run.Simulated, verify: row.Run.Verification);
    }

    private void RunGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        if (FindRow(e.OriginalSource) is not { Item: RunRow row }) return;
        if (RunGrid.SelectedItems.Count != 1 || _shownRun?.Id != row.Run.Id) return;
        OpenReport_Click(sender, e);
    }

    private void RunGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Delete && RunGrid.SelectedItems.Count > 0 && !IsBusy)
        {
            e.Handled = true;
            DeleteRun_Click(sender, e);
        }
    }

    private void RunEditTask_Click(object sender, RoutedEventArgs e)
    {
        if (_shownRun is not null) EditTask(_shownRun.TaskId);
    }

    private void DeleteRun_Click(object sender, RoutedEventArgs e)
    {
        var runs = RunGrid.SelectedItems.OfType<RunRow>().Select(r => r.Run).ToList();
        if (runs.Count == 0) return;
        if (IsBusy) return;

        var message = runs.Count == 1
            ? string.Format(Strings.Log_DeleteRunConfirm, runs[0].TaskName, Format.LocalTime(runs[0].StartedUtc))
            : string.Format(Strings.Log_DeleteSelectedConfirm, runs.Count.ToString("N0"));

        if (MessageDialog.Show(this, message, "SelvaFen", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;

        // A run may have started while the question was open.
        if (BackupStartedMeanwhile()) return;

        // One statement for the whole selection rather than one per run
        // (Database.DeleteRuns).
        _database.DeleteRuns(runs.Select(r => r.Id).ToList());
        RefreshLog();
        RefreshTasks();
    }

    // History is not deleted while a backup runs.
    private bool BackupStartedMeanwhile()
    {
        if (!IsBusy) return false;
        MessageDialog.Show(this, Strings.Tasks_OneAtATime, "SelvaFen", MessageBoxButton.OK, MessageBoxImage.Information);
        return true;
    }

    // Deletes every run the log's filters show.
    private void DeleteAllRuns_Click(object sender, RoutedEventArgs e)
    {
        if (IsBusy) return;
        var filter = TaskFilter.SelectedItem as FilterItem;
        var onlyProblems = OnlyProblems.IsChecked == true;

        var count = _history.CountRuns(filter?.TaskId, onlyProblems);
        if (count == 0) return;

        var message = filter?.TaskId is null && !onlyProblems
            ? string.Format(Strings.Log_DeleteAllConfirmAll, count.ToString("N0"))
            : string.Format(Strings.Log_DeleteAllConfirm, count.ToString("N0"),
                (filter?.Label ?? Strings.Log_AllTasks) + (onlyProblems ? " · " + Strings.Log_OnlyProblems : ""));

        if (MessageDialog.Show(this, message, "SelvaFen", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;

        // And again once the prompt has closed (BackupStartedMeanwhile).
        if (BackupStartedMeanwhile()) return;

        _database.DeleteRuns(filter?.TaskId, onlyProblems);
        RefreshLog();
        RefreshTasks();
    }

    private void RunGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var count = RunGrid.SelectedItems.Count;
        ShowRun(count == 1 ? (RunGrid.SelectedItem as RunRow)?.Run : null, count);
    }

    private RunSummary? _shownRun;

    private void ShowRun(RunSummary? run, int selectedCount = 0)
    {
        _shownRun = run;

        DetailPanel.Visibility = run is null ? Visibility.Collapsed : Visibility.Visible;
        DetailPlaceholder.Visibility = run is null ? Visibility.Visible : Visibility.Collapsed;

        if (run is null)
        {
            DetailPlaceholder.Text = selectedCount > 1
                ? string.Format(Strings.Log_MultipleSelected, selectedCount.ToString("N0"))
                : Strings.Log_SelectRun;
            return;
        }

        DetailBadge.Background = Format.StatusBrush(run.Status);
        DetailStatus.Text = Format.Status(run.Status);
        DetailTitle.Text = run.TaskName;
        DetailSubtitle.Text = (run.Simulated ? Strings.Log_SimulatedRun + " · "
            : run.Verification ? SelvaFen.Core.Resources.Texts.Report_Verification + " · " : "")
            + $"{Format.LocalTime(run.StartedUtc)} · {Format.Type(run.BackupType)} · {Format.Duration(run.Duration)}";

        // The copies behind the run's header — several only when the task
        // has several destinations.
        _shownTargets = _history.GetTargets(run.Id);

        // The first destination that did not succeed; for a run with
        // warnings, else a skipped one; else the first.
        _shownTarget = _shownTargets.FirstOrDefault(t => t.Status is not (RunStatus.Success or RunStatus.Skipped))
            ?? (run.Status == RunStatus.Warning ? _shownTargets.FirstOrDefault(t => t.Status == RunStatus.Skipped) : null)
            ?? _shownTargets.FirstOrDefault();

        _fillingTargets = true;
        TargetBox.ItemsSource = _shownTargets.Select(t => new TargetItem(t)).ToList();
        TargetBox.SelectedIndex = _shownTarget is null ? -1 : _shownTargets.IndexOf(_shownTarget);
        TargetBox.Visibility = run.HasSeveralTargets ? Visibility.Visible : Visibility.Collapsed;
        _fillingTargets = false;

        ShowTarget();
    }

    private void ShowTarget()
    {
        if (_shownRun is null) return;

        StatsList.ItemsSource = RunFacts.For(_shownRun.HasSeveralTargets && _shownTarget is { } t ? t.Apply(_shownRun) : _shownRun);

        OpenDestinationButton.Visibility = ShownDestination() is null ? Visibility.Collapsed : Visibility.Visible;

        LoadEvents();
        LoadFiles();
    }

    private void TargetBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_fillingTargets || TargetBox.SelectedItem is not TargetItem item) return;
        _shownTarget = item.Target;
        ShowTarget();
    }

    // Events and files are filtered by destination only for a run that
    // wrote to several.
    private int? ShownTargetFilter =>
        _shownRun?.HasSeveralTargets == true ? _shownTarget?.Index : null;

    // The destination of the target on screen, or of the first one.
    private string? ShownDestination() => DestinationOf(_shownTarget?.Index ?? 0);

    // What the run recorded for the given target; for the first one, what
    // the task says now when the run recorded nothing.
    private string? DestinationOf(int target)
    {
        if (_shownRun is null) return null;
        var written = _shownTargets.FirstOrDefault(t => t.Index == target)?.Destination;
        var configured = target == 0 ? _tasks.FirstOrDefault(t => t.Id == _shownRun.TaskId)?.Destination : null;
        return !string.IsNullOrWhiteSpace(written ?? configured) ? written ?? configured : null;
    }

    private RunTarget? _shownTarget;
    private List<RunTarget> _shownTargets = [];
    private bool _fillingTargets;

    private void ShowInfo_Changed(object sender, RoutedEventArgs e) => LoadEvents();

    private void LoadEvents()
    {
        if (_shownRun is null) return;

        var events = _history.GetEvents(_shownRun.Id, ShowInfo.IsChecked == true, ShownTargetFilter);
        var rows = events.Select(ev => new EventRow(ev)).ToList();
        EventList.ItemsSource = rows;

        NoEventsText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        NoEventsText.Text = ShownTargetFilter is null ? Strings.Log_NoEvents : Strings.Log_NoEventsTarget;

        UpdateAllowDeletions(events.Any(ev => ev.Code == "MassDeletionBlocked"));
    }

    // The list's own context menu; a right click on an unselected line
    // selects it first.
    private void EventList_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (FindAncestor<ListBoxItem>(e.OriginalSource) is not { DataContext: EventRow row } listItem)
        {
            e.Handled = true;
            return;
        }

        if (!EventList.SelectedItems.Contains(row)) EventList.SelectedItem = row;
        listItem.Focus();

        var single = EventList.SelectedItems.Count == 1;
        EventMenuOpenFolder.IsEnabled = single && row.FullPath is not null;

        // Excluding it is only asked where the path is inside one of this
        // task's folders: a rule for anything else would belong to no task
        // at all (ExclusionPick.SourceOf).
        var task = single ? ShownTask() : null;
        var path = row.FullPath?.TrimEnd('\\');
        var inside = task is not null && path is not null && ExclusionPick.SourceOf(task.Sources, path) is not null;

        // A local path that is a folder now is excluded as a folder; a file
        // can also be excluded by the folder it is in.
        var isFolder = inside && !path!.StartsWith("\\\\", StringComparison.Ordinal)
            && Directory.Exists(path);
        var underAFolder = inside && ExclusionPick.Parent(task!.Sources, path!) is not null;
        EventMenuExcludeFile.Visibility = inside && !isFolder ? Visibility.Visible : Visibility.Collapsed;
        EventMenuExcludeFolder.Visibility = isFolder || underAFolder ? Visibility.Visible : Visibility.Collapsed;
        EventMenuExcludeSeparator.Visibility = inside ? Visibility.Visible : Visibility.Collapsed;
    }

    private BackupTask? ShownTask() =>
        _shownRun is null ? null : _tasks.FirstOrDefault(t => t.Id == _shownRun.TaskId);

    private void CopyEvents_Click(object sender, RoutedEventArgs e)
    {
        // The selected events, in list order.
        var lines = EventList.Items.OfType<EventRow>()
            .Where(EventList.SelectedItems.Contains)
            .Select(r => r.ToString()).ToList();

        if (lines.Count == 0) return;

        try
        {
            Clipboard.SetText(string.Join(Environment.NewLine, lines));
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            // the clipboard is in use by another program
        }
    }

    private async void EventOpenFolder_Click(object sender, RoutedEventArgs e)
    {
        if (EventList.SelectedItem is EventRow { FullPath: { } path })
        {
            // The path may be on a network share, so the two checks run off
            // the dispatcher thread.
            var (fileExists, dirExists) = await Task.Run(() => (File.Exists(path), Directory.Exists(path)));

            if (dirExists) OpenFolder(path);
            else if (fileExists) RestoreWindow.ShowInExplorer(path);
            else MessageDialog.Show(this, string.Format(Strings.Log_PathNotFound, path),
                "SelvaFen", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void EventExcludeFile_Click(object sender, RoutedEventArgs e) => ExcludeFromEvent(folder: false);
    private void EventExcludeFolder_Click(object sender, RoutedEventArgs e) => ExcludeFromEvent(folder: true);

    private async void ExcludeFromEvent(bool folder)
    {
        if (EventList.SelectedItem is not EventRow { FullPath: { } full } || ShownTask() is not { } task) return;
        var path = full.TrimEnd('\\');

        // The log cannot say whether what it names is a folder or a file,
        // so the question is asked of the disk as it is now, off the
        // dispatcher thread.
        var isFolder = await Task.Run(() => Directory.Exists(path));
        var target = path;
        if (isFolder) folder = true;
        else if (folder) target = Path.GetDirectoryName(path) ?? path;

        if (ExcludeDialog.Ask(this, task, target, folder) is not { } rule) return;

        var id = task.Id;
        SaveTasks(tasks =>
        {
            if (tasks.FirstOrDefault(t => t.Id == id) is { } saved
                && !saved.ExcludeMasks.Contains(rule, StringComparer.OrdinalIgnoreCase))
                saved.ExcludeMasks.Add(rule);
        });
    }

    // Offered for the newest run of a task when the mass-deletion guard
    // stopped it, and only while no backup is running.
    private void UpdateAllowDeletions(bool blocked)
    {
        var task = _tasks.FirstOrDefault(t => t.Id == _shownRun?.TaskId);
        var newest = task is not null
            && _history.GetLastRuns().GetValueOrDefault(task.Id)?.Id == _shownRun?.Id;

        var offer = blocked && newest && !IsBusy;
        AllowDeletionsButton.Visibility = offer && task?.AllowMassDeletionOnce != true ? Visibility.Visible : Visibility.Collapsed;

        // Once allowed, a note takes the button's place.
        AllowDeletionsText.Visibility = offer && task?.AllowMassDeletionOnce == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void AllowDeletions_Click(object sender, RoutedEventArgs e)
    {
        var task = _tasks.FirstOrDefault(t => t.Id == _shownRun?.TaskId);
        if (task is null) return;

        if (MessageDialog.Show(this, string.Format(Strings.Log_AllowDeletionsConfirm, task.Name),
                "SelvaFen", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;

        // One mass deletion allowed on the task's next run
        // (BackupTask.AllowMassDeletionOnce).
        var id = task.Id;
        SaveTasks(tasks =>
        {
            if (tasks.FirstOrDefault(t => t.Id == id) is { } saved) saved.AllowMassDeletionOnce = true;
        });

        UpdateAllowDeletions(blocked: true);
    }

    // ---- files of a run ------------------------------------------------

    private void FileSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        FileSearchPlaceholder.Visibility = FileSearch.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        _searchDelay.Stop();
        _searchDelay.Start();
    }

    private void LoadFiles()
    {
        if (_shownRun is null) return;

        var rows = _history.GetFiles(_shownRun.Id, FileSearch.Text, FileListLimit, ShownTargetFilter)
            .Select(f => new FileRow(f)).ToList();
        FileGrid.ItemsSource = rows;

        var total = _history.CountFiles(_shownRun.Id, ShownTargetFilter);
        if (string.IsNullOrWhiteSpace(FileSearch.Text)) FileCountText.Text = string.Format(Strings.Log_FileCount, total.ToString("N0"));
        else
        {
            // The matches are counted apart only when the list is full.
            var shown = rows.Count < FileListLimit ? rows.Count : _history.CountFiles(_shownRun.Id, ShownTargetFilter, FileSearch.Text);
            FileCountText.Text = string.Format(Strings.Log_FileCountFound, shown.ToString("N0"), total.ToString("N0"));
        }

        var limited = rows.Count >= FileListLimit;
        FilesLimitedText.Text = limited ? string.Format(Strings.Log_FilesLimited, FileListLimit.ToString("N0")) : "";
        FilesLimitedText.Visibility = limited ? Visibility.Visible : Visibility.Collapsed;
    }

    private void FileGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (FindRow(e.OriginalSource) is not { Item: FileRow row } gridRow)
        {
            e.Handled = true;
            return;
        }
        if (!FileGrid.SelectedItems.Contains(row)) FileGrid.SelectedItem = row;
        gridRow.Focus();

        // Offered when one file is selected and its destination is known
        // (DestinationOf).
        FileMenuShow.IsEnabled = FileGrid.SelectedItems.Count == 1 && DestinationOf(row.Target) is not null;

        // The versions need the task, which may have been deleted since.
        var taskExists = _tasks.Any(t => t.Id == _shownRun?.TaskId);
        Tips.Enable(FileMenuVersions, FileMenuShow.IsEnabled && taskExists,
            FileMenuShow.IsEnabled && !taskExists ? Strings.Tip_TaskDeleted : null);
    }

    // The stored copies of the file chosen in the run's list. The backup is opened and searched off the
    // dispatcher thread, as a share may stall; a file the run deleted is found in the versions it was moved to.
    private async void FileVersions_Click(object sender, RoutedEventArgs e)
    {
        if (FileGrid.SelectedItem is not FileRow file || DestinationOf(file.Target) is not { } destination
            || ShownTask() is not { } task) return;

        BackupBrowser browser;
        try { browser = await Task.Run(() => BackupBrowser.For(task, destination)); }
        catch (Exception ex) when (ex is Win32Exception or IOException or UnauthorizedAccessException
                                       or System.Security.Cryptography.CryptographicException)
        {
            ShowOpenFailed(destination, ex.Message);
            return;
        }

        using (browser)
        {
            // Its newest stored copy: the current one, else the newest version holding it.
            List<FileVersion> versions;
            try { versions = await Task.Run(() => browser.VersionsOf(file.Path)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
            {
                ShowOpenFailed(destination, ex.Message);
                return;
            }

            if (versions.Count == 0) ShowOpenFailed(destination, Strings.Restore_NoVersions);
            else
            {
                var entry = FileVersionsWindow.EntryFor(versions[0], Path.GetFileName(file.Path), file.Path);
                new FileVersionsWindow(task, browser, entry, () => IsBusy) { Owner = this }.ShowDialog();
            }
        }
    }

    private void ShowOpenFailed(string destination, string reason) =>
        MessageDialog.Show(this, string.Format(Strings.Restore_ErrOpen, destination, reason),
            "SelvaFen", MessageBoxButton.OK, MessageBoxImage.Warning);

    // The selected files' paths, one per line.
    private void CopyFilePath_Click(object sender, RoutedEventArgs e)
    {
        var paths = FileGrid.SelectedItems.OfType<FileRow>().Select(f => f.Path).ToList();
        if (paths.Count == 0) return;

        try { Clipboard.SetText(string.Join(Environment.NewLine, paths)); }
        catch (System.Runtime.InteropServices.COMException) { /* the clipboard is in use by another program */ }
    }

    // Off the dispatcher thread: a network share that has gone can stall
    // for the network timeout.
    private async void ShowFileInBackup_Click(object sender, RoutedEventArgs e)
    {
        if (FileGrid.SelectedItem is not FileRow file || DestinationOf(file.Target) is not { } destination) return;

        // The version folder of this row's destination, or of the run when
        // it has no record of that destination.
        var version = _shownTargets.FirstOrDefault(t => t.Index == file.Target) is { } shownTarget
            ? shownTarget.VersionFolder
            : _shownRun!.VersionFolder;

        // The current copy, and the version folder older copies were moved
        // to; a deleted file is looked for among the versions first.
        var current = Path.Combine(destination, "SelvaFen-Current", file.Path);
        var inHistory = version is not null ? Path.Combine(destination, "SelvaFen-Versions", version, file.Path) : null;

        var first = file.Action == FileAction.Deleted ? inHistory : current;
        var second = file.Action == FileAction.Deleted ? current : inHistory;

        var found = await Task.Run<(string?, bool, string?)>(() =>
        {
            if (new[] { first, second }.FirstOrDefault(p => p is not null && File.Exists(p)) is { } exact) return (exact, true, null);

            if (!Directory.Exists(destination)) return (null, false, null);

            // Neither copy has the file: the nearest folder that still
            // exists is shown instead.
            var folder = Path.GetDirectoryName(current);
            while (folder is not null && !Directory.Exists(folder)) folder = Path.GetDirectoryName(folder);

            return (null, true, folder);
        });

        if (found.Item1 is not null) Explorer.Select(found.Item1);
        else if (!found.Item2) await OpenDestinationFolderAsync(destination);
        else if (found.Item3 is not null) Explorer.OpenFolder(found.Item3);
    }

    // ---- messages ------------------------------------------------------

    // Whether mail is set up well enough for a report to be sent.
    private bool EmailConfigured => _settingsStore.Load().Email.CanSend;

    // Whether mail can be sent and a daily or weekly digest is switched on.
    private bool DigestsOn =>
        _settingsStore.Load().Email is { CanSend: true } mail && (mail.DailyDigest || mail.WeeklyDigest);

    // ---- reports -------------------------------------------------------

    private string? BuildShownReport()
    {
        if (_shownRun is null) return null;

        var task = _tasks.FirstOrDefault(t => t.Id == _shownRun.TaskId);
        return ReportBuilder.BuildReport(ReportData.Load(_history, _shownRun, task));
    }

    private void OpenReport_Click(object sender, RoutedEventArgs e)
    {
        var html = BuildShownReport();
        if (html is null) return;

        var folder = Path.Combine(Path.GetTempPath(), "SelvaFen", "Rapporti");
        Directory.CreateDirectory(folder);

        var file = Path.Combine(folder, ReportBuilder.FileName(_shownRun!));
        File.WriteAllText(file, html, new UTF8Encoding(false));

        // Opened through Explorer, with the program .html files are
        // associated with.
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{file}\"") { UseShellExecute = true });
    }

    private void SaveReport_Click(object sender, RoutedEventArgs e)
    {
        if (_shownRun is null) return;

        var save = new SaveFileDialog
        {
            FileName = ReportBuilder.FileName(_shownRun),
            Filter = Strings.Report_SaveFilter,
            DefaultExt = ".html",
        };

        if (save.ShowDialog(this) == true)
            File.WriteAllText(save.FileName, BuildShownReport(), new UTF8Encoding(false));
    }

    private async void OpenDestination_Click(object sender, RoutedEventArgs e)
    {
        if (ShownDestination() is { } destination) await OpenDestinationFolderAsync(destination);
    }

    private sealed record FilterItem(string Label, Guid? TaskId)
    {
        public override string ToString() => Label;
    }
}
