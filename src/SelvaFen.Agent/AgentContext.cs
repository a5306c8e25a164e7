using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using SelvaFen.Core.Model;
using SelvaFen.Core.Reporting;
using SelvaFen.Core.Resources;
using SelvaFen.Core.Service;
using SelvaFen.Core.Storage;
using SelvaFen.Core.Updates;

namespace SelvaFen.Agent;

/// <summary>
/// The tray agent: an icon whose tooltip tells how the backups stand, read from the service every few seconds; a notice
/// when a run failed or ended with warnings and, at most once a day, when tasks are overdue; the offer of a new version
/// found at start; a menu to open the window, install the offered update or exit.
/// </summary>
internal sealed class AgentContext : ApplicationContext
{
    /// <summary>The window's argument that opens it on the update offer (MainWindow.UpdatesArgument).</summary>
    private const string UpdatesArgument = "--updates";

    /// <summary>The longest text NotifyIcon accepts.</summary>
    private const int TooltipLimit = 127;

    /// <summary>How many overdue tasks are named before "…and n more".</summary>
    private const int OverdueShown = 3;

    /// <summary>How often the status is read; the service refreshes its own every 10 seconds.</summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

    /// <summary>How long the overdue notice stays quiet after it was shown.</summary>
    private static readonly TimeSpan OverdueRepeat = TimeSpan.FromDays(1);

