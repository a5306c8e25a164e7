/*
 * Draws a ChartData as a WPF element and turns pointer input on it into a tooltip, a highlight and
 * run clicks. OnRender works out the value range, then draws gridlines, the hover highlight, the
 * series, the limit line, the category labels and the legend, in that order. OnRender also stores
 * the plot's left edge and slot width, and SlotAt uses them to map a pointer position to a slot.
 * Pointer moves set the hovered slot and build the tooltip, and a left click on a slot with a run
 * raises RunClicked. Setting Data clears the hover state. All brushes follow theme resources
 * through private dependency properties that force a redraw when they change.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SelvaFen.App.Resources;

namespace SelvaFen.App;

/// <summary>
/// Values is indexed by slot and must have at least as many entries as the chart has labels; NaN
/// marks a slot with no measurement.
/// </summary>
internal sealed record ChartSeries(string Name, double[] Values, ChartColor Color);

/// <summary>
/// The chart repertoire: plain bars, grouped bars, stacked bars, a line, and an area line. It also
/// draws gridlines with value labels, an optional limit line, a legend and a hover tooltip.
/// </summary>
internal sealed class StatsChart : FrameworkElement
{
    private const double TickFontSize = 11;
    /// <summary>
    /// The strip above the plot, where the legend is drawn at y = 4.
    /// </summary>
    private const double PlotTop = 26;
    private const double PlotRight = 8;
    /// <summary>
    /// The strip below the plot for category labels; SlotAt ignores the pointer there.
    /// </summary>
    private const double LabelsHeight = 22;

    /// <summary>
    /// Theme brush keys, one per color slot, in the order of the slots.
    /// </summary>
    private static readonly string[] BrushKeys =
    [
        "AccentFillColorDefaultBrush",
        "TextFillColorTertiaryBrush",
        "SystemFillColorSuccessBrush",
        "SystemFillColorCautionBrush",
        "SystemFillColorCriticalBrush",
        "ControlStrongFillColorDefaultBrush",
    ];

    /// <summary>
    /// One brush property per entry of BrushKeys, named SeriesBrush0, SeriesBrush1 and so on.
    /// SeriesBrush indexes this array with the ChartColor cast to int. AffectsRender makes a theme
    /// change redraw the chart.
    /// </summary>
    private static readonly DependencyProperty[] SeriesBrushProperties = BrushKeys
        .Select((_, i) => DependencyProperty.Register("SeriesBrush" + i, typeof(Brush), typeof(StatsChart),
            new FrameworkPropertyMetadata(default(Brush), FrameworkPropertyMetadataOptions.AffectsRender)))
        .ToArray();

    /// <summary>
    /// The two faded shades recurse to the Accent slot. Other colors read their property, and
    /// SteelBlue is used while the resource gives no brush.
    /// </summary>
    private Brush SeriesBrush(ChartColor color) => color switch
    {
        // The lighter accent shades are derived from the accent brush, so they follow the theme.
        ChartColor.AccentMedium => Faded(SeriesBrush(ChartColor.Accent), 0.6),
        ChartColor.AccentLight => Faded(SeriesBrush(ChartColor.Accent), 0.32),
        _ => (Brush?)GetValue(SeriesBrushProperties[(int)color]) ?? Brushes.SteelBlue,
    };

    /// <summary>
    /// Works on a clone, so the shared theme brush keeps its own opacity; the frozen clone can't be
    /// changed afterwards.
    /// </summary>
    private static Brush Faded(Brush brush, double opacity)
    {
        var clone = brush.CloneCurrentValue();
        clone.Opacity = opacity;
        clone.Freeze();
        return clone;
    }

    private static readonly DependencyProperty TextBrushProperty =
        DependencyProperty.Register(nameof(TextBrush), typeof(Brush), typeof(StatsChart),
            new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

    private static readonly DependencyProperty GridBrushProperty =
        DependencyProperty.Register(nameof(GridBrush), typeof(Brush), typeof(StatsChart),
            new FrameworkPropertyMetadata(Brushes.LightGray, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Defaults to no brush, and OnRender then draws no hover highlight.
    /// </summary>
    private static readonly DependencyProperty HoverBrushProperty =
        DependencyProperty.Register(nameof(HoverBrush), typeof(Brush), typeof(StatsChart),
            new FrameworkPropertyMetadata(default(Brush), FrameworkPropertyMetadataOptions.AffectsRender));

    private Brush? TextBrush => (Brush?)GetValue(TextBrushProperty);

    private Brush? GridBrush => (Brush?)GetValue(GridBrushProperty);

    private Brush? HoverBrush => (Brush?)GetValue(HoverBrushProperty);

    public event EventHandler<long>? RunClicked;

    private readonly ToolTip _tip = new()
    {
        Placement = System.Windows.Controls.Primitives.PlacementMode.Relative,
        HasDropShadow = true,
    };

    /// <summary>
    /// Index of the slot under the pointer, or -1 for none.
    /// </summary>
    private int _hover = -1;

    public StatsChart()
    {
        // Resource references rather than fixed values, so the brushes change with the theme.
        for (var i = 0; i < BrushKeys.Length; i++)
            SetResourceReference(SeriesBrushProperties[i], BrushKeys[i]);
        SetResourceReference(TextBrushProperty, "TextFillColorSecondaryBrush");
        SetResourceReference(GridBrushProperty, "DividerStrokeColorDefaultBrush");
        SetResourceReference(HoverBrushProperty, "SubtleFillColorSecondaryBrush");
        _tip.PlacementTarget = this;
        _tip.IsHitTestVisible = false;
        ClipToBounds = true;
        MinHeight = 180;
    }

    public ChartData? Data
    {
        get => _data;
        // The old hovered slot may not exist in the new data, so hover and tooltip are reset
        // before the redraw.
        set { _data = value; _hover = -1; _tip.IsOpen = false; InvalidateVisual(); }
    }

    private ChartData? _data;
    /// <summary>
    /// Written by OnRender and read by SlotAt and DrawLine, so hit testing uses the geometry of the
    /// last render; both are 0 before the first render.
    /// </summary>
    private double _plotLeft;
    private double _slotWidth;

    /// <summary>
    /// Text in the system message font, by default in TextBrush, scaled for the control's DPI.
    /// </summary>
    private FormattedText Text(string text, double size = TickFontSize, Brush? brush = null, bool bold = false) =>
        new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(SystemFonts.MessageFontFamily, FontStyles.Normal,
                bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal),
            size, brush ?? TextBrush!, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    /// <summary>
    /// The number of slots is the number of labels; Titles, Notes, RunIds and each series' Values
    /// are indexed up to this count.
    /// </summary>
    private int Count => _data?.Labels.Count ?? 0;

    /// <summary>
    /// The value range, snapped to round gridline steps. Stacked bars are ranged by their
    /// per-position totals.
    /// </summary>
    private (double Min, double Max, double Step) Range()
    {
        // Stacked bars sum each slot across series, treating NaN as 0; other kinds use every
        // single value. Example: with ZeroBased and values up to 87, lo = 0 and hi = 87, and the
        // step becomes 25. The range is then 0 to 100.
        var data = _data!;
        // The limit line is included so that it stays inside the plot.
        var samples = (data.Kind == ChartKind.StackedBars
                ? Enumerable.Range(0, Count).Select(i =>
                    data.Series.Sum(s => double.IsNaN(s.Values[i]) ? 0 : s.Values[i]))
                : data.Series.SelectMany(s => s.Values))
            .Where(v => !double.IsNaN(v)).ToList();
        if (data.Limit is { } limit) samples.Add(limit);

        // With no samples the range falls back to 0..1, and ZeroBased always starts the range at
        // 0.
        var hi = samples.Count == 0 ? 1 : samples.Max();
        var lo = data.ZeroBased || samples.Count == 0 ? 0 : samples.Min();
        // A flat range is widened. All zeros give 0..1, and all values 50 (not zero-based) give
        // 50..55.
        if (hi <= lo) hi = lo + (lo == 0 ? 1 : Math.Abs(lo) * 0.1);

        var step = NiceStep((hi - lo) / 4);
        var min = Math.Floor(lo / step) * step;
        var max = Math.Ceiling(hi / step) * step;
        // Guarantees max > min, so Y never divides by zero.
        if (max <= min) max = min + step;
        return (min, max, step);
    }

    /// <summary>
    /// Rounds up to 1, 2, 2.5, 5 or 10 times a power of ten. For example, 21.75 has magnitude 10
    /// and ratio 2.175, so it gives 25. Likewise 0.3 gives 0.5. The argument is always positive
    /// here because Range keeps hi above lo.
    /// </summary>
    private static double NiceStep(double rough)
    {
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(rough)));
        var ratio = rough / magnitude;
        return (ratio <= 1 ? 1 : ratio <= 2 ? 2 : ratio <= 2.5 ? 2.5 : ratio <= 5 ? 5 : 10) * magnitude;
    }

    protected override void OnRender(DrawingContext dc)
    {
        // A transparent fill, so the whole control takes part in hit testing.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));

        var data = _data;
        // With no data or no labels only the transparent fill is drawn.
        if (data == null || Count == 0) return;

        var (min, max, step) = Range();
        // Finds the fewest decimals, up to 6, at which the step is a whole number. A step of 25
        // needs 0 decimals, and a step of 2.5 needs 1.
        int decimals = 0;
        while (decimals < 6 && Math.Abs(step * Math.Pow(10, decimals) -
            Math.Round(step * Math.Pow(10, decimals))) > 1e-6) decimals++;

        var ticks = new List<double>();
        // The half-step allowance absorbs floating-point drift, so max itself gets a tick.
        for (var v = min; v <= max + step / 2; v += step) ticks.Add(v);

        // Tick labels use this local format with the unit; the tooltip uses the chart's own
        // FormatValue instead.
        string FormatValue(double v) =>
            v.ToString("N" + decimals, CultureInfo.CurrentCulture) + (data.Unit is { } u ? " " + u : "");

        var tickTexts = ticks.Select(t => Text(FormatValue(t))).ToList();
        // The plot starts 10 px past the widest tick label, which sits right-aligned 8 px left of
        // the plot.
        _plotLeft = tickTexts.Max(t => t.Width) + 10;
        // At least 10 px each way, so a tiny control still gives positive sizes.
        var plotWidth = Math.Max(10, ActualWidth - _plotLeft - PlotRight);
        var plotHeight = Math.Max(10, ActualHeight - PlotTop - LabelsHeight);
        var bottom = PlotTop + plotHeight;
        _slotWidth = plotWidth / Count;

        // Maps min to the plot bottom and max to PlotTop; X gives the centre of slot i.
        double Y(double v) => bottom - (v - min) / (max - min) * plotHeight;
        double X(int i) => _plotLeft + (i + 0.5) * _slotWidth;

        // Gridlines with value labels.
        var gridPen = new Pen(GridBrush!, 1);
        for (var i = 0; i < ticks.Count; i++)
        {
            // Rounding plus 0.5 centres the 1 px line on a pixel row so it stays sharp.
            var y = Math.Round(Y(ticks[i])) + 0.5;
            dc.DrawLine(gridPen, new Point(_plotLeft, y), new Point(_plotLeft + plotWidth, y));
            dc.DrawText(tickTexts[i], new Point(_plotLeft - 8 - tickTexts[i].Width, y - tickTexts[i].Height / 2));
        }

        // The slot the pointer is over.
        if (_hover >= 0 && _hover < Count && HoverBrush is { } hover)
            dc.DrawRectangle(hover, null, new Rect(_plotLeft + _hover * _slotWidth, PlotTop, _slotWidth, plotHeight));

        // Data.
        DrawSeries(dc, data, Y, X, bottom);

        // The limit line is drawn on top of the data.
        if (data.Limit is { } limit)
        {
            var pen = new Pen(SeriesBrush(ChartColor.Critical), 1.5) { DashStyle = DashStyles.Dash };
            var y = Y(limit);
            dc.DrawLine(pen, new Point(_plotLeft, y), new Point(_plotLeft + plotWidth, y));
            if (data.LimitLabel is { } text)
            {
                var label = Text(text, TickFontSize, SeriesBrush(ChartColor.Critical));
                // The label is right-aligned, 4 px from the plot's right edge, just above the
                // line.
                dc.DrawText(label, new Point(_plotLeft + plotWidth - label.Width - 4, y - label.Height - 2));
            }
        }

        // Category labels, thinned to what fits beside each other; the tooltip carries the
        // rest.
        var longest = Text(data.Labels.MaxBy(l => l.Length) ?? "", TickFontSize).Width + 12;
        // The width is measured from the label with the most characters, plus 12 px. For example,
        // a 60 px label in 25 px slots gives ceil(2.4) = 3, so every third label is drawn,
        // starting at slot 0.
        var labelStep = Math.Max(1, (int)Math.Ceiling(longest / _slotWidth));
        for (var i = 0; i < Count; i += labelStep)
        {
            var text = Text(data.Labels[i], TickFontSize);
            // Clamped so the first and last labels stay inside the control.
            // Where the control is too narrow for both, the plot's left edge wins.
            var x = Math.Max(_plotLeft, Math.Min(X(i) - text.Width / 2, ActualWidth - text.Width));
            // Labels sit 5 px below the plot bottom.
            dc.DrawText(text, new Point(x, bottom + 5));
        }

        DrawLegend(dc, data);
    }

    private void DrawSeries(DrawingContext dc, ChartData data, Func<double, double> y,
        Func<int, double> x, double bottom)
    {
        // Bars take most of their slot, up to a fixed maximum width.
        var barWidth = Math.Max(1, Math.Min(_slotWidth * 0.7, 48));

        // Bars take 70% of a slot, capped at 48 px and never below 1 px.
        switch (data.Kind)
        {
            // Plain bars draw the first series only; grouped bars place all series side by side.
            case ChartKind.GroupedBars or ChartKind.Bars:
            {
                // Series without a positive value at a point take no room; the others share the slot.
                var grouped = data.Kind == ChartKind.Bars ? 1 : data.Series.Count;
                for (var i = 0; i < Count; i++)
                {
                    // Only slots with a positive, measured value take part; plain bars look at
                    // series 0 alone. For example, with barWidth 42 and 3 such series, each bar is
                    // 14 px wide and starts 0, 14 or 28 px from the bar's left edge. Each is drawn
                    // 13 px wide, leaving a 1 px gap.
                    var measured = Enumerable.Range(0, grouped)
                        .Where(s => !double.IsNaN(data.Series[s].Values[i]) && data.Series[s].Values[i] > 0).ToList();
                    var width = measured.Count == 0 ? barWidth : barWidth / measured.Count;
                    for (var p = 0; p < measured.Count; p++)
                    {
                        var series = data.Series[measured[p]];
                        var left = x(i) - barWidth / 2 + p * width;
                        Bar(dc, SeriesBrush(series.Color), left, y(series.Values[i]),
                            Math.Max(1, width - (measured.Count > 1 ? 1 : 0)), bottom);
                    }
                }
                break;
            }

            // One bar per slot, every series stacked on the ones before it.
            case ChartKind.StackedBars:
                // Each segment runs from the running total to the total plus its value, with a
                // height of at least 0.5 px. Stacked segments are plain rectangles without rounded
                // tops, and NaN, zero and negative values add nothing.
                for (var i = 0; i < Count; i++)
                {
                    var top = 0d;
                    foreach (var series in data.Series)
                    {
                        var value = series.Values[i];
                        if (double.IsNaN(value) || value <= 0) continue;
                        var segTop = y(top + value);
                        var segBottom = y(top);
                        dc.DrawRectangle(SeriesBrush(series.Color), null, new Rect(x(i) - barWidth / 2, segTop,
                            barWidth, Math.Max(0.5, segBottom - segTop)));
                        top += value;
                    }
                }
                break;

            // Every kind other than the three bar kinds is drawn as a line; Area also gets a fill.
            default:
                foreach (var series in data.Series)
                    DrawLine(dc, data.Kind == ChartKind.Area, SeriesBrush(series.Color),
                        series.Values, y, x, bottom);
                break;
        }
    }

    /// <summary>
    /// A bar that meets its axis with square corners and is rounded at the top.
    /// </summary>
    private static void Bar(DrawingContext dc, Brush brush, double left, double top, double width, double bottom)
    {
        // The height is at least 1 px, so tiny values still show. The radius is at most 3 px and
        // at most half the width and height, so the two arcs fit.
        var height = Math.Max(1, bottom - top);
        var radius = Math.Min(3, Math.Min(width / 2, height / 2));
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            // The path starts at the bottom-left, climbs, and rounds the top-left and then the
            // top-right corner clockwise. It then descends the right side, and closing the figure
            // supplies the bottom edge. Segments are unstroked because the bar is only filled.
            ctx.BeginFigure(new Point(left, bottom), isFilled: true, isClosed: true);
            ctx.LineTo(new Point(left, bottom - height + radius), false, false);
            ctx.ArcTo(new Point(left + radius, bottom - height), new Size(radius, radius),
                0, false, SweepDirection.Clockwise, false, false);
            ctx.LineTo(new Point(left + width - radius, bottom - height), false, false);
            ctx.ArcTo(new Point(left + width, bottom - height + radius), new Size(radius, radius),
                0, false, SweepDirection.Clockwise, false, false);
            ctx.LineTo(new Point(left + width, bottom), false, false);
        }
        geometry.Freeze();
        dc.DrawGeometry(brush, null, geometry);
    }

    private void DrawLine(DrawingContext dc, bool area, Brush brush, double[] values,
        Func<double, double> y, Func<int, double> x, double bottom)
    {
        // Unmeasured values are skipped; the line joins the measured ones.
        var points = values.Select((v, i) => (v, i)).Where(p => !double.IsNaN(p.v))
            .Select(p => new Point(x(p.i), y(p.v))).ToList();
        if (points.Count == 0) return;

        // The fill runs down from the first point to the axis and up from the axis to the last
        // point, in a translucent clone of the series brush.
        if (area && points.Count > 1)
        {
            var fill = brush.CloneCurrentValue();
            fill.Opacity = 0.22;
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                ctx.BeginFigure(new Point(points[0].X, bottom), true, true);
                ctx.PolyLineTo(points, false, true);
                ctx.LineTo(new Point(points[^1].X, bottom), false, false);
            }
            dc.DrawGeometry(fill, null, geometry);
        }

        // Round joins, so sharp steps don't read as spikes.
        var pen = new Pen(brush, 2) { LineJoin = PenLineJoin.Round };
        // A line needs at least two points.
        if (points.Count > 1)
        {
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                ctx.BeginFigure(points[0], false, false);
                ctx.PolyLineTo(points.Skip(1).ToList(), true, true);
            }
            dc.DrawGeometry(null, pen, geometry);
        }

        // A single point always gets a dot, so it still reads as data; longer series get
        // dots where there is room for them.
        if (points.Count == 1 || _slotWidth >= 10)
            foreach (var p in points)
                dc.DrawEllipse(brush, null, p, 3, 3);
    }

    /// <summary>A legend in the top right corner, for charts with more than one series.</summary>
    private void DrawLegend(DrawingContext dc, ChartData data)
    {
        // A single series gets no legend.
        if (data.Series.Count < 2) return;
        var x = ActualWidth - PlotRight;
        // Entries are laid out right to left from the right edge, so the series are visited in
        // reverse and read in their own order. Each swatch is 10 px with a 6 px gap before the
        // name, and entries are 14 px apart.
        foreach (var series in data.Series.Reverse())
        {
            var text = Text(series.Name);
            x -= text.Width;
            dc.DrawText(text, new Point(x, 4));
            x -= 16;
            dc.DrawRoundedRectangle(SeriesBrush(series.Color), null,
                new Rect(x, 4 + (text.Height - 10) / 2, 10, 10), 2, 2);
            x -= 14;
        }
    }

    /// <summary>
    /// Returns -1 left of the plot, above it, in the label strip, or right of the last slot. For
    /// example, with _plotLeft 40 and slots 25 px wide, x = 103 gives (63 / 25) → slot 2.
    /// </summary>
    private int SlotAt(Point p)
    {
        if (Count == 0 || _slotWidth <= 0 || p.X < _plotLeft || p.Y < PlotTop ||
            p.Y > ActualHeight - LabelsHeight) return -1;
        var slot = (int)((p.X - _plotLeft) / _slotWidth);
        return slot < Count ? slot : -1;
    }

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var pos = e.GetPosition(this);
        var slot = SlotAt(pos);
        // The redraw and the tooltip rebuild happen only when the slot changes, not on every move.
        if (slot != _hover)
        {
            _hover = slot;
            InvalidateVisual();
            if (slot >= 0) _tip.Content = TipContent(slot);
        }
        // RunIds is indexed by slot, so when it is set it needs an entry for every label.
        Cursor = slot >= 0 && _data?.RunIds?[slot] != null ? Cursors.Hand : null;
        if (slot < 0) { _tip.IsOpen = false; return; }
        // On the left half the tooltip opens right of the pointer; on the right half it opens left
        // of it, using its measured width. For example, width 600, pointer at 500 and tip 180 give
        // 500 − 16 − 180 = 304.
        _tip.HorizontalOffset = pos.X < ActualWidth / 2 ? pos.X + 16 : Math.Max(0, pos.X - 16 - TipWidth());
        _tip.VerticalOffset = Math.Max(0, pos.Y - 20);
        _tip.IsOpen = true;
    }

    /// <summary>
    /// The tooltip's measured width, so it can be placed to the left of the pointer.
    /// </summary>
    private double TipWidth()
    {
        // Measured without limits to get its natural width, with 24 px added; 200 px is used when
        // the content isn't an element.
        if (_tip.Content is FrameworkElement content)
        {
            content.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return content.DesiredSize.Width + 24;
        }
        return 200;
    }

    protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = -1;
        _tip.IsOpen = false;
        // Redraws to remove the hover highlight.
        InvalidateVisual();
    }

    protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonUp(e);
        var slot = SlotAt(e.GetPosition(this));
        // Only slots that carry a run react; the tooltip closes before the event is raised.
        if (slot >= 0 && _data?.RunIds?[slot] is { } id)
        {
            _tip.IsOpen = false;
            RunClicked?.Invoke(this, id);
        }
    }

    /// <summary>
    /// Shows the slot's title, then one row per series with a swatch and its value, or a dash for
    /// NaN. A non-empty note and, for slots with a run, a click hint follow.
    /// </summary>
    private StackPanel TipContent(int slot)
    {
        var data = _data!;
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = data.Titles[slot], FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 4) });
        foreach (var series in data.Series)
        {
            var value = series.Values[slot];
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, 1, 0, 1) };
            row.Children.Add(new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(2),
                Margin = new Thickness(0, 0, 6, 0), Background = SeriesBrush(series.Color),
                VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(new TextBlock { Text = series.Name + ": " +
                (double.IsNaN(value) ? "—" : data.FormatValue(value)) });
            panel.Children.Add(row);
        }
        if (data.Notes?[slot] is { Length: > 0 } note)
            panel.Children.Add(new TextBlock { Text = note, Opacity = 0.8, Margin = new Thickness(0, 4, 0, 0) });
        if (data.RunIds?[slot] != null)
            panel.Children.Add(new TextBlock { Text = Strings.Stats_ClickToOpen, Opacity = 0.6,
                FontSize = TickFontSize, Margin = new Thickness(0, 4, 0, 0) });
        return panel;
    }
}
