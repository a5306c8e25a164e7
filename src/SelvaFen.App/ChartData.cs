namespace SelvaFen.App;

/// <summary>
/// What a chart shows: one label and one tooltip title per slot, the series, how values are
/// formatted, and optional run links, notes and a limit line.
/// </summary>
internal sealed class ChartData
{
    /// <summary>
    /// Labels, Titles, Series, FormatValue and Kind are required, so an initializer that omits any
    /// of them does not compile.
    /// </summary>
    public required IReadOnlyList<string> Labels { get; init; }
    public required IReadOnlyList<string> Titles { get; init; }
    public required IReadOnlyList<ChartSeries> Series { get; init; }
    public required Func<double, string> FormatValue { get; init; }
    public string? Unit { get; init; }

    /// <summary>The run behind each slot, if any; clicking such a slot reports it.</summary>
    public IReadOnlyList<long?>? RunIds { get; init; }

    /// <summary>An extra line of tooltip text per slot.</summary>
    public IReadOnlyList<string>? Notes { get; init; }

    /// <summary>A value drawn as a dashed line across the plot.</summary>
    public double? Limit { get; init; }

    public string? LimitLabel { get; init; }
    /// <summary>
    /// Stays true unless an initializer sets it, since init-only properties cannot change after
    /// construction.
    /// </summary>
    public bool ZeroBased { get; init; } = true;

    /// <summary>
    /// How the series are drawn.
    /// </summary>
    public required ChartKind Kind { get; init; }
}
