/*
 * Lists the chart shapes: three bar layouts, plus line and area.
 */
namespace SelvaFen.App;

internal enum ChartKind
{
    Bars,

    GroupedBars,

    StackedBars,

    Line,

    Area,
}
