using System.Windows;
using System.Windows.Controls;
using SelvaFen.App.Resources;
using SelvaFen.Core.Model;
using SelvaFen.Core.Reporting;
using SelvaFen.Core.Storage;
using Microsoft.Data.Sqlite;

namespace SelvaFen.App;

/// <summary>The statistics screen: what the backups did, and how the space is doing.</summary>
///
/// <remarks>
/// Everything here comes from the statistics database.
/// </remarks>
public partial class StatisticsView : UserControl
{
    private SelvaFenDatabase? _database;
    private StatisticsReader? _reader;
    /// <summary>
    /// Until Initialize supplies the real list, there are no tasks, so the pickers can be filled
    /// before the database is open.
    /// </summary>
    private Func<IReadOnlyList<BackupTask>> _tasks = () => Array.Empty<BackupTask>();
    /// <summary>
    /// Set while code fills or selects in a picker, so the selection events that follow do not
    /// start a refresh halfway through.
    /// </summary>
    private bool _loading;

    private List<RunStat> _runs = [];
    private List<StatsBucket> _buckets = [];
    private List<SpaceSample> _space = [];
    private List<DiskForecast> _forecasts = [];
    private StatsGrouping _grouping;

    private static readonly ChartColor[] DestinationColors =
        [ChartColor.Accent, ChartColor.AccentMedium, ChartColor.AccentLight];

    /// <summary>An entry in one of the pickers: what it shows, what it stands for, and an optional hint.</summary>
    private sealed record Choice<T>(string Label, T Value, string? Tip = null)
    {
        public override string ToString() => Label;
    }

    /// <summary>One figure in the row of tiles; <see cref="Alert"/> marks one that needs attention.</summary>
    public sealed record Tile(string Label, string Value, string? Tip = null, bool Alert = false)
    {
        public override string ToString() => Label + ": " + Value;
    }

    /// <summary>
    /// In days; a filling volume expected to be full sooner than this marks the forecast tile as an
    /// alert.
    /// </summary>
    private const double AlertDays = 90;

    public StatisticsView()
    {
        InitializeComponent();

        // Setting SelectedIndex below raises the selection events; this flag keeps them from
        // refreshing.
        _loading = true;

        PeriodBox.ItemsSource = new[]
        {
            new Choice<StatsPeriod>(Strings.Stats_Period30Days, StatsPeriod.Days30),
            new Choice<StatsPeriod>(Strings.Stats_Period3Months, StatsPeriod.Months3),
            new Choice<StatsPeriod>(Strings.Stats_Period12Months, StatsPeriod.Months12),
            new Choice<StatsPeriod>(Strings.Stats_PeriodAll, StatsPeriod.All),
        };
        PeriodBox.SelectedIndex = 0;

        GroupingBox.ItemsSource = new[]
        {
            new Choice<StatsGrouping>(Strings.Stats_ByRun, StatsGrouping.Run),
            new Choice<StatsGrouping>(Strings.Stats_ByDay, StatsGrouping.Day),
            new Choice<StatsGrouping>(Strings.Stats_ByWeek, StatsGrouping.Week),
            new Choice<StatsGrouping>(Strings.Stats_ByMonth, StatsGrouping.Month),
        };
        // Index 1 is grouping by day.
        GroupingBox.SelectedIndex = 1;

        ChartBox.ItemsSource = new[]
        {
            new Choice<ChartType>(Strings.Stats_ChartCopied, ChartType.Copied, Strings.Stats_HintCopied),
            new Choice<ChartType>(Strings.Stats_ChartFiles, ChartType.Files, Strings.Stats_HintFiles),
            new Choice<ChartType>(Strings.Stats_ChartDuration, ChartType.Duration, Strings.Stats_HintDuration),
            new Choice<ChartType>(Strings.Stats_ChartSources, ChartType.Sources, Strings.Stats_HintSources),
            new Choice<ChartType>(Strings.Stats_ChartSpace, ChartType.Space, Strings.Stats_HintSpace),
            new Choice<ChartType>(Strings.Stats_ChartOutcomes, ChartType.Outcomes, Strings.Stats_HintOutcomes),
        };
        ChartBox.SelectedIndex = 0;

        Tips.ForItems(ChartBox);
        Chart.RunClicked += Chart_RunClicked;

        _loading = false;
    }

