/*
 * Edits one backup task in a window. The constructor fills every control from the task and
 * snapshots the saved sources, path layout, masks and size limit, so later warnings can compare
 * against them. Schedule, destinations, sources, exclusions and actions each keep their own
 * working state in fields. That state reaches the task only in Ok_Click, and only after Validate
 * returns null; the count preview works on a clone. ExclusionsChanged is the common refresh path:
 * any change to the sources or the rules cancels a running count and resets the effect texts.
 * Window-wide handlers let any edit hide a stale error.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using SelvaFen.Core.Engine;
using SelvaFen.Core.Model;
using SelvaFen.Core.Running;
using SelvaFen.Core.Storage;
using Microsoft.Win32;
using static SelvaFen.App.Resources.Strings;
using ScheduleCalculator = SelvaFen.Core.Scheduling.ScheduleCalculator;

namespace SelvaFen.App;

/// <summary>Creates or edits one backup definition.</summary>
public partial class TaskEditorWindow : Window
{
    /// <summary>
    /// All tasks passed in by the caller. The list may include this task itself, so each use skips
    /// the entry whose Id matches Task.Id, or passes that Id on.
    /// </summary>
    private readonly IReadOnlyList<BackupTask> _otherTasks;
    /// <summary>
    /// The error Ok_Click put on screen. RefreshError compares it with what Validate reports now.
    /// Null means no error is showing, and RefreshError then returns before running any validation.
    /// </summary>
    private string? _shownError;
    /// <summary>
    /// When true, the warnings that compare against saved state stay hidden. Ok_Click also restarts
    /// the schedule's and overdue alert's start times.
    /// </summary>
    private readonly bool _isNew;
    /// <summary>
    /// Sources as they were when the window opened. UpdateSourceRemovedHint and FullPaths_Changed
    /// compare the list against this.
    /// </summary>
    private readonly List<string> _savedSources;
    /// <summary>
    /// The Layout code (0, 1 or 2) the task was saved with. FullPaths_Changed warns when the
    /// checkboxes produce a different code.
    /// </summary>
    private readonly int _savedLayout;
    /// <summary>
    /// One checkbox per weekday, in WeekOrder. TryReadSchedule reads the checked ones as the
    /// schedule's days.
    /// </summary>
    private readonly List<(DayOfWeek Day, CheckBox Box)> _dayBoxes = new();
    /// <summary>
    /// Gate for Schedule_Changed. It is false while LoadSchedule fills the controls and while
    /// ShowMonthWeeks swaps the week items, so UpdateSchedule never reads a box whose selection is
    /// momentarily empty.
    /// </summary>
    private bool _scheduleReady;
    /// <summary>
    /// Times for weekly and monthly schedules. AddTime_Click and LoadSchedule keep it sorted and
    /// free of duplicates.
    /// </summary>
    private readonly List<TimeOnly> _times = new();
    /// <summary>
    /// Destination rows in display order, mirrored one-to-one in DestinationsPanel.Children. Every
    /// change of order renumbers each row's Index to match its position.
    /// </summary>
    private readonly List<DestinationEditor> _destinations = new();
    private readonly Func<string, DateTime?>? _lastBackup;
    /// <summary>
    /// Rows the user removed. They are kept so that disk renames made in them still reach the
    /// caller through DiskRenames.
    /// </summary>
    private readonly List<DestinationEditor> _removedDestinations = new();
    /// <summary>
    /// Binary conversion: a limit shown as 4 GB is stored as 4 × 1024 = 4096 MB.
    /// </summary>
    private const long MegabytesPerGigabyte = 1024;
    /// <summary>
    /// The running preview's token source, replaced on each run. ExclusionsChanged, the stop
    /// buttons and closing the window cancel it; RunPreviewAsync compares by reference to tell
    /// whether its run is still the newest.
    /// </summary>
    private CancellationTokenSource? _previewCancel;
    /// <summary>
    /// Working copies of the task's actions. They are handed to the task only in Ok_Click, so
    /// cancelling the window discards any edits.
    /// </summary>
    private List<TaskAction> _before = new();
    private List<TaskAction> _after = new();
    /// <summary>
    /// Upper bounds shared by NumberError, which reports an error when a value is outside them, and
    /// Ok_Click's Number calls, which keep the old value in that case.
    /// </summary>
    private const int MaxParallelFiles = 16;
    private const int MaxKeepDays = 36500;
    private const int MaxKeepCount = 100000;

    /// <summary>
    /// The task being edited in place. Its properties change only in Ok_Click, so a cancelled
    /// window leaves it as it was.
    /// </summary>
    public BackupTask Task { get; }

    public TaskEditorWindow(BackupTask task, bool isNew, bool emailConfigured,
        IReadOnlyList<BackupTask> otherTasks, bool digestsOn = false,
        Func<string, DateTime?>? lastBackup = null)
    {
        // Controls exist only after InitializeComponent. Handlers that XAML may raise during it,
        // such as FullPaths_Changed, therefore return early while their controls are still null.
        InitializeComponent();
        WindowLayout.DisableMaximize(this);
        WindowLayout.RememberSize(this, "task-editor");
        WindowLayout.RememberHeights(this, "task-editor-lists", ListMaxHeight, SourceList, ExclusionList);

        // Fit the area the window was designed for; never bigger than the screen.
        var usable = SystemParameters.WorkArea;
        // Clamped to 90% of the work area, but never below the minimum size. For example, a width
        // of 1000 on a 1024-pixel work area becomes min(1000, 921.6) = 921.6, unless MinWidth is
        // larger.
        Width = Math.Max(MinWidth, Math.Min(Width, usable.Width * 0.9));
        Height = Math.Max(MinHeight, Math.Min(Height, usable.Height * 0.9));

        Task = task;
        _otherTasks = otherTasks;
        _lastBackup = lastBackup;

        Title = isNew ? Editor_TitleNew : string.Format(Editor_TitleEdit, task.Name);

        // The boxes hold Choice objects, and each selection below is found with First. The task's
        // value must therefore be one of the listed values, because First throws
        // InvalidOperationException when nothing matches.
        VerifyBox.ItemsSource = new[]
        {
            new Choice<VerifyMode>(Verify_None, VerifyMode.None),
            new Choice<VerifyMode>(Verify_Quick, VerifyMode.Quick, Tip_VerifyQuick),
            new Choice<VerifyMode>(Verify_Full, VerifyMode.Full)
        };
        Tips.ForItems(VerifyBox);
        CloudBox.ItemsSource = new[]
        {
            new Choice<CloudFilePolicy>(Cloud_Skip, CloudFilePolicy.Skip),
            new Choice<CloudFilePolicy>(Cloud_Include, CloudFilePolicy.Include)
        };
        EmailBox.ItemsSource = new[]
        {
            new Choice<EmailWhen>(EmailWhen_Never, EmailWhen.Never),
            new Choice<EmailWhen>(EmailWhen_Always, EmailWhen.Always),
            new Choice<EmailWhen>(EmailWhen_Problems, EmailWhen.Problems),
            new Choice<EmailWhen>(EmailWhen_Failures, EmailWhen.Failures)
        };
        // ItemsSource is cast back to the array assigned above, so the selected item is one of the
        // boxed instances.
        EmailBox.SelectedItem = ((Choice<EmailWhen>[])EmailBox.ItemsSource).First(c => c.Value == task.EmailWhen);
        EmailHint.Visibility = emailConfigured ? Visibility.Collapsed : Visibility.Visible;
        InDigestsBox.IsChecked = task.InDigests;
        DigestsHint.Text = digestsOn ? Editor_InDigestsHint : Editor_InDigestsHintOff;

        NameBox.Text = task.Name;
        foreach (var s in task.Sources) SourceList.Items.Add(s);
        // The first destination always gets a row, a blank one when the task has none. Later
        // destinations get a row only if their path is not blank. For example, [A, "", B] gives
        // rows A and B, and an empty list gives one blank row.
        foreach (var d in task.Destinations.Take(1).DefaultIfEmpty(new()).Concat(task.Destinations.Skip(1).Where(d => !string.IsNullOrWhiteSpace(d.Path))))
            AddDestinationRow(d);
        // Refreshed only once every row exists.
        _destinations.ForEach(r => r.Refresh());
        // Loaded before the mode radios, so that when Mirror takes this box over, Mode_Changed
        // keeps the task's own value as the choice to restore.
        MirrorDeletionsBox.IsChecked = task.MirrorDeletions;
        GuardBox.IsChecked = task.MassDeletionGuard;
        ModeVersioned.IsChecked = task.KeepVersions;
        ModeMirror.IsChecked = !task.KeepVersions;
        // Runs after MirrorDeletions and the guard are loaded, so the guard controls start enabled
        // or disabled to match them.
        UpdateGuard();
        Format.SetStatusText(SourceRemovedHint, RunStatus.Warning);
        Format.SetStatusText(OtherBackupHint, RunStatus.Warning);
        Format.SetStatusText(ExclusionsWarning, RunStatus.Warning);
        TypeIncremental.IsChecked = task.Type == BackupType.Incremental;
        TypeFull.IsChecked = task.Type == BackupType.Full;

        VerifyBox.SelectedItem = ((Choice<VerifyMode>[])VerifyBox.ItemsSource).First(c => c.Value == task.Verify);
        CloudBox.SelectedItem = ((Choice<CloudFilePolicy>[])CloudBox.ItemsSource).First(c => c.Value == task.CloudFiles);
        ShadowCopyBox.IsChecked = task.UseShadowCopy;
        RotatingVerifyBox.IsChecked = task.RotatingVerify;
        // Clamped for display, so a stored value outside the allowed range is shown as one inside
        // it.
        RotatingMinutesBox.Text = BackupTask.ClampRotatingVerifyMinutes(task.RotatingVerifyMinutes).ToString(CultureInfo.CurrentCulture);
        RotatingMinutesBox.IsEnabled = task.RotatingVerify;
        OverdueBox.IsChecked = task.OverdueAlert;
        OverdueDaysBox.Text = Overdue.ClampDays(task.OverdueDays).ToString(CultureInfo.CurrentCulture);
        OverdueDaysBox.IsEnabled = task.OverdueAlert;
        GuardPercentBox.Text = task.MassDeletionPercent.ToString(CultureInfo.CurrentCulture);
        ParallelBox.Text = task.ParallelFiles.ToString(CultureInfo.CurrentCulture);
        // Needs SourceList already filled: the ExclusionsChanged call at its end marks rules that
        // lie outside every source.
        LoadExclusions(task);
        KeepDaysBox.Text = task.KeepVersionsDays.ToString(CultureInfo.CurrentCulture);
        KeepCountBox.Text = task.KeepVersionsCount.ToString(CultureInfo.CurrentCulture);
        // These snapshots are taken before FullPaths_Changed is called below, because that method
        // compares against them.
        _isNew = isNew;
        _savedSources = task.Sources.ToList();
        _savedLayout = Layout(task.FullSourcePaths, task.OmitPathRoot);
        Format.SetStatusText(FullPathsWarning, RunStatus.Warning);
        // The checkbox means "keep the root", the inverse of OmitPathRoot.
        PathRootBox.IsChecked = !task.OmitPathRoot;
        FullPathsBox.IsChecked = task.FullSourcePaths;
        // Called directly, so the enabled state, hint and warning are right even if setting the
        // checkboxes raised no event.
        FullPaths_Changed(this, new());
        LoadSchedule(task.Schedule);
        UpdateOtherBackupHint();
        // Power actions are dropped from the before list. Each action is copied so that edits
        // change only the working lists.
        _before = task.ActionsBefore.Where(a => !a.IsPower).Select(Copy).ToList();
        _after = task.ActionsAfter.Select(Copy).ToList();
        // ShowActions also trims the after list to at most one power action, placed last.
        ShowActions();
        // handledEventsToo catches text, toggle, selection and password changes from any child
        // control, including events the control has already marked handled. Any of them may clear
        // the error shown last.
        AddHandler(TextBoxBase.TextChangedEvent, new RoutedEventHandler(Edited), handledEventsToo: true);
        AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler(Edited), handledEventsToo: true);
        AddHandler(ToggleButton.UncheckedEvent, new RoutedEventHandler(Edited), handledEventsToo: true);
        AddHandler(Selector.SelectionChangedEvent, new RoutedEventHandler(Edited), handledEventsToo: true);
        AddHandler(PasswordBox.PasswordChangedEvent, new RoutedEventHandler(Edited), handledEventsToo: true);
        ((System.Collections.Specialized.INotifyCollectionChanged)SourceList.Items).CollectionChanged += (_, _) => RefreshError();
        // Focus is set after Loaded, because it would not take before the window is shown.
        Loaded += (_, _) => NameBox.Focus();
    }

    /// <summary>Any edit may resolve the error shown last.</summary>
    private void Edited(object sender, RoutedEventArgs e) => RefreshError();

    /// <summary>Hides the shown error once validation no longer reports it.</summary>
    private void RefreshError()
    {
        if (_shownError == null) return;
        // Validate returns only the first problem. The banner hides as soon as that first problem
        // changes, even if another one remains. A busy message from Ok_Click is never returned by
        // Validate, so the first edit after it hides it.
        if (Validate() != _shownError)
        {
            _shownError = null;
            ErrorText.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>How source paths are laid out under the destination.</summary>
    private static int Layout(bool full, bool omitRoot) => !full ? 0 : omitRoot ? 2 : 1;

    /// <summary>
    /// Warns only for an existing task that already has saved sources, when the chosen layout
    /// differs from the saved one. For example, if the task was saved as full with root (1) and the
    /// root box is unchecked, Layout gives 2 and the warning shows. The root box is usable only
    /// with full paths.
    /// </summary>
    private void FullPaths_Changed(object sender, RoutedEventArgs e)
    {
        // still loading, during InitializeComponent
        if (FullPathsBox == null || PathRootBox == null || FullPathsWarning == null || FullPathsHint == null) return;
        var full = FullPathsBox.IsChecked == true;
        PathRootBox.IsEnabled = full;
        FullPathsHint.Text = PathRootBox.IsChecked == true ? Editor_FullSourcePathsHint : Editor_FullSourcePathsHintNoRoot;
        var layoutChanged = !_isNew && _savedSources.Count > 0 && Layout(full, PathRootBox.IsChecked != true) != _savedLayout;
        FullPathsWarning.Visibility = layoutChanged ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Assumes the weekday box has a selection. LoadSchedule sets one before any reader runs.
    /// </summary>
    private DayOfWeek SelectedMonthlyDay => ((Choice<DayOfWeek>)MonthWeekdayBox.SelectedItem).Value;

    /// <summary>The chosen weekday changes how the weeks are named.</summary>
    private void MonthWeekday_Changed(object sender, RoutedEventArgs e)
    {
        // The week labels depend on the weekday, so they are rebuilt while keeping the same
        // position selected.
        ShowMonthWeeks(MonthWeekBox.SelectedIndex);
        Schedule_Changed(sender, e);
    }

    /// <summary>
    /// Labels come from one resource split on '|', one per MonthWeek value in enum order, so the
    /// resource needs at least as many parts as the enum has values. Updates are held off while the
    /// items are replaced, and the previous gate value is restored, so during LoadSchedule the gate
    /// stays closed.
    /// </summary>
    private void ShowMonthWeeks(int selected)
    {
        var was = _scheduleReady;
        _scheduleReady = false;
        var labels = (SelectedMonthlyDay == DayOfWeek.Sunday ? Schedule_MonthWeeksSunday : Schedule_MonthWeeks).Split('|');
        MonthWeekBox.ItemsSource = Enum.GetValues<MonthWeek>()
            .Select((week, i) => new Choice<MonthWeek>(labels[i], week)).ToArray();
        // IndexOf gives -1 for an unknown week, and a box with no selection also reports -1; both
        // fall back to the first week.
        MonthWeekBox.SelectedIndex = Math.Max(selected, 0);
        _scheduleReady = was;
    }

    // ── times ──

    private static string Clock(TimeOnly time) => time.ToString("HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// A time already listed is ignored and nothing is recounted. A new time is inserted in sorted
    /// order, and the chips are rebuilt.
    /// </summary>
    private void AddTime_Click(object sender, RoutedEventArgs e)
    {
        var t = NewTimePicker.Value;
        if (!_times.Contains(t))
        {
            _times.Add(t);
            _times.Sort();
            ShowTimes();
            Schedule_Changed(sender, e);
        }
    }

    private void RemoveTime(TimeOnly time)
    {
        _times.Remove(time);
        ShowTimes();
        Schedule_Changed(this, new());
    }

    /// <summary>
    /// All chips are rebuilt on each change. Each remove button captures its own time value, so it
    /// removes exactly that entry.
    /// </summary>
    private void ShowTimes()
    {
        TimeChips.Children.Clear();
        foreach (var time in _times)
        {
            var remove = new Button
            {
                Content = new GlyphText { Text = "\uE711", FontFamily = AppIcon.IconFont, FontSize = 10 },
                Padding = new Thickness(6, 4, 6, 4),
                MinWidth = 0, MinHeight = 0,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // The button shows only a glyph, so screen readers get the time in its name.
            AutomationProperties.SetName(remove, string.Format(Editor_RemoveTime, Clock(time)));
            remove.Click += (_, _) => RemoveTime(time);

            var chip = new Border
            {
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 3, 3, 3),
                Margin = new Thickness(0, 0, 8, 8),
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children = { new TextBlock
                    {
                        Text = Clock(time), FontWeight = FontWeights.SemiBold,
                        VerticalAlignment = VerticalAlignment.Center
                    }, remove }
                }
            };
            // Resource references, not fixed brushes, so the chips follow theme changes.
            chip.SetResourceReference(Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
            chip.SetResourceReference(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");

            TimeChips.Children.Add(chip);
        }
        TimeChips.Visibility = _times.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Fills the schedule's controls from the saved schedule; from then on they recount the next runs
    /// as they change.</summary>
    private void LoadSchedule(BackupSchedule schedule)
    {
        // The saved kind must be one of these four, because First throws when no kind matches.
        var kinds = new[]
        {
            new Choice<ScheduleKind>(Schedule_Manual, ScheduleKind.Manual),
            new Choice<ScheduleKind>(Schedule_Weekly, ScheduleKind.Weekly),
            new Choice<ScheduleKind>(Schedule_Monthly, ScheduleKind.Monthly),
            new Choice<ScheduleKind>(Schedule_Interval, ScheduleKind.Interval)
        };
        ScheduleKindBox.ItemsSource = kinds;
        ScheduleKindBox.SelectedItem = kinds.First(c => c.Value == schedule.Kind);

        // No day chosen means every day.
        var names = CultureInfo.CurrentUICulture.DateTimeFormat;
        // Monday first, whatever the culture. An empty saved day list checks every box, because no
        // chosen day means every day. Handlers are attached after IsChecked is set, so building
        // the boxes starts no recount.
        foreach (var day in WeekOrder)
        {
            var box = new CheckBox
            {
                Content = names.GetDayName(day),
                IsChecked = schedule.Days.Count == 0 || schedule.Days.Contains(day),
                Margin = new Thickness(0, 0, 12, 4)
            };
            box.Checked += Schedule_Changed;
            box.Unchecked += Schedule_Changed;
            DayBoxes.Children.Add(box);
            _dayBoxes.Add((day, box));
        }

        var weekdays = WeekOrder.Select(d => new Choice<DayOfWeek>(names.GetDayName(d), d)).ToArray();
        MonthWeekdayBox.ItemsSource = weekdays;
        MonthWeekdayBox.SelectedItem = weekdays.First(c => c.Value == schedule.MonthlyDay);
        // An unknown saved week gives -1 from IndexOf, which ShowMonthWeeks turns into the first
        // week.
        ShowMonthWeeks(Array.IndexOf(Enum.GetValues<MonthWeek>(), schedule.MonthlyWeek));

        // Whole hours are shown in hours.
        var units = new[] { new Choice<int>(Unit_Minutes, 1), new Choice<int>(Unit_Hours, 60) };
        // Whole hours are shown in hours. For example, 120 shows as 2 hours and 90 as 90 minutes;
        // 0 also counts as whole hours and shows as 0.
        var inHours = schedule.IntervalMinutes % 60 == 0;
        IntervalUnitBox.ItemsSource = units;
        IntervalUnitBox.SelectedItem = units[inHours ? 1 : 0];
        IntervalBox.Text = (inHours ? schedule.IntervalMinutes / 60 : schedule.IntervalMinutes).ToString(CultureInfo.CurrentCulture);
        WindowStartPicker.Value = schedule.WindowStart;
        WindowEndPicker.Value = schedule.WindowEnd;
        // Hooked only after the saved values are in place, so loading them triggers no recount.
        WindowStartPicker.ValueChanged += (_, _) => Schedule_Changed(this, new());
        WindowEndPicker.ValueChanged += (_, _) => Schedule_Changed(this, new());

        // Distinct and Order establish the sorted, duplicate-free invariant that AddTime_Click
        // relies on.
        _times.AddRange(schedule.Times.Distinct().Order());
        ShowTimes();
        RunMissedBox.IsChecked = schedule.RunMissed;
        WakeBox.IsChecked = schedule.WakeComputer;

        _scheduleReady = true;
        // The one direct call. It shows the panels for the saved kind and the first upcoming runs;
        // later changes come through Schedule_Changed.
        UpdateSchedule();
    }

    /// <summary>The choice in the box is the Choice itself, not an index into them.</summary>
    private ScheduleKind SelectedKind => ((Choice<ScheduleKind>)ScheduleKindBox.SelectedItem).Value;

    /// <summary>
    /// Changes that arrive before LoadSchedule finishes are ignored, because the controls are not
    /// all filled yet.
    /// </summary>
    private void Schedule_Changed(object sender, RoutedEventArgs e)
    {
        if (_scheduleReady) UpdateSchedule();
    }

    /// <summary>
    /// Each box whose state actually changes raises Checked or Unchecked, so the schedule is
    /// recounted once per changed day.
    /// </summary>
    private void AllDays_Click(object sender, RoutedEventArgs e) => CheckDays(_ => true);

    // Monday to Friday.
    private void WorkDays_Click(object sender, RoutedEventArgs e)
        => CheckDays(d => d is not (DayOfWeek.Sunday or DayOfWeek.Saturday));

    private void CheckDays(Func<DayOfWeek, bool> chosen)
    {
        foreach (var (day, box) in _dayBoxes) box.IsChecked = chosen(day);
    }

    /// <summary>
    /// Weekly shows days and times; Monthly shows week, weekday and times; Interval shows days and
    /// the interval; Manual shows none of them and hides the automatic options.
    /// </summary>
    private void UpdateSchedule()
    {
        var kind = SelectedKind;
        DaysPanel.Visibility = kind is ScheduleKind.Weekly or ScheduleKind.Interval ? Visibility.Visible : Visibility.Collapsed;
        MonthPanel.Visibility = kind == ScheduleKind.Monthly ? Visibility.Visible : Visibility.Collapsed;
        TimesPanel.Visibility = kind is ScheduleKind.Weekly or ScheduleKind.Monthly ? Visibility.Visible : Visibility.Collapsed;
        IntervalPanel.Visibility = kind == ScheduleKind.Interval ? Visibility.Visible : Visibility.Collapsed;
        AutomaticPanel.Visibility = kind == ScheduleKind.Manual ? Visibility.Collapsed : Visibility.Visible;

        // When the schedule cannot be read yet, the next-runs area shows the reason in warning
        // colour instead of run times.
        if (!TryReadSchedule(out var schedule, out var error))
        {
            NextRunsText.Text = error;
            Format.SetStatusText(NextRunsText, RunStatus.Warning);
            return;
        }
        // Clears the warning colour a previous error left behind.
        NextRunsText.ClearValue(Control.ForegroundProperty);
        // The next four runs from now, each formatted with the UI culture's day and month names
        // and a 24-hour time.
        var next = ScheduleCalculator.Upcoming(schedule, DateTime.Now, 4);
        NextRunsText.Text = next.Count == 0
            ? Editor_NoNextRuns
            : string.Join("\n", next.Select(t => t.ToString("dddd d MMMM yyyy, HH:mm", CultureInfo.CurrentUICulture)));
    }

    /// <summary>Also explains why what has been typed cannot be used yet.</summary>
    private bool TryReadSchedule(out BackupSchedule schedule, out string? error)
    {
        // Fields that are not filled in fall back to the saved schedule, so switching kinds back
        // and forth does not lose the saved times or interval. SinceUtc is copied here, and
        // Ok_Click restarts it only when the rules differ.
        var old = Task.Schedule;
        var kind = SelectedKind;
        error = null;
        schedule = new()
        {
            Kind = kind,
            RunMissed = RunMissedBox.IsChecked == true,
            WakeComputer = WakeBox.IsChecked == true,
            SinceUtc = old.SinceUtc,
            Days = _dayBoxes.Where(d => d.Box.IsChecked == true).Select(d => d.Day).ToList(),
            MonthlyWeek = ((Choice<MonthWeek>)MonthWeekBox.SelectedItem).Value,
            MonthlyDay = SelectedMonthlyDay
        };
        var chosenTimes = _times.Count > 0;
        // With no chips, the saved times stay. Weekly and Monthly report an error for this, but
        // Manual and Interval keep the old times silently.
        schedule.Times = chosenTimes ? _times.ToList() : old.Times;
        var hasInterval = int.TryParse(IntervalBox.Text.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out var amount);
        var windowStart = WindowStartPicker.Value;
        var windowEnd = WindowEndPicker.Value;
        // The multiplication is done in long so a huge typed amount cannot overflow. For example,
        // 2 in hours gives 2 × 60 = 120 minutes; 30 in hours gives 1800, which is over 1440 and so
        // counts as no interval.
        var minutes = hasInterval ? (long)amount * ((Choice<int>)IntervalUnitBox.SelectedItem).Value : 0;
        hasInterval &= minutes >= BackupSchedule.MinIntervalMinutes && minutes <= 1440;
        schedule.IntervalMinutes = hasInterval ? (int)minutes : old.IntervalMinutes;
        // The window times are taken only together with a valid interval; otherwise the saved ones
        // stay.
        schedule.WindowStart = hasInterval ? windowStart : old.WindowStart;
        schedule.WindowEnd = hasInterval ? windowEnd : old.WindowEnd;

        // Checked in this order, and only the first failure is reported.
        if (kind is ScheduleKind.Weekly or ScheduleKind.Interval && schedule.Days.Count == 0)
            error = Editor_ErrScheduleDays;
        else if (kind is ScheduleKind.Weekly or ScheduleKind.Monthly && !chosenTimes)
            error = Editor_ErrTimes;
        else if (kind == ScheduleKind.Interval && !hasInterval)
            error = Editor_ErrInterval;
        return error == null;
    }

    /// <summary>
    /// Days and times are compared as sets, so order and duplicates do not matter. WakeComputer and
    /// SinceUtc are not compared, so a change to waking alone does not restart the schedule in
    /// Ok_Click.
    /// </summary>
    private static bool SameRules(BackupSchedule a, BackupSchedule b) =>
        a.Kind == b.Kind &&
        a.RunMissed == b.RunMissed &&
        a.Days.ToHashSet().SetEquals(b.Days) &&
        a.MonthlyWeek == b.MonthlyWeek && a.MonthlyDay == b.MonthlyDay &&
        a.Times.ToHashSet().SetEquals(b.Times) &&
        a.IntervalMinutes == b.IntervalMinutes &&
        a.WindowStart == b.WindowStart && a.WindowEnd == b.WindowEnd;

    // Mirror keeps no versions, so retention does not apply and deletions are always mirrored.
    private void Mode_Changed(object sender, RoutedEventArgs e)
    {
        // In Mirror mode, mirroring deletions is forced on and the box disabled, after the box's
        // current value is stored in _deletionsChoice. Leaving Mirror enables the box and restores
        // that value. The box's enabled state marks whether it is forced, so repeated events
        // cannot overwrite the stored choice with the forced true. For example, deletions off,
        // then Mirror, then Versioned: the box ends up unchecked again.
        var mirror = ModeMirror.IsChecked == true;
        // Only the warning about losing data is coloured.
        ModeHint.Text = mirror ? Mode_MirrorHint : Mode_VersionedHint;
        if (mirror) Format.SetStatusText(ModeHint, RunStatus.Warning);
        else ModeHint.ClearValue(Control.ForegroundProperty);

        KeepDaysBox.IsEnabled = !mirror;
        KeepCountBox.IsEnabled = !mirror;
        RetentionHint.Text = mirror ? Editor_RetentionMirror : Editor_RetentionHint;
        // Only the first row carries the mode-specific hint.
        if (_destinations.Count > 0) _destinations[0].HintText = mirror ? Editor_DestinationHintMirror : Editor_DestinationHint;

        if (mirror && MirrorDeletionsBox.IsEnabled) // keep their own choice aside
        {
            _deletionsChoice = MirrorDeletionsBox.IsChecked == true;
            MirrorDeletionsBox.IsChecked = true;
            MirrorDeletionsBox.IsEnabled = false;
        }
        else if (!mirror && !MirrorDeletionsBox.IsEnabled)
        {
            MirrorDeletionsBox.IsEnabled = true;
            MirrorDeletionsBox.IsChecked = _deletionsChoice;
        }
    }

    /// <summary>Remembered so turning Mirror off does not undo a deliberate choice.</summary>
    private bool _deletionsChoice = true;

    // The guard only applies while deletions are mirrored.
    private void Deletions_Changed(object sender, RoutedEventArgs e) => UpdateGuard();

    /// <summary>
    /// The percent box needs both deletions mirrored and the guard checked. NumberError skips the
    /// percent box while it is disabled.
    /// </summary>
    private void UpdateGuard()
    {
        var mirroring = MirrorDeletionsBox.IsChecked == true;
        GuardBox.IsEnabled = mirroring;
        GuardPercentBox.IsEnabled = mirroring && GuardBox.IsChecked == true;
    }

    /// <summary>Disk labels renamed in any destination row, removed rows included; the last rename wins.</summary>
    public Dictionary<Guid, string> DiskRenames =>
        _destinations.Concat(_removedDestinations).SelectMany(r => r.DiskRenames)
            .GroupBy(p => p.Key).ToDictionary(g => g.Key, g => g.Last().Value);

    // ── destinations ──

    private void AddDestinationRow(BackupDestination destination)
    {
        // The row's Index starts as its position, which is the count before it is added.
        var row = new DestinationEditor(destination, _destinations.Count, Task.Id, _lastBackup);
        row.Changed += (_, _) => Destination_Changed();
        row.PathLostFocus += Destination_LostFocus;
        row.RemoveRequested += (_, _) => RemoveDestinationRow(row);
        // After the move, focus goes the other way (-step) when the row lands at either end,
        // because it cannot move further that way. For example, with three rows, moving the middle
        // one down lands it last, so FocusMove gets -1.
        row.MoveRequested += (_, step) =>
        {
            MoveDestinationRow(row, _destinations.IndexOf(row) + step);
            row.FocusMove(_destinations.IndexOf(row) == 0 || _destinations.IndexOf(row) == _destinations.Count - 1 ? -step : step);
        };
        _destinations.Add(row);
        DestinationsPanel.Children.Add(row);
        UpdateDestinationRows();
    }

    /// <summary>
    /// Out-of-range or no-op targets are ignored. The list and the panel children are reordered in
    /// the same way, and every Index is renumbered. For example, moving C of [A, B, C] to 0 gives
    /// [C, A, B] with indices 0, 1, 2.
    /// </summary>
    private void MoveDestinationRow(DestinationEditor row, int index)
    {
        var old = _destinations.IndexOf(row);
        if (old < 0 || index < 0 || index >= _destinations.Count || index == old) return;
        _destinations.RemoveAt(old);
        _destinations.Insert(index, row);
        DestinationsPanel.Children.Remove(row);
        DestinationsPanel.Children.Insert(index, row);
        for (var i = 0; i < _destinations.Count; i++) _destinations[i].Index = i;
        UpdateDestinationRows();
        Destination_Changed();
    }

    private void AddDestination_Click(object sender, RoutedEventArgs e)
    {
        // Beyond the maximum, nothing is added, although the button should already be disabled
        // then.
        if (_destinations.Count >= BackupTask.MaxDestinations) return;
        AddDestinationRow(new());
        Destination_Changed();
        // Captured before the delayed call, so the callback scrolls to the row added now.
        var row = _destinations.Last();
        // After layout, so the row added now can be scrolled to.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            row.BringIntoView();
            row.Box.Focus();
        });
    }

    private void RemoveDestinationRow(DestinationEditor row)
    {
        // The row goes to the removed list rather than away entirely, so its disk renames are
        // still reported. The remaining rows are renumbered.
        _destinations.Remove(row);
        _removedDestinations.Add(row);
        DestinationsPanel.Children.Remove(row);
        for (var i = 0; i < _destinations.Count; i++) _destinations[i].Index = i;
        UpdateDestinationRows();
        Destination_Changed();
        RefreshError();
    }

    private void UpdateDestinationRows()
    {
        // The limit text is formatted on every call, but is visible only at the maximum.
        var max = _destinations.Count >= BackupTask.MaxDestinations;
        AddDestinationButton.IsEnabled = !max;
        MaxDestinationsText.Text = string.Format(Editor_MaxDestinations, BackupTask.MaxDestinations);
        MaxDestinationsText.Visibility = max ? Visibility.Visible : Visibility.Collapsed;
        MoreDestinationsHint.Visibility = _destinations.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

        // SetMovable receives whether anything can move, then whether this row can go up and down.
        // With three rows, the first row gets (true, false, true) and the last gets (true, true,
        // false).
        for (var i = 0; i < _destinations.Count; i++)
            _destinations[i].SetMovable(_destinations.Count > 1, i > 0, i < _destinations.Count - 1);
    }

    /// <summary>
    /// The first row is always saved, even when blank. Any other row is saved if it is active or
    /// has a path, so an inactive row with a path is kept and an inactive blank row is dropped.
    /// </summary>
    private List<BackupDestination> FormDestinations() =>
        _destinations.Where(r => r.Index == 0 || r.IsActive || r.PathText.Length > 0).Select(r => r.ToDestination()).ToList();

    /// <summary>
    /// Every row is refreshed on any row change, then the conflict hint and the error banner are
    /// updated.
    /// </summary>
    private void Destination_Changed()
    {
        _destinations.ForEach(r => r.Refresh());
        UpdateOtherBackupHint();
        RefreshError();
    }

    /// <summary>
    /// The first row plus active rows that have a path. Validate uses this only for the
    /// mapped-drive check, so an inactive row with a path is saved but not checked there.
    /// </summary>
    private List<string> UsedDestinations() =>
        _destinations.Where(r => r.Index == 0 || (r.IsActive && r.PathText.Length > 0)).Select(r => r.PathText).ToList();

    private async void Destination_LostFocus(object sender, RoutedEventArgs e)
    {
        // The handler receives the row's text box, so the row is found by comparing each row's Box
        // with the sender.
        var row = _destinations.FirstOrDefault(r => r.Box == sender);
        if (row != null) await row.SuggestAsync();
    }

    // ── paths ──

    private void Guard_Changed(object sender, RoutedEventArgs e) => UpdateGuard();

    private void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Multiselect = true };
        if (dialog.ShowDialog(this) == true)
            foreach (var path in dialog.FolderNames) AddSource(path);
    }

    private void AddFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Multiselect = true };
        if (dialog.ShowDialog(this) == true)
            foreach (var path in dialog.FileNames) AddSource(path);
    }

    /// <summary>
    /// Duplicates are found case-insensitively and skipped, but the hints are refreshed either way.
    /// A blank name is filled from the last path segment: "D:\Photos\" gives "Photos". For "D:\",
    /// trimming leaves "D:", whose file name is empty, so the full path becomes the name.
    /// </summary>
    private void AddSource(string path)
    {
        if (!SourceList.Items.Cast<string>().Any(s => s.Equals(path, StringComparison.OrdinalIgnoreCase)))
            SourceList.Items.Add(path);
        UpdateSourceRemovedHint();
        UpdateOtherBackupHint();
        ExclusionsChanged();
        if (string.IsNullOrWhiteSpace(NameBox.Text)) NameBox.Text = Path.GetFileName(path.TrimEnd('\\')) is { Length: > 0 } name ? name : path;
    }

    private void RemoveSource_Click(object sender, RoutedEventArgs e)
    {
        // Copied to a list first, because removing items changes SelectedItems during the loop.
        foreach (var path in SourceList.SelectedItems.Cast<string>().ToList()) SourceList.Items.Remove(path);
        UpdateSourceRemovedHint();
        UpdateOtherBackupHint();
        ExclusionsChanged();
    }

    /// <summary>Alphabetical first, then reverse.</summary>
    private void SortSources_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the items drops the selection, so the selected paths are saved first and
        // reselected by value afterwards. For example, [b, a, c] becomes [a, b, c], and a second
        // click gives [c, b, a].
        var selected = SourceList.SelectedItems.Cast<string>().ToList();
        var all = SourceList.Items.Cast<string>().ToList();

        var sorted = all.Order(StringComparer.CurrentCultureIgnoreCase).ToList();
        if (sorted.SequenceEqual(all)) // Already ascending, so this click reverses.
            sorted = all.OrderDescending(StringComparer.CurrentCultureIgnoreCase).ToList();

        SourceList.Items.Clear();
        foreach (var path in sorted) SourceList.Items.Add(path);
        foreach (var path in selected) SourceList.SelectedItems.Add(path);
    }

    private void EditSource_Click(object sender, RoutedEventArgs e) => EditSelectedSource();

    private void SourceList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (IsOnItem(SourceList, e)) EditSelectedSource();
    }

    private void SourceList_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Delete) { RemoveSource_Click(sender, e); e.Handled = true; }
        // Enter or F2 edits what is selected.
        else if (e.Key is Key.Enter or Key.F2 && SourceList.SelectedItem != null) { EditSelectedSource(); e.Handled = true; }
        else if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control) { CopySelectedSources(); e.Handled = true; }
    }

    private void SourceList_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Setting Handled stops the menu from opening over empty space or with nothing selected.
        // Open and edit need exactly one selected source.
        if (!IsOnItem(SourceList, e.OriginalSource) || SourceList.SelectedItems.Count == 0)
        {
            e.Handled = true;
            return;
        }
        var single = SourceList.SelectedItems.Count == 1;
        SourceMenuOpen.IsEnabled = single;
        SourceMenuEdit.IsEnabled = single;
    }

    private void ExclusionList_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (!IsOnItem(ExclusionList, e.OriginalSource) || ExclusionList.SelectedItems.Count == 0)
        {
            e.Handled = true;
            return;
        }
        var single = ExclusionList.SelectedItems.Count == 1;
        ExclusionMenuEdit.IsEnabled = single;
        // Opening is offered for a rule that names a place; a name mask names none.
        var place = single && ExclusionList.SelectedItem is ExclusionItem item ? PlaceOf(item) : null;
        // Both the open item and its separator are hidden when the rule names no place.
        ExclusionMenuOpen.Visibility = ExclusionMenuOpenSeparator.Visibility = place is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void SourceOpenFolder_Click(object sender, RoutedEventArgs e)
    {
        if (SourceList.SelectedItem is string path) await OpenLocationAsync(path, null);
    }

    private void CopySources_Click(object sender, RoutedEventArgs e) => CopySelectedSources();

    private void CopySelectedSources()
    {
        // Ordinal matching on the exact strings the list holds.
        var chosen = SourceList.SelectedItems.Cast<string>().ToHashSet(StringComparer.Ordinal);
        // List order, not the order that they were selected in.
        CopyLines(SourceList.Items.Cast<string>().Where(chosen.Contains));
    }

    private static void CopyLines(IEnumerable<string> lines)
    {
        // Nothing is copied when there is no text. Clipboard.SetText throws COMException when the
        // clipboard cannot be opened, for example while another process holds it; the copy is then
        // dropped without a message.
        var text = string.Join(Environment.NewLine, lines);
        if (text.Length == 0) return;
        try { Clipboard.SetText(text); } catch (COMException) { }
    }

    /// <summary>Selects a file in Explorer or opens a folder; isFile narrows which the path may be.</summary>
    private async Task OpenLocationAsync(string path, bool? isFile)
    {
        // The disk checks run on the thread pool, so a slow or absent drive does not freeze the
        // window. The result is true for a file, false for a folder, and null when the path is not
        // the allowed kind. With isFile false, an existing file therefore gives null and the
        // not-found message. With isFile null, a file is preferred.
        var kind = await System.Threading.Tasks.Task.Run<bool?>(() => isFile == false ? (Directory.Exists(path) ? false : null)
            : isFile == true ? (File.Exists(path) ? true : null)
                : File.Exists(path) ? true : Directory.Exists(path) ? false : null);
        if (kind == null)
        {
            MessageDialog.Show(this,
                string.Format(Log_PathNotFound, path), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (kind == true) Explorer.Select(path);
        else Explorer.OpenFolder(path);
    }

    /// <summary>Empty space below a list must not open a dialog.</summary>
    private static bool IsOnItem(ListBox list, MouseButtonEventArgs e) =>
        IsOnItem(list, e.OriginalSource);

    /// <summary>For a ContextMenuOpening too, which has only the original source.</summary>
    private static bool IsOnItem(ListBox list, object? originalSource) =>
        originalSource is DependencyObject d &&
        ItemsControl.ContainerFromElement(list, d) is ListBoxItem;

    /// <summary>Lets the selected source be picked again, as a file or folder like it.</summary>
    private void EditSelectedSource()
    {
        if (SourceList.SelectedItem is not string current) return;
        var index = SourceList.Items.IndexOf(current);
        // A path that exists as a file gets the file picker; anything else, including a path that
        // no longer exists, gets the folder picker.
        var picked = PathProbe.FileExists(current) ? PickFile(current) : PickFolder(current);
        // Picking the same path again, in any letter case, changes nothing.
        if (picked == null || picked.Equals(current, StringComparison.OrdinalIgnoreCase)) return;

        // Picking a path already in the list selects that entry instead of adding a duplicate.
        var listed = SourceList.Items.Cast<string>().FirstOrDefault(s => s.Equals(picked, StringComparison.OrdinalIgnoreCase));
        if (listed != null)
            SourceList.SelectedItem = listed; // Already listed; select that one.
        else
        {
            // Replaced at the same position, so the order of the sources is kept.
            SourceList.Items[index] = picked;
            SourceList.SelectedIndex = index;
            UpdateSourceRemovedHint();
            UpdateOtherBackupHint();
            ExclusionsChanged();
        }
    }

    /// <summary>Opens in the parent of the current folder, with the current one chosen.</summary>
    private string? PickFolder(string current, string? title = null)
    {
        // The trailing backslash is trimmed so GetDirectoryName yields the real parent:
        // "D:\Photos\" gives "D:\". For a root such as "D:\", there is no parent, so the dialog
        // opens in the root itself if it exists.
        var existing = current.TrimEnd('\\');
        var dialog = new OpenFolderDialog { Title = title ?? Editor_EditSourceTitle };
        var parent = Path.GetDirectoryName(existing);
        if (parent is { Length: > 0 } && PathProbe.DirectoryExists(parent))
        {
            dialog.InitialDirectory = parent;
            dialog.FolderName = existing;
        }
        else if (PathProbe.DirectoryExists(current))
            dialog.InitialDirectory = current;

        return dialog.ShowDialog(this) == true ? dialog.FolderName : null;
    }

    private string? PickFile(string current, string? title = null)
    {
        // Only the file name is preset; the folder comes from InitialDirectory.
        var dialog = new OpenFileDialog { Title = title ?? Editor_EditSourceTitle, FileName = Path.GetFileName(current) };
        var parent = Path.GetDirectoryName(current);
        if (parent is { Length: > 0 } && PathProbe.DirectoryExists(parent))
            dialog.InitialDirectory = parent;
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    // ── hints ──

    /// <summary>
    /// Warns when another task backs up into one of these sources, or when a
    /// destination here lies inside another task's sources.
    /// </summary>
    private void UpdateOtherBackupHint()
    {
        // Paths that cannot be normalized are dropped rather than reported; Validate deals with
        // them. Only the first conflicting task is named. For each task, its destinations are
        // checked against these sources before these destinations are checked against its sources.
        // Equal paths are not strictly inside one another, so they raise no hint here.
        var sources = SourceList.Items.Cast<string>().Select(TryNormalize).OfType<string>().ToList();
        var myDestinations = _destinations.Select(r => r.PathText).Where(d => d.Length > 0)
            .Select(TryNormalize).OfType<string>().ToList();
        string? conflict = null;
        foreach (var other in _otherTasks.Where(t => t.Id != Task.Id))
        {
            if (other.ConfiguredDestinations().Select(TryNormalize).OfType<string>()
                .Any(d => sources.Any(s => IsStrictlyInside(d, s))))
            {
                conflict = string.Format(Editor_OtherBackupInSources, other.Name);
                break;
            }
            var theirSources = other.Sources.Select(TryNormalize).OfType<string>().ToList();
            if (myDestinations.Any(d => theirSources.Any(s => IsStrictlyInside(d, s))))
            {
                conflict = string.Format(Editor_DestinationInOtherSources, other.Name);
                break;
            }
        }
        OtherBackupHint.Text = conflict ?? "";
        OtherBackupHint.Visibility = conflict == null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// The backslash is added so siblings do not match: "D:\Data\Sub" is inside "D:\Data",
    /// "D:\DataX" is not, and "D:\Data" itself is not. A root "D:\" trims to "D:" and becomes the
    /// prefix "D:\", so everything on that drive is inside it.
    /// </summary>
    private static bool IsStrictlyInside(string path, string folder)
        => path.StartsWith(folder.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);

    private void UpdateSourceRemovedHint()
    {
        var current = SourceList.Items.Cast<string>();
        // Shown only for an existing task, when any saved source is no longer listed
        // (case-insensitive). Adding the source back hides it again.
        var removed = !_isNew && _savedSources.Any(s => !current.Contains(s, StringComparer.OrdinalIgnoreCase));
        SourceRemovedHint.Visibility = removed ? Visibility.Visible : Visibility.Collapsed;
    }

    // ── exclusions ──

    private readonly ObservableCollection<ExclusionItem> _exclusions = new();

    private List<string> _savedMasks = [];
    private long _savedMaxFileSizeMB;

    /// <summary>One exclusion rule as the list shows it, with what the last count found.</summary>
    private sealed class ExclusionItem
    {
        public ExclusionItem(string text)
        {
            Text = text;
            Kind = ExclusionRules.KindOf(text);
            EffectText = "";
        }

        public string Text { get; }
        public ExclusionKind Kind { get; }

        /// <summary>A name mask or a pattern, rather than one picked file or folder.</summary>
        public bool IsTyped => Kind == ExclusionKind.FileName || Text.IndexOfAny(['*', '?']) >= 0;
        /// <summary>
        /// One glyph for typed rules, and for picked ones a glyph by folder or file.
        /// </summary>
        public string Glyph => IsTyped ? "\uE71C" : Kind == ExclusionKind.Folder ? "\uF12B" : "\uE7C3";

        /// <summary>
        /// Typed folder or file patterns get their own labels, other typed rules a general one, and
        /// picked paths a folder or file label.
        /// </summary>
        public string KindLabel => IsTyped && Kind == ExclusionKind.Folder ? Exclusion_FolderRule
            : IsTyped && Kind == ExclusionKind.File ? Exclusion_FileRule
            : IsTyped ? Exclusion_Rule
            : Kind == ExclusionKind.Folder ? Exclusion_Folder : Exclusion_File;

        /// <summary>The rule and what it covers in words.</summary>
        public string TipText
        {
            get
            {
                var text = KindLabel + ": " + Text;
                // Explained with exists false, because the tooltip does not probe the disk.
                var meaning = ExclusionMeaning.Explain(Text, false);
                if (meaning == null) return text;
                var (meaningText, warningText) = Words(meaning);
                return text + "\n" + meaningText + (warningText == null ? "" : "\n" + warningText);
            }
        }

        /// <summary>The rule, then what it excludes, as one string for the accessible name.</summary>
        public override string ToString() => EffectText.Length > 0
            ? $"{KindLabel}: {Text}, {EffectText}" : KindLabel + ": " + Text;

        /// <summary>Set afterwards, from the preview's numbers rather than the rule itself.</summary>
        public string EffectText { get; set; }
        public bool EffectWarning { get; set; }
    }

    // System and temporary files that change constantly and are not worth a backup.
    public static readonly string[] DefaultExclusions = ["Thumbs.db", "ehthumbs.db", "ehthumbs_vista.db", "desktop.ini", ".DS_Store",
        "~$*", ".~lock.*#", "*.tmp", "*.crdownload", "*.partial",
        ".tmp.drivedownload", ".tmp.driveupload", ".dropbox.cache"];

    /// <summary>
    /// Monday first, whatever the culture; the DayOfWeek enum itself starts at Sunday.
    /// </summary>
    private static readonly DayOfWeek[] WeekOrder =
    [
        DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
        DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday
    ];

    /// <summary>
    /// Each group becomes one menu entry that adds all of its masks at once.
    /// </summary>
    private static readonly (string Name, string[] Masks)[] SuggestedGroups =
    [
        (Suggested_Temporary, DefaultExclusions),
        (Suggested_DiskImages, ["*.iso", "*.vhd", "*.vhdx", "*.vmdk", "*.vdi"])
    ];

    private void LoadExclusions(BackupTask task)
    {
        // Filled before the change handler is attached, so loading does not refresh once per mask;
        // ExclusionsChanged runs once at the end.
        foreach (var mask in task.ExcludeMasks) _exclusions.Add(new(mask));
        ExclusionList.ItemsSource = _exclusions;
        _exclusions.CollectionChanged += (_, _) => ExclusionsChanged();

        _savedMasks = task.ExcludeMasks.ToList();
        _savedMaxFileSizeMB = task.MaxFileSizeMB;

        LargeUnitBox.ItemsSource = new[] { "MB", "GB" };
        var mb = task.MaxFileSizeMB;
        // A limit of 0 (none) shows as a disabled 4 GB. Otherwise whole gigabytes show in GB and
        // the rest in MB: 2048 shows as 2 GB, and 1500 as 1500 MB.
        var useGB = mb == 0 || mb % MegabytesPerGigabyte == 0;
        LargeUnitBox.SelectedIndex = useGB ? 1 : 0;
        LargeSizeBox.Text = mb == 0 ? "4" : (useGB ? mb / MegabytesPerGigabyte : mb).ToString(CultureInfo.CurrentCulture);
        LargeFilesBox.IsChecked = mb > 0;
        LargeSizeBox.IsEnabled = LargeUnitBox.IsEnabled = mb > 0;

        foreach (var (name, masks) in SuggestedGroups)
        {
            var item = new MenuItem { Header = new TextBlock { Text = name + " (" + string.Join(", ", masks) + ")" } };
            // Each closure captures its own group's masks.
            item.Click += (_, _) => AddExclusions(masks);
            SuggestedMenu.Items.Add(item);
        }

        Format.SetStatusText(ExclusionMessage, RunStatus.Warning);
        Format.SetStatusText(RuleWarningText, RunStatus.Warning);
        // A preview run may still be counting when the editor closes.
        Closed += (_, _) => _previewCancel?.Cancel();

        ExclusionsChanged();
    }

    private const double ListMaxHeight = 1200;

    /// <summary>
    /// Case-insensitive, keeping the first spelling. For example, "*.TMP" followed by "*.tmp" saves
    /// only "*.TMP".
    /// </summary>
    private List<string> CurrentMasks() =>
        _exclusions.Select(x => x.Text).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Null when the box is empty or not a positive whole number. 0 means no limit.</summary>
    private long? ReadMaxFileSize()
    {
        // Unchecked means no limit, returned as 0, so only null signals bad input.
        if (LargeFilesBox.IsChecked != true) return 0;
        if (!long.TryParse(LargeSizeBox.Text.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out var size) || size <= 0) return null;
        // Gigabytes are capped at 102400 before multiplying, so the product cannot overflow.
        // 102400 × 1024 equals MaxFileSizeLimitMB. For example, 3 GB gives 3072 MB, and 200000000
        // MB is clamped to the limit.
        var mb = LargeUnitBox.SelectedIndex == 1 ? Math.Min(size, 102400L) * MegabytesPerGigabyte : size;
        return Math.Clamp(mb, 1, MaxFileSizeLimitMB);
    }

    private const long MaxFileSizeLimitMB = 104857600;

    /// <summary>Refreshes everything that depends on the rules after they change.</summary>
    private void ExclusionsChanged()
    {
        _previewCancel?.Cancel(); // A count of the old rules is no longer the list's.

        // A name mask applies anywhere; a path rule outside every source excludes nothing.
        var folders = SourceFolders();
        foreach (var item in _exclusions)
        {
            var outside = IsOutside(item, folders);
            item.EffectText = outside ? Exclusion_OutsideSources : "";
            item.EffectWarning = outside;
        }
        ExclusionList.Items.Refresh();

        // The per-source counts belong to the old rules.
        if (Resources["SourceEffect"] is SourceEffectConverter converter && converter.Effects is { Count: > 0 } effects)
        {
            effects.Clear();
            SourceList.Items.Refresh();
        }

        ExclusionsEmpty.Visibility = _exclusions.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ClearExclusionsButton.IsEnabled = _exclusions.Count > 0;
        SortExclusionsButton.IsEnabled = _exclusions.Count > 1;
        PreviewSummary.Visibility = SourcePreviewSummary.Visibility = Visibility.Collapsed; // The list changed since the last count.
        UpdateExclusionsWarning();
        // Source changes can also decide whether the typed rule lies inside a source, so its
        // read-out is recomputed.
        UpdateRuleMeaning();
    }

    private void UpdateExclusionsWarning()
    {
        // A rule not among the saved ones counts as added, so editing a rule counts too; removing
        // rules never warns. Any new limit where there was none, or a smaller limit, counts as
        // lowered. For example, saved 0 and now 4096 warns; saved 4096 and now 8192 does not.
        var added = _exclusions.Any(x => !_savedMasks.Contains(x.Text, StringComparer.OrdinalIgnoreCase));
        var sizeLowered = ReadMaxFileSize() is { } current && current > 0 && (_savedMaxFileSizeMB == 0 || current < _savedMaxFileSizeMB);
        // A new task has never been backed up, so the note has nothing to compare against.
        var show = !_isNew && (added || sizeLowered);
        ExclusionsWarning.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>A path rule that no source contains; name masks never are.</summary>
    private static bool IsOutside(ExclusionItem item, List<string> folders) =>
        item.Kind != ExclusionKind.FileName &&
        (TryNormalize(item.Text) is not { } full || !folders.Any(f => IsStrictlyInside(full, f)));

    /// <summary>
    /// Every listed source, files included, normalized; sources that cannot be normalized are left
    /// out.
    /// </summary>
    private List<string> SourceFolders() =>
        SourceList.Items.Cast<string>().Select(TryNormalize).OfType<string>().ToList();

    private void ShowExclusionMessage(string? text)
    {
        ExclusionMessage.Text = text ?? "";
        ExclusionMessage.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Typed rules before picked paths, each group alphabetical. Repeating the
    /// click turns the alphabet round.</summary>
    private void SortExclusions_Click(object sender, RoutedEventArgs e)
    {
        // Typed rules stay before picked ones in both directions; only the alphabet within each
        // group reverses.
        var ascending = _exclusions.OrderBy(x => x.IsTyped ? 0 : 1).ThenBy(x => x.Text, StringComparer.CurrentCultureIgnoreCase).ToList();
        // Already in its order, so this click turns the alphabet round.
        var sorted = ascending.SequenceEqual(_exclusions) ? _exclusions.OrderBy(x => x.IsTyped ? 0 : 1).ThenByDescending(x => x.Text, StringComparer.CurrentCultureIgnoreCase).ToList() : ascending;
        // Moved one by one in place rather than rebuilt, which acts like a selection sort. Each
        // move raises CollectionChanged, so counts shown before are cleared.
        for (var i = 0; i < sorted.Count; i++)
        {
            var old = _exclusions.IndexOf(sorted[i]);
            if (old != i) _exclusions.Move(old, i);
        }
    }

    /// <summary>
    /// Duplicates are skipped case-insensitively. Each added rule raises CollectionChanged, which
    /// runs ExclusionsChanged.
    /// </summary>
    private void AddExclusions(IEnumerable<string> masks)
    {
        foreach (var mask in masks)
            if (!_exclusions.Any(x => x.Text.Equals(mask, StringComparison.OrdinalIgnoreCase)))
                _exclusions.Add(new(mask));
    }

    /// <summary>Adds rules for picked paths; a path that cannot be excluded is reported instead.</summary>
    private void AddPicked(IEnumerable<string> paths, Func<string, string> toRule)
    {
        // Paths inside a source are added even when others fail. Only the last problem is shown,
        // and when every path passes, the message is cleared. For example, picking three paths
        // with one outside adds two and reports the third.
        var folders = SourceFolders();
        var rules = new List<string>();
        string? problem = null;
        foreach (var path in paths)
        {
            if (PickedProblem(path, folders) is { } whatsWrong) problem = whatsWrong;
            else rules.Add(toRule(path));
        }
        AddExclusions(rules);
        ShowExclusionMessage(problem);
    }

    /// <summary>Why a path cannot be excluded, or null when it lies inside a source.</summary>
    private static string? PickedProblem(string path, List<string> folders)
    {
        // Normalize throws on bad paths. Callers pass dialog results, or typed text already
        // checked with TryNormalize.
        var full = Normalize(path);
        if (folders.Any(f => f.Equals(full, StringComparison.OrdinalIgnoreCase))) return string.Format(Editor_ExclusionIsSource, path);
        return folders.Any(f => IsStrictlyInside(full, f)) ? null : string.Format(Editor_ExclusionOutside, path);
    }

    /// <summary>The rule typed text becomes, or the reason it cannot be added.</summary>
    private (string? Rule, string? Problem) RuleFromTyped(string text)
    {
        // Name masks are taken as typed. Paths must normalize and lie strictly inside a source,
        // and then become a folder rule if they end in a backslash or name an existing folder, or
        // a file rule otherwise.
        if (ExclusionRules.KindOf(text) == ExclusionKind.FileName)
            return (text, null);

        if (TryNormalize(text) == null)
            return (null, string.Format(Editor_ErrInvalidPath, text));
        if (PickedProblem(text, SourceFolders()) is { } problem)
            return (null, problem);

        return (text.EndsWith('\\') || Directory.Exists(text)
            ? ExclusionRules.ForFolder(text) : ExclusionRules.ForFile(text), null);
    }

    private void EditExclusion_Click(object sender, RoutedEventArgs e) => EditSelectedExclusion();

    private void ExclusionList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (IsOnItem(ExclusionList, e)) EditSelectedExclusion();
    }

    private void EditSelectedExclusion()
    {
        if (ExclusionList.SelectedItem is not ExclusionItem item) return;
        var index = _exclusions.IndexOf(item);

        string? rule;
        // A typed rule is edited as text. The dialog's check returns an error text or null: an
        // empty rule, a problem from RuleFromTyped, or a rule equal to another item's (the edited
        // item itself excluded).
        if (item.IsTyped)
        {
            // The same check as adding one, so a change cannot make the list invalid.
            var text = new TextInputDialog(Editor_EditRuleTitle, Editor_EditRulePrompt, item.Text, Editor_EditRuleHint,
                    t => t.Length == 0 ? Editor_ErrEmptyRule
                        : RuleFromTyped(t) is var (value, problem) && (problem ?? (_exclusions.Any(x => x != item && x.Text.Equals(value, StringComparison.OrdinalIgnoreCase)) ? Editor_ErrDuplicateRule : null)) is { } failure ? failure : null)
                { Owner = this, Describe = t => DescribeTyped(t, item) };
            if (text.ShowDialog() != true) return;
            // Rebuilt from the accepted text, so the stored rule has the same form as one added
            // from the box.
            rule = RuleFromTyped(text.Value).Rule;
        }
        else
        {
            var folder = item.Kind == ExclusionKind.Folder;
            // The button labels without their trailing ellipsis are used as the dialog titles.
            var title = folder ? Btn_ExcludeFolder.TrimEnd('…') : Btn_ExcludeFile.TrimEnd('…');
            var picked = folder ? PickFolder(item.Text, title) : PickFile(item.Text, title);
            if (picked == null) return; // Cancelled.
            // A picked path outside the sources is reported, and the old rule stays.
            if (PickedProblem(picked, SourceFolders()) is { } problem) { ShowExclusionMessage(problem); return; }

            rule = folder ? ExclusionRules.ForFolder(picked) : ExclusionRules.ForFile(picked);
            if (_exclusions.Any(x => x != item && x.Text.Equals(rule, StringComparison.OrdinalIgnoreCase)))
            { ShowExclusionMessage(Editor_ErrDuplicateRule); return; }
        }

        // Compared ordinally, so a change that only alters letter case is still stored.
        if (rule == null || rule.Equals(item.Text, StringComparison.Ordinal)) return;
        // Replaced in place at the same index, which raises CollectionChanged and refreshes the
        // rules' effects.
        _exclusions[index] = new(rule);
        ExclusionList.SelectedIndex = index;
        ShowExclusionMessage(null);
    }

    /// <summary>
    /// The first source that currently exists as a folder; this touches the disk for each source
    /// until one matches.
    /// </summary>
    private string? FirstSourceFolder() =>
        SourceList.Items.Cast<string>().FirstOrDefault(Directory.Exists);

    private void ExcludeFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = Btn_ExcludeFolder.TrimEnd('…'), Multiselect = true };
        if (FirstSourceFolder() is { } folder) dialog.InitialDirectory = folder;
        if (dialog.ShowDialog(this) == true)
            AddPicked(dialog.FolderNames, ExclusionRules.ForFolder);
    }

    private void ExcludeFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = Btn_ExcludeFile.TrimEnd('…'), Multiselect = true };
        if (FirstSourceFolder() is { } folder) dialog.InitialDirectory = folder;
        if (dialog.ShowDialog(this) == true)
            AddPicked(dialog.FileNames, ExclusionRules.ForFile);
    }

    /// <summary>Opens the suggestions below their button on a plain click.</summary>
    private void Suggested_Click(object sender, RoutedEventArgs e)
    {
        SuggestedMenu.PlacementTarget = SuggestedButton;
        SuggestedMenu.Placement = PlacementMode.Bottom;
        SuggestedMenu.IsOpen = true;
    }

    private void RemoveExclusion_Click(object sender, RoutedEventArgs e) => RemoveSelectedExclusions();

    private void ClearExclusions_Click(object sender, RoutedEventArgs e)
    {
        if (_exclusions.Count == 0) return;
        // The confirmation shows how many rules will go, and No is the default button.
        if (MessageDialog.Show(this, string.Format(Editor_ClearExclusionsConfirm, _exclusions.Count),
            Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        _exclusions.Clear();
        ShowExclusionMessage(null);
    }

    /// <summary>The grip below the list resizes the list, not the window.</summary>
    private void ExclusionGrip_DragDelta(object sender, DragDeltaEventArgs e)
    {
        // Sized from the current height plus the drag, kept between the list's minimum and
        // ListMaxHeight.
        ExclusionList.Height = Math.Clamp(ExclusionList.ActualHeight + e.VerticalChange, ExclusionList.MinHeight, ListMaxHeight);
    }

    private void SourceGrip_DragDelta(object sender, DragDeltaEventArgs e)
    {
        SourceList.Height = Math.Clamp(SourceList.ActualHeight + e.VerticalChange, SourceList.MinHeight, ListMaxHeight);
    }

    private void ExclusionList_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Delete) { RemoveSelectedExclusions(); e.Handled = true; }
        // Enter or F2 edits what is selected.
        else if (e.Key is Key.Enter or Key.F2 && ExclusionList.SelectedItem != null) { EditSelectedExclusion(); e.Handled = true; }
        else if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control) { CopySelectedExclusions(); e.Handled = true; }
    }

    private void RemoveSelectedExclusions()
    {
        // Copied to a list first, because each removal changes the selection during the loop.
        foreach (var item in ExclusionList.SelectedItems.Cast<ExclusionItem>().ToList()) _exclusions.Remove(item);

        ShowExclusionMessage(null);
    }

    /// <summary>The folder or file a rule points at, for opening in Explorer; null for
    /// name masks and for patterns with no folder before the wildcard.</summary>
    private static (string Location, bool IsFile)? PlaceOf(ExclusionItem item)
    {
        // A rule without wildcards points at itself; a folder rule for a root such as "D:\"
        // becomes "D:\" again via WholeDrive. A pattern points at the folder before its first
        // wildcard: in "D:\Data\*.tmp" the star is at 8, the last backslash before it at 7, giving
        // "D:\Data". "D:\*.tmp" gives "D:", then "D:\".
        if (item.Kind == ExclusionKind.FileName) return null;

        var text = item.Text.Trim();
        if (text.IndexOfAny(['*', '?']) < 0)
            return item.Kind == ExclusionKind.Folder ? (WholeDrive(text.TrimEnd('\\')), false) : (text, true);

        // A pattern sits in the folder its text names before the wildcard.
        var star = text.IndexOfAny(['*', '?']);
        var at = text.LastIndexOf('\\', star);
        return at < 0 ? null : (WholeDrive(text[..at]), false);
    }

    /// <summary>"C:" is not a folder Explorer opens on its own; it means the drive.</summary>
    private static string WholeDrive(string folder) => folder.EndsWith(':') ? folder + "\\" : folder;

    private async void ExclusionOpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // File rules without wildcards select the file in Explorer; every other rule opens its
        // folder.
        if (ExclusionList.SelectedItem is ExclusionItem item && PlaceOf(item) is { } place)
            await OpenLocationAsync(place.Location, place.IsFile);
    }

    private void CopyExclusions_Click(object sender, RoutedEventArgs e) => CopySelectedExclusions();

    private void CopySelectedExclusions()
    {
        // The items compare by reference, so exactly the selected items are copied, in list order.
        var chosen = ExclusionList.SelectedItems.Cast<ExclusionItem>().ToHashSet();
        // The rule's own text, so it can be put into another list and mean the same there.
        CopyLines(_exclusions.Where(chosen.Contains).Select(x => x.Text));
    }

    // ── typed rule ──

    private void AddRule_Click(object sender, RoutedEventArgs e) => AddTypedRule();

    private void RuleBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { AddTypedRule(); e.Handled = true; }
    }

    private void RuleBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateRuleMeaning();

    /// <summary>The box's context menu uses the window's font.</summary>
    private void RuleBox_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (RuleBox.ContextMenu is { } menu) menu.FontFamily = FontFamily;
    }

    /// <summary>Restated as the rule is typed, so it can be checked before it is added.</summary>
    private void UpdateRuleMeaning()
    {
        var (meaning, warning) = DescribeTyped(RuleBox.Text);
        RuleMeaningText.Text = meaning ?? "";
        RuleMeaningText.Visibility = meaning == null ? Visibility.Collapsed : Visibility.Visible;
        RuleWarningText.Text = warning ?? "";
        RuleWarningText.Visibility = warning == null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>What the text means as a rule, or the reason it cannot be one.</summary>
    private (string? Meaning, string? Warning) DescribeTyped(string text, ExclusionItem? editing = null)
    {
        // Follows the same checks as RuleFromTyped, but returns words instead of a rule. editing
        // leaves the item being edited out of the duplicate check.
        text = text.Trim();
        if (text.Length == 0) return (null, null);

        var rule = text;
        var exists = false;
        var network = false;
        if (ExclusionRules.KindOf(text) != ExclusionKind.FileName)
        {
            if (TryNormalize(text) == null) return (null, string.Format(Editor_ErrInvalidPath, text));
            if (PickedProblem(text, SourceFolders()) is { } problem) return (null, problem);

            // A network path is not probed, so it may be a folder or a file.
            var local = text.IndexOfAny(['*', '?']) < 0 && !text.EndsWith('\\');
            // A network path is not probed, so it stays a file rule here and is described below as
            // a folder or a file.
            if (local && DestinationCheck.IsNetworkPath(text)) network = true;
            else if (local) exists = Directory.Exists(text);
            rule = (exists || text.EndsWith('\\')) ? ExclusionRules.ForFolder(text) : ExclusionRules.ForFile(text);
        }

        // Compares the rule that would be built, not the typed text, so typing a path already
        // listed as a folder rule is caught.
        if (_exclusions.Any(x => x != editing && x.Text.Equals(rule, StringComparison.OrdinalIgnoreCase)))
            return (null, Editor_ErrDuplicateRule);

        if (network) return (string.Format(RuleMeaning_FolderOrFile, rule), null);

        var meaning = ExclusionMeaning.Explain(rule, exists);
        return meaning == null ? (null, null) : Words(meaning);
    }

    /// <summary>The words for an explanation, for the read-out and the list's hint.</summary>
    private static (string? Meaning, string? Warning) Words(RuleExplanation e)
    {
        // Each meaning uses its own resource. The default arm covers FilesMatching and any meaning
        // not listed.
        var what = e.Meaning switch
        {
            RuleMeaning.Name => string.Format(RuleMeaning_Name, e.Text),
            RuleMeaning.NamePrefix => string.Format(RuleMeaning_NamePrefix, e.Part),
            RuleMeaning.Extension => string.Format(RuleMeaning_Extension, e.Part),
            RuleMeaning.NameMatching => string.Format(RuleMeaning_NameMatching, e.Text),
            RuleMeaning.PathInSources => string.Format(RuleMeaning_PathInSources, e.Text),
            RuleMeaning.OneFolder => string.Format(RuleMeaning_OneFolder, e.Text),
            RuleMeaning.FoldersPrefix => string.Format(RuleMeaning_FoldersPrefix, e.Parent, e.Part),
            RuleMeaning.FoldersAll => string.Format(RuleMeaning_FoldersAll, e.Parent),
            RuleMeaning.FoldersNameIn => string.Format(RuleMeaning_FoldersNameIn, e.Parent, e.Part),
            RuleMeaning.FoldersNameDeep => string.Format(RuleMeaning_FoldersNameDeep, e.Parent, e.Part),
            RuleMeaning.FoldersMatching => string.Format(RuleMeaning_FoldersMatching, e.Text),
            RuleMeaning.OneFile => string.Format(RuleMeaning_OneFile, e.Text),
            RuleMeaning.FilesPrefix => string.Format(RuleMeaning_FilesPrefix, e.Parent, e.Part),
            RuleMeaning.FilesAll => string.Format(RuleMeaning_FilesAll, e.Parent),
            RuleMeaning.FilesAllDeep => string.Format(RuleMeaning_FilesAllDeep, e.Parent),
            RuleMeaning.FilesExtension => string.Format(RuleMeaning_FilesExtension, e.Parent, e.Part),
            RuleMeaning.FilesExtensionDeep => string.Format(RuleMeaning_FilesExtensionDeep, e.Parent, e.Part),
            RuleMeaning.FilesNameIn => string.Format(RuleMeaning_FilesNameIn, e.Parent, e.Part),
            RuleMeaning.FilesNameDeep => string.Format(RuleMeaning_FilesNameDeep, e.Parent, e.Part),
            _ => string.Format(RuleMeaning_FilesMatching, e.Text),
        };
        // Depth notes are appended to the meaning. The warning is returned separately, only when
        // matched folders would stay behind empty.
        if (e.AnyDepth) what += " " + RuleMeaning_AnyDepth;
        if (e.Deeper is { } below) what += " " + string.Format(RuleMeaning_Deeper, below);
        return (what, e.FoldersStayEmpty ? RuleMeaning_FoldersStayEmpty : null);
    }

    private void AddTypedRule()
    {
        var text = RuleBox.Text.Trim();
        if (text.Length == 0) return;

        // On a problem the typed text stays in the box so it can be corrected. On success the box
        // clears and keeps focus for the next rule.
        var (rule, problem) = RuleFromTyped(text);
        if (problem != null) { ShowExclusionMessage(problem); return; }

        AddExclusions([rule!]);
        ShowExclusionMessage(null);
        RuleBox.Clear();
        RuleBox.Focus();
    }

    // ── large files ──

    private void LargeFiles_Changed(object sender, RoutedEventArgs e)
    {
        // Does nothing until LoadExclusions has filled the unit box, which makes it safe to raise
        // while the window is still being built.
        if (!IsInitialized || LargeUnitBox.ItemsSource == null) return;
        LargeSizeBox.IsEnabled = LargeUnitBox.IsEnabled = LargeFilesBox.IsChecked == true;
        ExclusionsChanged();
    }

    // ── counting ──

    private async void Preview_Click(object sender, RoutedEventArgs e)
        => await RunPreviewAsync(false);

    private async void SourcePreview_Click(object sender, RoutedEventArgs e)
        => await RunPreviewAsync(true);

    /// <summary>
    /// Counts what the rules catch and says so near the control that was clicked:
    /// under the sources, or under the rules.
    /// </summary>
    private async Task RunPreviewAsync(bool fromSources)
    {
        // Bad size input is reported before any work is done.
        if (LargeFilesBox.IsChecked == true && ReadMaxFileSize() is null)
        {
            ShowPreview(fromSources, Editor_ErrLargeSize, RunStatus.Failed);
            return;
        }

        // A copy, so settings being tried out never reach the task before it is saved.
        var task = TaskStore.Clone(Task);
        // Only the settings that affect what is counted come from the form; everything else is the
        // saved task's.
        task.Sources = SourceList.Items.Cast<string>().ToList();
        task.Destinations = FormDestinations();
        task.ExcludeMasks = _exclusions.Select(x => x.Text).ToList();
        task.MaxFileSizeMB = ReadMaxFileSize() ?? 0;
        task.CloudFiles = ((Choice<CloudFilePolicy>)CloudBox.SelectedItem).Value;
        task.FullSourcePaths = FullPathsBox.IsChecked == true;
        task.OmitPathRoot = PathRootBox.IsChecked != true;

        if (task.Sources.Count == 0)
        {
            ShowPreview(fromSources, Editor_ErrSources, RunStatus.Failed);
            return;
        }

        // A count already running is cancelled; its own catch returns quietly when it sees the
        // cancellation.
        _previewCancel?.Cancel();
        var cancel = _previewCancel = new CancellationTokenSource();
        PreviewButton.IsEnabled = SourcePreviewButton.IsEnabled = false;
        PreviewSummary.Visibility = SourcePreviewSummary.Visibility = Visibility.Collapsed;
        // Progress shows near the button that started the count.
        var panel = fromSources ? SourcePreviewProgressPanel : PreviewProgressPanel;
        // Shows "1 of N" for the first source with zero counts until the first report arrives.
        ShowPreviewProgress(fromSources, new(1, task.Sources.Count, task.Sources[0], 0, 0));
        panel.Visibility = Visibility.Visible;
        (fromSources ? SourcePreviewStopButton : PreviewStopButton).Visibility = Visibility.Visible;
        // Brought into view once laid out.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => panel.BringIntoView());
        // Progress<T> posts each report to the UI thread that created it, so the handler may touch
        // controls.
        var progress = new Progress<ExclusionPreviewProgress>(p =>
        {
            // The run can already be finished before this last report arrives.
            if (!cancel.IsCancellationRequested) ShowPreviewProgress(fromSources, p);
        });
        ExclusionPreviewResult result;
        try
        {
            result = await ExclusionPreview.RunAsync(task, BackupTask.DestinationsOfOthers(_otherTasks, Task.Id), cancel.Token, progress);
        }
        catch (OperationCanceledException)
        {
            return; // Stopped, or replaced by a newer count.
        }
        finally
        {
            // A newer count runs already; only the last one clears what is running.
            if (ReferenceEquals(_previewCancel, cancel))
            {
                PreviewButton.IsEnabled = SourcePreviewButton.IsEnabled = true;
                PreviewProgressPanel.Visibility = PreviewStopButton.Visibility = Visibility.Collapsed;
                SourcePreviewProgressPanel.Visibility = SourcePreviewStopButton.Visibility = Visibility.Collapsed;
            }
        }

        // The list changed while counting; this count belongs to something that is not there any more.
        if (cancel.IsCancellationRequested || !_exclusions.Select(x => x.Text).SequenceEqual(task.ExcludeMasks)
            || !SourceList.Items.Cast<string>().SequenceEqual(task.Sources)) return;

        if (!result.Succeeded)
        {
            ShowPreview(fromSources, string.Format(Preview_Failed, Format.EventMessage(result.ErrorCode, result.ErrorDetail)), RunStatus.Failed);
            return;
        }

        // What the rules exclude from each source.
        var effects = ((SourceEffectConverter)Resources["SourceEffect"]).Effects;
        effects.Clear();
        // Bounded by both counts. Each entry stores the text and a flag marking a missing source
        // or one where nothing was excluded.
        for (var i = 0; i < task.Sources.Count && i < result.PerSource.Count; i++)
        {
            var source = task.Sources[i];
            var effect = result.PerSource[i];
            var missing = result.MissingSources.Contains(source);
            var none = !missing && effect.Files == 0 && effect.Folders == 0;
            effects[source] = (missing ? Source_PreviewMissing
                : none ? Source_PreviewNothing
                : effect.Folders > 0 ? string.Format(Exclusion_EffectWithFolders, Format.Folders(effect.Folders), Format.Count(effect.Files), Format.Bytes(effect.Bytes))
                : string.Format(Exclusion_Effect, Format.Count(effect.Files), Format.Bytes(effect.Bytes)), missing || none);
        }
        SourceList.Items.Refresh();

        var folders = SourceFolders();
        for (var i = 0; i < _exclusions.Count; i++)
        {
            var item = _exclusions[i];
            var effect = result.PerRule[i];
            var outside = IsOutside(item, folders);
            var nothing = effect.Files == 0 && effect.Folders == 0;
            item.EffectText = outside ? Exclusion_OutsideSources : nothing ? Exclusion_NothingExcluded
                : effect.Folders > 0 ? string.Format(Exclusion_EffectWithFolders, Format.Folders(effect.Folders), Format.Count(effect.Files), Format.Bytes(effect.Bytes))
                : string.Format(Exclusion_Effect, Format.Count(effect.Files), Format.Bytes(effect.Bytes));
            item.EffectWarning = outside || nothing;
        }
        ExclusionList.Items.Refresh();
        // File and byte totals include files dropped by the size limit; folder totals come from
        // the rules only.
        var excludedFiles = result.PerRule.Sum(x => x.Files) + result.LargeFiles.Files;
        var excludedBytes = result.PerRule.Sum(x => x.Bytes) + result.LargeFiles.Bytes;
        var excludedFolders = result.PerRule.Sum(x => x.Folders);
        var fullBlock = new List<string>
        {
            string.Format(Preview_Excluded, Format.Folders(excludedFolders), Format.Count(excludedFiles), Format.Bytes(excludedBytes))
        };
        // Named only when a limit is set.
        if (task.MaxFileSizeMB > 0)
            fullBlock.Add(string.Format(Preview_Large, Format.Count(result.LargeFiles.Files), Format.Bytes(result.LargeFiles.Bytes)));
        var included = string.Format(Preview_Included, Format.Folders(result.Included.Folders), Format.Count(result.Included.Files), Format.Bytes(result.Included.Bytes));
        fullBlock.Add(included);
        // The short block holds only the included totals and any unreadable folders.
        var shortBlock = new List<string> { included };
        // Missing sources or unreadable folders colour both summaries as warnings.
        var needsAttention = result.MissingSources.Count > 0;
        if (needsAttention) fullBlock.Add(string.Format(Preview_MissingSources, string.Join(", ", result.MissingSources)));
        if (result.UnreadableFolders > 0)
        {
            var skipped = string.Format(Preview_Unreadable, Format.Count(result.UnreadableFolders));
            fullBlock.Add(skipped);
            shortBlock.Add(skipped);
            needsAttention = true;
        }

        var status = needsAttention ? RunStatus.Warning : RunStatus.Success;
        // The two places show different blocks, so each gets its own.
        ShowPreview(!fromSources, string.Join(Environment.NewLine, fromSources ? fullBlock : shortBlock), status, false);
        ShowPreview(fromSources, string.Join(Environment.NewLine, fromSources ? shortBlock : fullBlock), status);
    }

    /// <summary>Where the count stands; shown near the control that asked for it.</summary>
    private void ShowPreviewProgress(bool fromSources, ExclusionPreviewProgress p)
    {
        // The progress goes to the pair of controls near the button that started the count.
        var (source, counts) = fromSources ? (SourcePreviewProgressSource, SourcePreviewProgressCounts) : (PreviewProgressSource, PreviewProgressCounts);
        source.Text = string.Format(Preview_ProgressSource, p.SourceIndex, p.SourceCount, p.Source);
        source.ToolTip = p.Source;
        counts.Text = string.Format(Preview_ProgressCounts, Format.Count(p.Files), Format.Count(p.Folders));
    }

    private void PreviewStop_Click(object sender, RoutedEventArgs e) => _previewCancel?.Cancel();

    private void ShowPreview(bool underSources, string text, RunStatus status, bool scroll = true)
    {
        var summary = underSources ? SourcePreviewSummary : PreviewSummary;
        summary.Text = text;
        summary.Visibility = Visibility.Visible;
        Format.SetStatusText(summary, status);
        if (scroll) Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => summary.BringIntoView());
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // A disk operation in a destination row must finish first.
        if (_destinations.Any(d => d.IsWorkingOnDisks))
        {
            _shownError = Rotation_Busy;
            ErrorText.Text = Rotation_Busy;
            ErrorText.Visibility = Visibility.Visible;
            return;
        }
        var error = Validate();
        if (error != null)
        {
            _shownError = error;
            ErrorText.Text = error;
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        // From here every control is copied into the task. For numbers, Number keeps the old value
        // when the text is invalid. NumberError has already rejected invalid text in enabled
        // boxes, so only disabled boxes fall back, such as the retention boxes in Mirror mode.
        Task.Name = NameBox.Text.Trim();
        Task.Sources = SourceList.Items.Cast<string>().ToList();
        Task.Destinations = FormDestinations();
        Task.KeepVersions = ModeMirror.IsChecked != true;
        Task.FullSourcePaths = FullPathsBox.IsChecked == true;
        Task.OmitPathRoot = PathRootBox.IsChecked != true;
        Task.Type = TypeFull.IsChecked == true ? BackupType.Full : BackupType.Incremental;
        Task.Verify = ((Choice<VerifyMode>)VerifyBox.SelectedItem).Value;
        Task.RotatingVerify = RotatingVerifyBox.IsChecked == true;
        Task.RotatingVerifyMinutes = Number(RotatingMinutesBox, 1, BackupTask.MaxRotatingVerifyMinutes, BackupTask.ClampRotatingVerifyMinutes(Task.RotatingVerifyMinutes));
        Task.CloudFiles = ((Choice<CloudFilePolicy>)CloudBox.SelectedItem).Value;
        Task.UseShadowCopy = ShadowCopyBox.IsChecked == true;
        Task.EmailWhen = ((Choice<EmailWhen>)EmailBox.SelectedItem).Value;
        Task.InDigests = InDigestsBox.IsChecked == true;
        var overdue = OverdueBox.IsChecked == true;
        // The overdue clock restarts when the alert is newly turned on, for a new task, or when no
        // start was ever recorded; it keeps running while the alert stays on.
        if (overdue && (_isNew || !Task.OverdueAlert || Task.OverdueSinceUtc == null))
            Task.OverdueSinceUtc = DateTime.UtcNow;
        Task.OverdueAlert = overdue;
        Task.OverdueDays = Number(OverdueDaysBox, 1, BackupTask.MaxOverdueDays, Overdue.ClampDays(Task.OverdueDays));
        Task.MirrorDeletions = MirrorDeletionsBox.IsChecked == true;
        Task.MassDeletionGuard = GuardBox.IsChecked == true;
        Task.MassDeletionPercent = Number(GuardPercentBox, 1, 100, Task.MassDeletionPercent);
        Task.ParallelFiles = Number(ParallelBox, 0, MaxParallelFiles, Task.ParallelFiles);
        Task.ExcludeMasks = CurrentMasks();
        Task.MaxFileSizeMB = ReadMaxFileSize() ?? 0;
        Task.KeepVersionsDays = Number(KeepDaysBox, 0, MaxKeepDays, Task.KeepVersionsDays);
        Task.KeepVersionsCount = Number(KeepCountBox, 0, MaxKeepCount, Task.KeepVersionsCount);
        // Validate has already confirmed the schedule reads without error, so the error is
        // ignored.
        TryReadSchedule(out var schedule, out var _);
        // Restarting SinceUtc only for a new task or changed rules leaves the schedule's start
        // alone after unrelated edits.
        if (_isNew || !SameRules(schedule, Task.Schedule)) schedule.SinceUtc = DateTime.UtcNow;
        Task.Schedule = schedule;
        // The working lists themselves are handed to the task.
        Task.ActionsBefore = _before;
        Task.ActionsAfter = _after;
        DialogResult = true;
    }

    /// <summary>
    /// Only the properties named here are carried over to the copy.
    /// </summary>
    private static TaskAction Copy(TaskAction a) => new()
    {
        Kind = a.Kind, Target = a.Target, Arguments = a.Arguments, TimeoutMinutes = a.TimeoutMinutes,
        Force = a.Force, StopOnFailure = a.StopOnFailure, OnlyIfSucceeded = a.OnlyIfSucceeded
    };

    /// <summary>The icon-font glyph for each kind of action.</summary>
    public static string Glyph(TaskActionKind kind) => kind switch
    {
        TaskActionKind.RunProgram => "\uE756",
        TaskActionKind.StopService or TaskActionKind.StartService => "\uE768",
        TaskActionKind.CloseProgram => "\uE8BB",
        _ => "\uE7E8"
    };

    private static ActionItem Item(TaskAction a, bool after)
    {
        // Flags are appended after a middle dot. Stop-on-failure is shown only for before actions,
        // and only-if-succeeded only for after actions.
        var text = TaskActions.Describe(a);
        if (!after && a.StopOnFailure) text += " · " + Action_StopOnFailureShort;
        if (after && a.OnlyIfSucceeded) text += " · " + Action_OnlyIfSucceededShort;
        if (a.Kind == TaskActionKind.CloseProgram && a.Force) text += " · " + Action_ForceShort;
        // A power action always runs last, and says so.
        if (a.IsPower) text += " · " + Action_PowerLastShort;
        return new(a, Glyph(a.Kind), text);
    }

    private void ShowActions(TaskAction? select = null)
    {
        // At most one power action, kept last in the after list.
        var power = _after.Where(a => a.IsPower).ToList();
        // Keeps the non-power actions in order, then the first power action only; any further ones
        // are dropped. For example, [P1, A, P2] becomes [A, P1].
        _after = _after.Where(a => !a.IsPower).Concat(power.Take(1)).ToList();

        // The items are rebuilt on every call, so the selection is found again by the action they
        // wrap.
        BeforeList.ItemsSource = _before.Select(a => Item(a, false)).ToList();
        AfterList.ItemsSource = _after.Select(a => Item(a, true)).ToList();
        if (select == null) return;
        var target = _before.Contains(select) ? BeforeList : AfterList;
        target.SelectedItem = target.Items.Cast<ActionItem>().FirstOrDefault(i => i.Action == select);
        target.Focus();
    }

    private TaskAction? Selected(bool after)
        => (after ? AfterList : BeforeList).SelectedItem is ActionItem item ? item.Action : null;

    private void AddAction(bool after)
    {
        var list = after ? _after : _before;
        // The editor is told whether the after list already holds a power action.
        var editor = new ActionEditorWindow(null, after, _after.Any(a => a.IsPower)) { Owner = this };
        if (editor.ShowDialog() != true) return;
        list.Add(editor.Action);
        ShowActions(editor.Action);
    }

    private void EditAction(bool after)
    {
        var current = Selected(after);
        if (current == null) return;
        var list = after ? _after : _before;
        // A copy is edited, so cancelling leaves the original untouched. The current action is
        // left out of the power check, so it can stay a power action.
        var editor = new ActionEditorWindow(Copy(current), after, _after.Any(a => a.IsPower && a != current)) { Owner = this };
        if (editor.ShowDialog() != true) return;
        // Replaced at its own position, which keeps the order.
        list[list.IndexOf(current)] = editor.Action;
        ShowActions(editor.Action);
    }

    private void RemoveAction(bool after)
    {
        var current = Selected(after);
        if (current == null) return;
        (after ? _after : _before).Remove(current);
        ShowActions();
    }

    /// <summary>Swaps with the neighbour in the same list, then keeps the same line selected.</summary>
    private void MoveAction(bool after, int step)
    {
        var list = after ? _after : _before;
        var current = Selected(after);
        // Power actions never move, and nothing moves past one. For example, with [A, P], moving A
        // down is refused; with [A, B, C], moving B up gives [B, A, C].
        if (current == null || current.IsPower) return; // Always last; never moved.
        var index = list.IndexOf(current);
        var to = index + step;
        // Nothing moves past a power action.
        if (to < 0 || to >= list.Count || list[to].IsPower) return;
        (list[index], list[to]) = (list[to], list[index]);
        ShowActions(current);
    }

    private void AddBefore_Click(object sender, RoutedEventArgs e) => AddAction(false);

    private void AddAfter_Click(object sender, RoutedEventArgs e) => AddAction(true);

    private void EditBefore_Click(object sender, RoutedEventArgs e) => EditAction(false);

    private void EditAfter_Click(object sender, RoutedEventArgs e) => EditAction(true);

    private void RemoveBefore_Click(object sender, RoutedEventArgs e) => RemoveAction(false);

    private void RemoveAfter_Click(object sender, RoutedEventArgs e) => RemoveAction(true);

    private void UpBefore_Click(object sender, RoutedEventArgs e) => MoveAction(false, -1);

    private void UpAfter_Click(object sender, RoutedEventArgs e) => MoveAction(true, -1);

    private void DownBefore_Click(object sender, RoutedEventArgs e) => MoveAction(false, 1);

    private void DownAfter_Click(object sender, RoutedEventArgs e) => MoveAction(true, 1);

    private void ActionList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only a click whose element carries an ActionItem edits, so empty space below the list
        // does nothing.
        if ((e.OriginalSource as FrameworkElement)?.DataContext is ActionItem)
            EditAction(sender == AfterList);
    }

    private void ActionList_KeyDown(object sender, KeyEventArgs e)
    {
        var after = sender == AfterList;
        if (e.Key == Key.Delete) { RemoveAction(after); e.Handled = true; }
        else if (e.Key == Key.Enter) { EditAction(after); e.Handled = true; }
    }

    // ── validation ──

    /// <summary>The first thing that keeps the task from being saved, or null.</summary>
    private string? Validate()
    {
        // Checks run in order and the first failure is returned. The first destination row must
        // exist.
        if (string.IsNullOrWhiteSpace(NameBox.Text)) return Editor_ErrName;
        if (SourceList.Items.Count == 0) return Editor_ErrSources;
        if (_destinations[0].PathText.Length == 0) return Editor_ErrDestination;
        if (!TryReadSchedule(out _, out var scheduleError)) return scheduleError;
        if (LargeFilesBox.IsChecked == true && ReadMaxFileSize() is null) return Editor_ErrLargeSize;
        if (NumberError() is { } numberError) return numberError;

        // An extra active row without a path is reported with a 1-based number: Index 1 shows as
        // destination 2.
        var emptyRow = _destinations.FirstOrDefault(r => r.Index > 0 && r.IsActive && r.PathText.Length == 0);
        if (emptyRow != null) return string.Format(Editor_ErrDestinationN, emptyRow.Index + 1);

        // Each kind of row check runs over every row before the next kind starts, so all
        // network-user errors come before any BitLocker error.
        var rowError = _destinations.Select(r => r.ValidateNetworkUser()).FirstOrDefault(m => m != null)
            ?? _destinations.Select(r => r.ValidateBitLocker()).FirstOrDefault(m => m != null)
            ?? _destinations.Select(r => r.ValidateOptional()).FirstOrDefault(m => m != null)
            ?? _destinations.Select(r => r.ValidateRotation()).FirstOrDefault(m => m != null);
        if (rowError != null) return rowError;

        // Every row with text is checked, inactive ones included.
        foreach (var path in _destinations.Select(r => r.PathText))
            if (path.Length > 0 && !DestinationCheck.IsValidPath(path))
                return string.Format(Editor_ErrInvalidPath, path);

        foreach (var path in SourceList.Items.Cast<string>().Concat(UsedDestinations()).Where(p => p.Length > 0))
        {
            // A non-null share means a mapped drive. An empty share means the drive is mapped but
            // its share is unknown.
            var share = MappedDrives.ShareOf(path);
            if (share != null)
                return share.Length > 0
                    ? string.Format(Editor_ErrMappedDrive, path, MappedDrives.WithShare(path, share))
                    : string.Format(Editor_ErrMappedDriveUnknown, path);
        }

        var destinations = new List<string>();
        foreach (var row in _destinations.Where(r => r.PathText.Length > 0))
        {
            var normalized = TryNormalize(row.PathText);
            if (normalized == null)
                return row.Index == 0 ? Editor_ErrDestination : string.Format(Editor_ErrDestinationN, row.Index + 1);
            // Destinations must not equal each other or lie inside another's backup data folders.
            if (destinations.Any(d => Overlaps(d, normalized))) return Editor_ErrDestinationsSame;
            destinations.Add(normalized);
        }

        foreach (var source in SourceList.Items.Cast<string>())
        {
            var normalized = Normalize(source);
            // A source may not equal a destination or lie inside it.
            if (destinations.Any(d => d.Equals(normalized, StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith(d + "\\", StringComparison.OrdinalIgnoreCase)))
                return Editor_ErrSameAsSource;
        }

        foreach (var other in _otherTasks)
        {
            if (other.Id == Task.Id) continue;
            // Another task's destinations must not overlap this task's destinations either.
            foreach (var theirs in other.ConfiguredDestinations().Select(TryNormalize).OfType<string>())
                if (destinations.Any(d => Overlaps(d, theirs)))
                    return string.Format(Editor_ErrDestinationInUse, other.Name);
        }
        return null;
    }

    /// <summary>
    /// "D:\Backup" and "D:\Backup\SelvaFen-Current\x" overlap, but "D:\Backup" and
    /// "D:\Backup\Other" do not.
    /// </summary>
    private static bool Overlaps(string a, string b) =>
        a.Equals(b, StringComparison.OrdinalIgnoreCase) || IsInsideBackupData(a, b) || IsInsideBackupData(b, a);

    private static string? TryNormalize(string path)
    {
        try { return Normalize(path); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
    }

    /// <summary>Whether a path lies in the folders a backup writes under its destination.</summary>
    private static bool IsInsideBackupData(string path, string destination)
    {
        // The path matches the data folder itself or anything below it, case-insensitively.
        foreach (var folder in new[] { "SelvaFen-Current", "SelvaFen-Versions" })
        {
            var data = destination + "\\" + folder;
            if (path.Equals(data, StringComparison.OrdinalIgnoreCase) || path.StartsWith(data + "\\", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Relative paths resolve against the current directory. Trailing backslashes are dropped, so "
    /// D:\Data\ " becomes "D:\Data" and the root "D:\" becomes "D:", which is why the prefix checks
    /// add a backslash back.
    /// </summary>
    private static string Normalize(string path) => Path.GetFullPath(path.Trim()).TrimEnd('\\');

    private string? NumberError()
    {
        // Disabled boxes are skipped, except the parallel-files box, which is always checked.
        if (GuardPercentBox.IsEnabled && !TryNumber(GuardPercentBox, 1, 100, out _))
            return string.Format(Editor_ErrGuardPercent, 1, 100);
        if (!TryNumber(ParallelBox, 0, MaxParallelFiles, out _))
            return string.Format(Editor_ErrParallel, 0, MaxParallelFiles);
        if (KeepDaysBox.IsEnabled && !TryNumber(KeepDaysBox, 0, MaxKeepDays, out _))
            return string.Format(Editor_ErrKeepDays, 0, MaxKeepDays);
        if (KeepCountBox.IsEnabled && !TryNumber(KeepCountBox, 0, MaxKeepCount, out _))
            return string.Format(Editor_ErrKeepCount, 0, MaxKeepCount);
        if (OverdueDaysBox.IsEnabled && !TryNumber(OverdueDaysBox, 1, BackupTask.MaxOverdueDays, out _))
            return string.Format(Editor_ErrOverdueDays, 1, BackupTask.MaxOverdueDays);
        if (RotatingMinutesBox.IsEnabled && !TryNumber(RotatingMinutesBox, 1, BackupTask.MaxRotatingVerifyMinutes, out _))
            return string.Format(Editor_ErrRotatingVerifyMinutes, 1, BackupTask.MaxRotatingVerifyMinutes);
        return null;
    }

    private void RotatingVerify_Changed(object sender, RoutedEventArgs e)
    {
        // The box is null while InitializeComponent is still creating controls.
        if (RotatingMinutesBox != null) RotatingMinutesBox.IsEnabled = RotatingVerifyBox.IsChecked == true;
    }

    private void Overdue_Changed(object sender, RoutedEventArgs e)
    {
        if (OverdueDaysBox != null) OverdueDaysBox.IsEnabled = OverdueBox.IsChecked == true;
    }

    /// <summary>
    /// Parsed as a whole number in the current culture and checked against an inclusive range.
    /// </summary>
    private static bool TryNumber(TextBox box, int min, int max, out int value) =>
        int.TryParse(box.Text.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out value) && value >= min && value <= max;

    /// <summary>The typed number, or the unchanged value when it is not valid.</summary>
    private static int Number(TextBox box, int min, int max, int unchanged) =>
        TryNumber(box, min, max, out var value) ? value : unchanged;

    private sealed record Choice<T>(string Label, T Value, string? Tip = null)
    {
        /// <summary>
        /// Returns the label, so the boxes display it when no template is used.
        /// </summary>
        public override string ToString() => Label;
    }

    private sealed record ActionItem(TaskAction Action, string Glyph, string Text)
    {
        public override string ToString() => Text;
    }
}