    private readonly CultureInfo _windowsCulture = CultureInfo.CurrentUICulture;
    /// <summary>
    /// The pipe name is derived from this environment's data paths, so the agent reaches the
    /// service that works on the same files.
    /// </summary>
    private readonly AgentStatusClient _client = new(ServiceNames.AgentPipeFor(SelvaFenPaths.FromEnvironment()));
    private readonly CancellationTokenSource _stop = new();
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = (int)PollInterval.TotalMilliseconds };
    private readonly ContextMenuStrip _menu = new();
    private readonly ToolStripMenuItem _openItem = new();
    private readonly ToolStripMenuItem _updateItem = new() { Visible = false };
    private readonly ToolStripMenuItem _exitItem = new();
    private readonly NotifyIcon _icon;
    private string? _language;
    /// <summary>
    /// Only touched on the UI thread, where Poll resumes after each await, so a plain bool keeps
    /// two reads from overlapping.
    /// </summary>
    private bool _polling;
    private bool _updateChecked;
    private bool _balloonOffersUpdate;

    public AgentContext()
    {
        _openItem.Font = new Font(_menu.Font, FontStyle.Bold);   // what a double click does
        _openItem.Click += (_, _) => Open(updates: false);
        _updateItem.Click += (_, _) => Open(updates: true);
        _exitItem.Click += (_, _) => ExitThread();
        _menu.Items.AddRange([_openItem, _updateItem, new ToolStripSeparator(), _exitItem]);
        _icon = new NotifyIcon
        {
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath),
            ContextMenuStrip = _menu,
        };
        _icon.DoubleClick += (_, _) => Open(updates: false);
        // A click opens the update page only if the balloon last shown was the update offer; any
        // later balloon resets the flag.
        _icon.BalloonTipClicked += (_, _) => Open(_balloonOffersUpdate);
        // _language starts as null, so "" counts as a change and the menu gets its texts before
        // the first status arrives.
        ApplyLanguage("");
        _icon.Text = Texts.Agent_NoService;
        _icon.Visible = true;

        _timer.Tick += Poll;
        _timer.Start();
        // The first read happens at once, not after the first 5-second tick.
        Poll(this, EventArgs.Empty);
    }

    protected override void ExitThreadCore()
    {
        // The timer is stopped first so that no tick starts a read after the token below is
        // cancelled.
        _timer.Stop();
        _timer.Dispose();
        // A read or update check still waiting ends with OperationCanceledException; the checks
        // after their awaits keep them away from the disposed icon.
        _stop.Cancel();
        _icon.Visible = false;
        _icon.Dispose();
        _menu.Dispose();
        base.ExitThreadCore();
    }

    /// <summary>Reads the status off the UI thread and shows it; a read still under way is not doubled.</summary>
    private async void Poll(object? sender, EventArgs e)
    {
        // A tick that comes while a slow read is still waiting returns at once; the timer keeps
        // ticking.
        if (_polling) return;
        _polling = true;
        AgentStatus? status;
        try
        {
            status = await Task.Run(() => _client.GetAsync(_stop.Token));
        }
        catch (OperationCanceledException)
        {
            return;
        }
        finally
        {
            // Cleared on every path, cancel included, so the next tick can read again.
            _polling = false;
        }

        // After exit the icon is disposed, so nothing below may touch it.
        if (_stop.IsCancellationRequested) return;
        // null means the service gave no answer: the tooltip says so, and there are no notices and
        // no update check.
        if (status is null)
        {
            _icon.Text = Texts.Agent_NoService;
            return;
        }

        ApplyLanguage(status.Language);
        _icon.Text = Tooltip(status);
        NoticeFinishedRun(status);
        NoticeOverdue(status);
        // The update setting comes from the service, so the check waits for the first status that
        // arrives and never runs again.
        if (!_updateChecked)
        {
            _updateChecked = true;
            if (status.CheckForUpdates) CheckForUpdates(status.SkippedUpdateVersion);
        }
    }

    /// <summary>Shows the texts in the language the settings name ("" = the one of Windows).</summary>
    private void ApplyLanguage(string language)
    {
        if (language == _language) return;
        _language = language;
        var culture = _windowsCulture;
        // A name Windows does not know keeps Windows' own culture.
        if (language.Length > 0)
        {
            try
            {
                culture = CultureInfo.GetCultureInfo(language);
            }
            catch (CultureNotFoundException) { }
        }

        CultureInfo.CurrentUICulture = culture;
        Texts.Culture = culture;
        // Menu items keep their text until they are set again, so every language change sets them
        // here.
        _openItem.Text = Texts.Agent_Open;
        _updateItem.Text = Texts.Agent_UpdateMenu;
        _exitItem.Text = Texts.Agent_Exit;
    }

    private static string Tooltip(AgentStatus status)
    {
        var lines = new List<string>
        {
            status.RunningTask is { } running
                ? status.RunningPercent is { } percent
                    ? string.Format(Texts.Agent_RunningPercent, running, percent)
                    : string.Format(Texts.Agent_Running, running)
                : status.Overall switch
                {
                    AgentOverall.AllGood => Texts.Agent_AllGood,
                    AgentOverall.SomeWarnings => Texts.Agent_SomeWarnings,
                    AgentOverall.SomeFailed => Texts.Agent_SomeFailed,
                    AgentOverall.Overdue => Texts.Agent_Overdue,
                    _ => Texts.Agent_NoRuns,
                },
        };
        if (status.LastRunTask is { } last && status.LastRunStatus is { } result)
            lines.Add(string.Format(Texts.Agent_Last, last, TextFormat.Status(result)));
        if (status.NextTask is { } next && status.NextRunUtc is { } nextUtc)
            lines.Add(string.Format(Texts.Agent_Next, next, TextFormat.LocalTime(nextUtc)));
        lines.AddRange(OverdueLines(status.Overdue));

        // Whole lines while they fit; the first one is cut if it alone is too long.
        var text = lines[0];
        foreach (var line in lines.Skip(1))
        {
            // The 1 is the "\n". With 100 characters so far, a 30-character line makes 131 > 127,
            // so that line and every later one are left out.
            if (text.Length + 1 + line.Length > TooltipLimit) break;
            text += "\n" + line;
        }

        // 126 characters plus "…" is exactly 127.
        return text.Length <= TooltipLimit ? text : text[..(TooltipLimit - 1)] + "…";
    }

    private static IEnumerable<string> OverdueLines(List<AgentOverdue> overdue)
    {
        foreach (var task in overdue.Take(OverdueShown))
            yield return string.Format(Texts.Agent_OverdueLine, task.Task, task.Days);
        // With 5 overdue tasks this gives 3 named lines plus one line for the 2 others.
        if (overdue.Count > OverdueShown)
            yield return string.Format(Texts.Agent_OverdueMore, overdue.Count - OverdueShown);
    }

    /// <summary>
    /// Tells once about a run that failed or ended with warnings since the last one seen. The first start only records the
    /// newest run, so older runs do not come as a flood of notices.
    /// </summary>
    private void NoticeFinishedRun(AgentStatus status)
    {
        // null only until a run was recorded, which is the agent's first start.
        var seen = AgentFiles.ReadSeenRun();
        // This relies on LastRunId growing with each run; a run at or below the recorded id was
        // already handled.
        if (seen is not null && status.LastRunId <= seen) return;
        if (seen is not null && status.LastRunTask is { } task && status.LastRunStatus is RunStatus.Failed or RunStatus.Warning)
        {
            var failed = status.LastRunStatus == RunStatus.Failed;
            ShowBalloon(string.Format(failed ? Texts.Agent_NotifyFailed : Texts.Agent_NotifyWarning, task),
                string.Format(Texts.Agent_NotifyText, task), failed ? ToolTipIcon.Error : ToolTipIcon.Warning, offersUpdate: false);
        }

        // Recorded for good runs and on the first start too. Because it is kept in a file, each
        // run is told about at most once, even across restarts.
        AgentFiles.WriteSeenRun(status.LastRunId);
    }

    /// <summary>Tells about overdue tasks, at most once in <see cref="OverdueRepeat"/>.</summary>
    private void NoticeOverdue(AgentStatus status)
    {
        if (status.Overdue.Count == 0) return;
        // The time is kept in a file, so the day-long pause holds across restarts of the agent.
        if (AgentFiles.ReadOverdueNoticeUtc() is { } noticed && DateTime.UtcNow - noticed < OverdueRepeat) return;
        ShowBalloon(string.Format(Texts.Agent_NotifyOverdue, status.Overdue.Count),
            string.Join("\n", OverdueLines(status.Overdue)), ToolTipIcon.Warning, offersUpdate: false);
        AgentFiles.WriteOverdueNoticeUtc(DateTime.UtcNow);
    }

    /// <summary>
    /// Asks the update channel once, at start. A newer version (the skipped one only when important) is offered in a notice
    /// and by the menu; without a channel or a connection nothing is shown.
    /// </summary>
    private async void CheckForUpdates(string skippedVersion)
    {
        // null means this copy has no update channel.
        if (UpdateChecker.Official() is not { } checker) return;
        UpdateOffer? offer;
        try
        {
            offer = await Task.Run(() => checker.CheckAsync(skippedVersion, _stop.Token));
        }
        catch (Exception error) when (error is UpdateException or OperationCanceledException)
        {
            return;
        }

        // Checked after the await because an exit in the meantime has disposed the icon and menu.
        if (offer is null || _stop.IsCancellationRequested) return;
        var version = offer.Version.ToString();
        // The menu item stays visible for the rest of the session.
        _updateItem.Visible = true;
        ShowBalloon(string.Format(offer.Manifest.Important ? Texts.Agent_UpdateImportant : Texts.Agent_UpdateAvailable, version),
            string.Format(Texts.Agent_UpdateText, version), ToolTipIcon.Info, offersUpdate: true);
    }

    private void ShowBalloon(string title, string text, ToolTipIcon icon, bool offersUpdate)
    {
        // Set before showing, so a click on this balloon opens the matching page.
        _balloonOffersUpdate = offersUpdate;
        _icon.ShowBalloonTip(0, title, text, icon);
    }

    /// <summary>Starts the window beside the agent; a window already open comes to the front instead.</summary>
    private static void Open(bool updates)
    {
        var window = Path.Combine(AppContext.BaseDirectory, "SelvaFen.exe");
        try
        {
            // A missing or blocked window executable is only logged; the user sees nothing.
            Process.Start(new ProcessStartInfo(window, updates ? UpdatesArgument : "") { UseShellExecute = true });
        }
        catch (Win32Exception error)
        {
            AgentFiles.LogError(error);
        }
    }
}