    /// <summary>Called once the database is open. Asking before this finds nothing to show.</summary>
    public void Initialize(SelvaFenDatabase database, Func<IReadOnlyList<BackupTask>> tasks)
    {
        _database = database;
        _reader = new StatisticsReader(database);
        _tasks = tasks;

        RefreshTasks();
    }

    /// <summary>Rebuilds the task picker, so a task that was added or renamed shows up.</summary>
    public void RefreshTasks()
    {
        // The choice is kept by id, so a renamed task stays selected; a task that is gone falls
        // back to all tasks.
        var selected = (TaskBox.SelectedItem as Choice<Guid?>)?.Value;

        // A null id stands for all tasks.
        var items = new List<Choice<Guid?>> { new(Strings.Log_AllTasks, null) };
        items.AddRange(_tasks().OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(t => new Choice<Guid?>(t.Name, t.Id)));

        _loading = true;
        TaskBox.ItemsSource = items;
        TaskBox.SelectedItem = items.FirstOrDefault(i => i.Value == selected) ?? items[0];
        _loading = false;
    }

    /// <summary>
    /// Expects the box to hold a selected Choice&lt;T&gt;; with nothing selected this throws, which
    /// is why the constructor selects an item in each picker.
    /// </summary>
    private static T Selected<T>(ComboBox box) => ((Choice<T>)box.SelectedItem!).Value;

    private Guid? SelectedTask => (TaskBox.SelectedItem as Choice<Guid?>)?.Value;

    private void Filter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The pickers also fire while they are being filled and before the view has loaded.
        if (!_loading && IsLoaded) Refresh();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => Refresh();

    /// <summary>
    /// Rebuilds everything the window shows: the tiles, the chart, the destination list, and whether
    /// the user may clear the statistics.
    /// </summary>
    public void Refresh()
    {
        if (_reader is null) return;

        var now = DateTime.UtcNow;
        // A null start means no lower bound: every run and sample is kept.
        var since = Statistics.PeriodStartUtc(Selected<StatsPeriod>(PeriodBox), now);
        _grouping = Selected<StatsGrouping>(GroupingBox);

        try
        {
            _runs = _reader.GetRuns(SelectedTask, since);

            // Read without the period's start, so the forecasts below can use the whole history
            // while the chart uses the filtered copy.
            var space = _reader.GetSpace(SelectedTask);
            _space = since is null
                ? space
                : space.Where(s => s.MeasuredUtc >= since).ToList();

            // The volumes come from the current task list rather than from the history.
            var targets = _tasks()
                .Where(t => SelectedTask is null || t.Id == SelectedTask)
                .SelectMany(t => t.StatisticsDestinations());

            // The whole history, not the period chosen: a pool that only ever fills is not made to
            // look calmer by narrowing the window.
            _forecasts = Statistics.Forecasts(space, now, targets);

            // Inside the try, so the tiles change only when every read has succeeded.
            ShowTiles(Statistics.Summarize(_runs), _forecasts);
        }
        catch (SqliteException ex)
        {
            // Nothing is redrawn, so the user is told the figures shown are not the ones asked for.
            MessageDialog.Show(Window.GetWindow(this), ex.Message, "SelvaFen", MessageBoxButton.OK, MessageBoxImage.Warning);
            // The chart, the destination list and the reset button keep what they showed before.
            return;
        }

        // `since` is kept in UTC: the runs are stored that way, and filtering them must be in the
        // same frame. The boundaries the user sees are local activity days.
        _buckets = Statistics.Group(
            _runs,
            _grouping,
            since?.ToLocalTime(),
            now.ToLocalTime(),
            System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek);

        // Short-circuits: the extra read of all runs, with no start, happens only when the period
        // shows nothing, so data outside the period still lets the user clear it.
        ResetButton.IsEnabled = _runs.Count > 0 || _space.Count > 0 || _reader.GetRuns(SelectedTask).Count > 0;

        RefreshDestinations();
        ShowChart();
    }

    private void ShowTiles(StatsSummary summary, List<DiskForecast> forecasts)
    {
        var tiles = new List<Tile>
        {
            new(Strings.Stats_TileRuns, TextFormat.Count(summary.Runs)),
            new(Strings.Stats_TileCompleted,
                summary.CompletedShare?.ToString("P0", System.Globalization.CultureInfo.CurrentCulture) ?? "—",
                string.Format(Strings.Stats_TileCompletedTip,
                    TextFormat.Count(summary.Succeeded), TextFormat.Count(summary.Warnings),
                    TextFormat.Count(summary.Failed), TextFormat.Count(summary.Cancelled))),
            new(Strings.Stats_TileCopied, TextFormat.Bytes(summary.BytesCopied)),
            new(Strings.Stats_TileDuration,
                summary.AverageDuration is null ? "—" : TextFormat.Duration(summary.AverageDuration),
                Strings.Stats_TileDurationTip),
            ForecastTile(forecasts),
        };

        TileList.ItemsSource = tiles;
    }

    /// <summary>
    /// One tile for the space forecast, whichever state each volume is in, because only the state
    /// decides what there is to say. Warns once the sooner pool gets under <see cref="AlertDays"/>.
    /// </summary>
    private static Tile ForecastTile(List<DiskForecast> forecasts)
    {
        // No volume to forecast: a dash, with a tip saying there is no data.
        if (forecasts.Count == 0)
            return new Tile(Strings.Stats_TileDiskFull, "—", Strings.Stats_ForecastNoData);

        // Every volume gets a paragraph in the tip, one blank line apart.
        var tip = string.Join(Environment.NewLine + Environment.NewLine, forecasts.Select(ForecastLine));

        // When several volumes can fill, the one that gets there first is the one that matters.
        var soonest = forecasts.Where(f => f.State == ForecastState.Filling).MinBy(f => f.DaysLeft);
        if (soonest is not null)
            return new Tile(Strings.Stats_TileDiskFull, When(soonest.DaysLeft), tip, soonest.DaysLeft < AlertDays);

        // With no volume filling, one that still lacks enough runs makes the answer unknown rather
        // than never.
        var unknown = forecasts.Any(f => f.State == ForecastState.TooFewRuns);
        return new Tile(Strings.Stats_TileDiskFull,
            unknown ? Strings.Stats_ForecastUnknown : Strings.Stats_ForecastNever, tip);
    }

    /// <summary>One volume: how much room it has, and where that leaves the estimate.</summary>
    private static string ForecastLine(DiskForecast f)
    {
        var space = string.Format(Strings.Stats_ForecastFree,
            f.Destination, TextFormat.Bytes(f.Free), TextFormat.Bytes(f.Total));

        var rate = f.State switch
        {
            ForecastState.Filling => string.Format(Strings.Stats_ForecastFilling,
                TextFormat.Bytes((long)f.BytesPerDay), When(f.DaysLeft),
                DateTime.Now.AddDays(f.DaysLeft).ToString("MMMM yyyy",
                    System.Globalization.CultureInfo.CurrentCulture)),
            ForecastState.NotFilling => Strings.Stats_ForecastNotFilling,
            _ => string.Format(Strings.Stats_ForecastNotEnough, 3, 7),
        };

        return space + Environment.NewLine + rate;
    }

    /// <summary>How far off a date is, in the words the rest of the app uses for elapsed time.</summary>
    private static string When(double days)
    {
        // Below 2 days, words instead of a number; below 60, days; below 730, months of 30.44
        // days; beyond, years of 365.25 days. For example, 200 days gives 200 / 30.44 = 6.57,
        // shown as 7 months, and 1000 days gives 2.74, shown as 3 years.
        if (days < 2) return Strings.Stats_FullVerySoon;
        if (days < 60) return string.Format(Strings.Stats_FullInDays, (int)Math.Round(days));
        if (days < 365 * 2) return string.Format(Strings.Stats_FullInMonths, (int)Math.Round(days / 30.44));
        return string.Format(Strings.Stats_FullInYears, (int)Math.Round(days / 365.25));
    }

    private void Chart_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_loading && IsLoaded) ShowChart();
    }

    // ---- destinations --------------------------------------------------------------------------

    /// <summary>
    /// Fills the destination list with the volumes that have space samples in the period, and keeps
    /// the one already chosen if it is still among them.
    /// </summary>
    private void RefreshDestinations()
    {
        // The choice is matched by key, so another spelling of the same volume keeps it.
        var selected = DestinationBox.SelectedItem as string;

        // The name shown is the spelling of the last sample for that key. Volumes that will fill
        // come first, soonest first, then the rest by sample count, most first, then by name.
        var destinations = _space.GroupBy(s => Key(s.Destination))
            .Select(g => (Name: g.Last().Destination, Samples: g.Count()))
            .OrderBy(d => ForecastFor(d.Name))
            .ThenByDescending(d => d.Samples)
            .ThenBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(d => d.Name)
            .ToList();

        // Filling the list would otherwise raise its selection event and redraw before the new
        // choice is set.
        _loading = true;
        DestinationBox.ItemsSource = destinations;
        // A volume that has dropped out of the period gives way to the first in the list, or to
        // none when the list is empty.
        DestinationBox.SelectedItem = destinations.FirstOrDefault(d => Key(d) == Key(selected ?? ""))
                                      ?? destinations.FirstOrDefault();
        _loading = false;
    }

    /// <summary>Where a volume stands in the forecast when it is filling; last when it is not at all.</summary>
    private double ForecastFor(string destination) =>
        _forecasts.FirstOrDefault(f => f.State == ForecastState.Filling && Key(f.Destination) == Key(destination))
            ?.DaysLeft ?? double.MaxValue;

    /// <summary>
    /// The same folder is sometimes written two ways; the chart does not mind, and writing it twice
    /// would give two lines lying on top of each other.
    /// </summary>
    private static string Key(string path) => Statistics.DestinationKey(path);

    // ---- charts --------------------------------------------------------------------------------

    /// <summary>
    /// Builds the chart the user chose, from the buckets and the space samples already loaded.
    /// </summary>
    private void ShowChart()
    {
        var type = Selected<ChartType>(ChartBox);
        ChartHint.Text = ((Choice<ChartType>)ChartBox.SelectedItem!).Tip;

        // The destination list is only useful when there is more than one volume to pick from.
        DestinationBox.Visibility = type == ChartType.Space && DestinationBox.Items.Count > 1
            ? Visibility.Visible : Visibility.Collapsed;

        ChartData? data = null;
        var empty = Strings.Stats_NoRuns;

        // The space chart is drawn from the samples, so it can show something even when the period
        // has no runs.
        if (type == ChartType.Space)
        {
            data = SpaceChart();
            empty = Strings.Stats_NoSpace;
        }
        else if (_runs.Count > 0)
        {
            data = type switch
            {
                ChartType.Copied => CopiedChart(),
                ChartType.Files => FilesChart(),
                ChartType.Duration => DurationChart(),
                ChartType.Sources => SourcesChart(),
                _ => OutcomesChart(),
            };
        }

        // A chart with nothing to draw is drawn as nothing at all, and says so in words.
        if (data is not null && data.Series.All(s => s.Values.All(double.IsNaN)))
        {
            empty = type == ChartType.Sources ? Strings.Stats_NoSources : empty;
            data = null;
        }

        Chart.Data = data;
        // Hidden, not Collapsed, keeps the chart's room in the layout while the text is shown
        // instead.
        Chart.Visibility = data is null ? Visibility.Hidden : Visibility.Visible;
        EmptyText.Text = empty;
        EmptyText.Visibility = data is null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>A bucket's place on the axis, in words that fit between two grid lines.</summary>
    private string Label(StatsBucket b) => _grouping switch
    {
        StatsGrouping.Month => b.Start.ToString("MMM yyyy", System.Globalization.CultureInfo.CurrentCulture),
        _ => b.Start.ToString("d MMM", System.Globalization.CultureInfo.CurrentCulture),
    };

    /// <summary>
    /// What the tooltip calls a bucket: which run it is on its own, else which day, week or month.
    /// </summary>
    private string Title(StatsBucket b) => _grouping switch
    {
        StatsGrouping.Run => TextFormat.LocalTime(b.Runs[0].StartedUtc) + " · " + b.Runs[0].TaskName,
        StatsGrouping.Day => b.Start.ToString("D", System.Globalization.CultureInfo.CurrentCulture),
        StatsGrouping.Week => string.Format(Strings.Stats_WeekOf,
            b.Start.ToString("d MMM yyyy", System.Globalization.CultureInfo.CurrentCulture)),
        _ => b.Start.ToString("MMMM yyyy", System.Globalization.CultureInfo.CurrentCulture),
    };

    /// <summary>The tooltip's last line: how the run ended, or how many runs the slot holds.</summary>
    private string Note(StatsBucket b)
    {
        if (_grouping == StatsGrouping.Run)
            return TextFormat.Status(b.Runs[0].Status);
        return b.Runs.Count == 0 ? Strings.Stats_NoRunsInSlot
            : string.Format(Strings.Stats_RunsInSlot, TextFormat.Count(b.Runs.Count));
    }

    /// <summary>One id per bucket, for opening the row a point stands for; null where there is none.</summary>
    private List<long?> RunIds(IEnumerable<StatsBucket> buckets) =>
        buckets.Select(b => b.Runs.Count == 1 ? (long?)b.Runs[0].RunId : null).ToList();

    /// <summary>
    /// A chart in the shape the shared renderer draws, plus the hover captions: one for the slot as a
    /// whole, and one for each point on it.
    /// </summary>
    private ChartData Make(ChartKind kind,
        IReadOnlyList<ChartSeries> series,
        Func<double, string> format,
        string? unit = null,
        Func<int, string?>? note = null,
        bool zeroBased = true) => new()
    {
        Kind = kind,
        Labels = _buckets.Select(Label).ToList(),
        Titles = _buckets.Select(Title).ToList(),
        Series = series,
        FormatValue = format,
        Unit = unit,
        RunIds = RunIds(_buckets),
        Notes = _buckets.Select((b, i) => note?.Invoke(i) ?? Note(b)).ToList(),
        ZeroBased = zeroBased,
    };

    /// <summary>How many bytes to draw as one step of the scale, and what to call it.</summary>
    private static (double Divisor, string Unit) ByteUnit(double max)
    {
        // Divides by 1024 until the maximum is under 1024 or the unit reaches TB. For example,
        // 3,500,000,000 bytes is 3.26 GB with a divisor of 1024³; a maximum of 0 stays in B with a
        // divisor of 1.
        string[] units = ["B", "KB", "MB", "GB", "TB"];

        var index = 0;
        double divisor = 1;
        while (max / divisor >= 1024 && index < units.Length - 1)
        {
            divisor *= 1024;
            index++;
        }

        return (divisor, units[index]);
    }

    /// <summary>
    /// Bytes copied per slot, stacked by the destination they were written to.
    ///
    /// For one task the series are its destinations; for all tasks they are the destination
    /// positions within a task.
    /// </summary>
    private ChartData CopiedChart()
    {
        // The series in stack order, with their names and colours.
        List<(string Name, ChartColor Colour)> series = [];
        Func<TargetStat, int> seriesOf;

        if (SelectedTask is { } taskId)
        {
            // A name for each destination key, as the runs wrote it.
            var names = new Dictionary<string, string>();
            // When the same key is written more than one way, the last run in list order gives the
            // name.
            foreach (var target in _runs.SelectMany(r => r.Destinations).Where(t => t.Destination.Length > 0))
                names[Key(target.Destination)] = target.Destination;

            // The task's current destinations come first and get the colours; any other folder the
            // runs wrote to follows in a neutral colour.
            var current = _tasks().FirstOrDefault(t => t.Id == taskId)?.Destinations
                              .Select(d => d.Path).Where(p => !string.IsNullOrWhiteSpace(p))
                              .Select(Key).Distinct().Where(names.ContainsKey).ToList()
                          ?? [];

            // The task's current destinations come in the task's order, then the other folders,
            // each key once.
            var keys = current
                .Concat(_runs.AsEnumerable().Reverse().SelectMany(r => r.Destinations)
                    .Where(t => t.Destination.Length > 0).Select(t => Key(t.Destination))
                    .Where(k => !current.Contains(k)).Distinct())
                .ToList();

            // Only the first three current destinations get a colour of their own; any further
            // ones, and every folder the task no longer uses, are neutral.
            for (var i = 0; i < keys.Count; i++)
                series.Add((names[keys[i]], i < current.Count && i < DestinationColors.Length
                    ? DestinationColors[i] : ChartColor.Neutral));

            // A destination with an empty path is counted in the first series.
            seriesOf = t => t.Destination.Length == 0 ? 0 : keys.IndexOf(Key(t.Destination));
        }
        else
        {
            // "All tasks": one position per destination slot of a task, not one bar per named
            // folder, so two runs share a series where they share a position. There are as many
            // positions as there are colours at most.
            var positions = Math.Clamp(_runs.SelectMany(r => r.Destinations)
                .Select(t => t.Target + 1).DefaultIfEmpty(1).Max(), 1, DestinationColors.Length);

            for (var i = 0; i < positions; i++)
                series.Add((string.Format(Strings.Stats_SeriesDestination, i + 1), DestinationColors[i]));

            seriesOf = t => Math.Min(t.Target, positions - 1);
        }

        // A task whose runs named no destination still gets one series, so the chart has something
        // to stack.
        if (series.Count == 0) series.Add((Strings.Stats_SeriesCopied, ChartColor.Accent));

        // bytes[series][slot]: the bytes each slot's runs wrote to the destinations in that
        // series.
        var bytes = series.Select((_, s) => _buckets.Select(b => (double)b.Runs.Sum(r =>
                r.Destinations.Where(t => Math.Max(0, seriesOf(t)) == s).Sum(t => t.BytesCopied))).ToArray())
            .ToArray();

        // The scale comes from the runs' totals per slot, so a whole stacked bar fits under it.
        var totals = _buckets.Select(b => b.Runs.Sum(r => r.TotalBytesCopied)).ToArray();

        var (divisor, unit) = ByteUnit(totals.DefaultIfEmpty(0).Max());

        var chartSeries = series.Select((s, i) => new ChartSeries(
            s.Name, bytes[i].Select(v => v / divisor).ToArray(), s.Colour)).ToList();

        // A single series is drawn as plain bars.
        return chartSeries.Count == 1
            ? Make(ChartKind.Bars, [new ChartSeries(Strings.Stats_SeriesCopied, bytes[0].Select(v => v / divisor).ToArray(), ChartColor.Accent)],
                v => TextFormat.Bytes((long)Math.Round(v * divisor)), unit)
            : Make(ChartKind.StackedBars, chartSeries,
                v => TextFormat.Bytes((long)Math.Round(v * divisor)), unit,
                // A total only where more than one series took something in the slot.
                i =>
                {
                    var listed = bytes.Count(values => values[i] > 0);
                    var detail = Note(_buckets[i]);
                    return listed <= 1 ? detail
                        : string.Format(Strings.Stats_Total, TextFormat.Bytes(totals[i]))
                          + Environment.NewLine + detail;
                },
                zeroBased: true);
    }

    private ChartData FilesChart() => Make(ChartKind.GroupedBars,
        [
            new ChartSeries(Strings.Stats_SeriesFilesCopied, _buckets.Select(b => (double)b.Runs.Sum(r => r.TotalFilesCopied)).ToArray(), ChartColor.Accent),
            new ChartSeries(Strings.Stats_SeriesFilesDeleted, _buckets.Select(b => (double)b.Runs.Sum(r => r.TotalFilesDeleted)).ToArray(), ChartColor.Neutral),
        ],
        v => TextFormat.Count((long)Math.Round(v)),
        zeroBased: true);

    private ChartData DurationChart()
    {
        // The finished runs only: a cancelled one says how long somebody waited, not what the task
        // costs, and a failed one usually fails quickly.
        var minutes = _buckets.Select(b => b.Runs.Where(r => r.Completed)
            .Select(r => r.Duration!.Value.TotalMinutes).DefaultIfEmpty(double.NaN).Average()).ToArray();

        // Above 120 minutes the axis is in hours; for example, 150 minutes is drawn as 2.5.
        var hours = minutes.DefaultIfEmpty(0).Max() > 120;
        var scale = hours ? 60.0 : 1;
        var unit = hours ? Strings.Stats_UnitHours : Strings.Stats_UnitMinutes;

        return Make(ChartKind.Line,
            [new ChartSeries(Strings.Stats_SeriesDuration, minutes.Select(m => m / scale).ToArray(), ChartColor.Accent)],
            v => TextFormat.Duration(TimeSpan.FromMinutes(v * scale)), unit,
            // The speed across the whole slot — the bytes copied over the time they took — so
            // that a task which is suddenly slower can be spotted without opening each run.
            i =>
            {
                var done = _buckets[i].Runs.Where(r => r.Completed && r.Throughput is not null)
                    .Select(r => r.Throughput!.Value).ToList();
                // The speed is total bytes over total seconds, weighted by time: 100 MB in 10 s
                // plus 100 MB in 90 s gives 200 MB / 100 s = 2 MB/s, not the average of 10 and
                // 1.1.
                var seconds = done.Sum(t => t.Seconds);
                var bytes = done.Sum(t => t.Bytes);

                var note = Note(_buckets[i]) ?? "";
                // Runs that took under a second in all, or copied nothing, give no speed.
                return seconds >= 1 && bytes > 0
                    ? note + Environment.NewLine + string.Format(Strings.Stats_Speed,
                        TextFormat.Bytes((long)(bytes / seconds)))
                    : note;
            },
            zeroBased: true);
    }

    /// <summary>
    /// The space the sources take, and how many files make them up.
    ///
    /// A point is drawn only for a slot with a run that counted its source, and only once every task
    /// shown has produced a count, because a sum over some of the tasks would look like a drop.
    /// </summary>
    private ChartData SourcesChart()
    {
        // The tasks in the period that have at least one counted run; a slot's sum waits until
        // each of them has one.
        var tasks = _runs.Where(r => r.SourceBytes is not null).Select(r => r.TaskId).Distinct().Count();
        var latest = new Dictionary<Guid, (long Bytes, long Files)>();

        var bytes = new double[_buckets.Count];
        var files = new long[_buckets.Count];

        for (var i = 0; i < _buckets.Count; i++)
        {
            var any = false;
            foreach (var run in _buckets[i].Runs.Where(r => r.SourceBytes is not null))
            {
                // The latest count per task; a task without a run in this slot keeps its last one.
                latest[run.TaskId] = (run.SourceBytes!.Value, run.SourceFiles ?? 0);
                any = true;
            }

            // For example, with tasks A and B, a slot where only A has been counted so far is NaN;
            // once B has a count, the slot sums A's latest and B's.
            bytes[i] = any && latest.Count == tasks ? latest.Values.Sum(v => v.Bytes) : double.NaN;
            // Summed even where the bytes are NaN; the note drops it there.
            files[i] = latest.Values.Sum(v => v.Files);
        }

        var (divisor, unit) = ByteUnit(bytes.Where(b => !double.IsNaN(b)).DefaultIfEmpty(0).Max());

        return Make(ChartKind.Line,
            [new ChartSeries(Strings.Stats_SeriesSources, bytes.Select(v => v / divisor).ToArray(), ChartColor.Accent)],
            v => TextFormat.Bytes((long)Math.Round(v * divisor)), unit,
            i => double.IsNaN(bytes[i]) ? null
                : string.Format(Strings.Stats_FilesCount, TextFormat.Count(files[i])),
            zeroBased: false);
    }

    /// <summary>
    /// How full the chosen volume is against its size: one point per sample when grouping by run,
    /// else the last sample in each slot.
    /// </summary>
    private ChartData? SpaceChart()
    {
        // Nothing chosen, or no sample for the volume, shows the "no space" text.
        if (DestinationBox.SelectedItem is not string destination) return null;

        var samples = _space.Where(s => Key(s.Destination) == Key(destination)).ToList();
        if (samples.Count == 0) return null;

        // One point per sample on its own run; otherwise the last one in the slot, with enough
        // context to say whose it was.
        List<(string Label, string Title, SpaceSample Sample, long? RunId)> points;
        if (_grouping == StatsGrouping.Run)
        {
            // A sample whose run is not among the loaded runs gets no task name in its title.
            var names = _runs.ToDictionary(r => r.RunId, r => r.TaskName);
            points = samples.Select(s =>
                (Label: s.MeasuredUtc.ToLocalTime().ToString("d MMM", System.Globalization.CultureInfo.CurrentCulture),
                 Title: TextFormat.LocalTime(s.MeasuredUtc) + " · " + names.GetValueOrDefault(s.RunId),
                 Sample: s, RunId: (long?)s.RunId))
                .ToList();
        }
        else
        {
            points = _buckets.Select(b =>
            {
                // Slots are in local time, start inclusive and end exclusive; the last matching
                // sample in list order stands for the slot.
                var s = samples.LastOrDefault(s => s.MeasuredUtc.ToLocalTime() >= b.Start
                                                   && s.MeasuredUtc.ToLocalTime() < b.End);
                // A slot without a sample keeps a null here; it becomes a gap in the series and
                // gets no note.
                return (Label: Label(b), Title: Title(b), Sample: s!,
                    // Only a slot holding a single run opens it.
                    RunId: s is not null && b.Runs.Count == 1 ? (long?)s.RunId : null);
            }).ToList();
        }

        // The volume's size from the last sample in the list sets both the scale and the limit
        // line.
        var total = samples[^1].Total;
        var (divisor, unit) = ByteUnit(total);

        return new ChartData
        {
            Kind = ChartKind.Area,
            Labels = points.Select(s => s.Label).ToList(),
            Titles = points.Select(s => s.Title).ToList(),
            Series = [new ChartSeries(Strings.Stats_SeriesUsed,
                points.Select(s => s.Sample is null ? double.NaN : s.Sample.Used / divisor).ToArray(),
                ChartColor.Accent)],
            FormatValue = v => TextFormat.Bytes((long)Math.Round(v * divisor)),
            Unit = unit,
            RunIds = points.Select(s => s.RunId).ToList(),
            // The tooltip gives the free space against the volume's size.
            Notes = points.Select(s => s.Sample is null ? null
                : string.Format(Strings.Stats_FreeOf,
                    TextFormat.Bytes(s.Sample.Free), TextFormat.Bytes(s.Sample.Total))).ToList(),
            Limit = total / divisor,
            LimitLabel = string.Format(Strings.Stats_DiskSize, TextFormat.Bytes(total)),
        };
    }

    /// <summary>
    /// One bar per slot, split by how the runs ended; shows at a glance whether a task is settling or
    /// repeatedly failing.
    /// </summary>
    private ChartData OutcomesChart() => Make(ChartKind.StackedBars,
        [
            new ChartSeries(TextFormat.Status(RunStatus.Success), Outcome(RunStatus.Success), ChartColor.Success),
            new ChartSeries(TextFormat.Status(RunStatus.Warning), Outcome(RunStatus.Warning), ChartColor.Caution),
            new ChartSeries(TextFormat.Status(RunStatus.Failed), Outcome(RunStatus.Failed), ChartColor.Critical),
            new ChartSeries(TextFormat.Status(RunStatus.Cancelled), Outcome(RunStatus.Cancelled), ChartColor.Cancelled),
        ],
        v => TextFormat.Count((long)Math.Round(v)),
        zeroBased: true);

    private double[] Outcome(RunStatus status) =>
        _buckets.Select(b => (double)b.Runs.Count(r => r.Status == status)).ToArray();

    private void Chart_RunClicked(object? sender, long runId) => RunRequested?.Invoke(this, runId);

    /// <summary>Raised with a run's id when one of its points is clicked, so the window can open its entry.</summary>
    public event EventHandler<long>? RunRequested;

    // ---- reset ---------------------------------------------------------------------------------

    /// <summary>
    /// Deletes the statistics of the chosen task, or of all tasks, after asking.
    /// </summary>
    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        if (_database is null) return;

        var selection = TaskBox.SelectedItem as Choice<Guid?>;
        // No selection is treated like "all tasks".
        var all = selection?.Value is null;

        var message = all ? Strings.Stats_ResetConfirmAll : string.Format(Strings.Stats_ResetConfirmTask, selection!.Label);

        var result = MessageDialog.Show(Window.GetWindow(this), message, "SelvaFen",
            MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);

        if (result != MessageBoxResult.Yes) return;

        _database.ResetStatistics(selection?.Value);
        // Rereads everything, so the tiles, chart and reset button show what is left.
        Refresh();
    }

    private enum ChartType
    {
        Copied,
        Files,
        Duration,
        Sources,
        Space,
        Outcomes,
    }
}
