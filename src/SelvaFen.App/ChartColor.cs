/*
 * Lists the color roles for chart elements; values run from zero in declared order.
 */
namespace SelvaFen.App;

internal enum ChartColor
{
    Accent,

    Neutral,

    Success,

    Caution,

    Critical,

    Cancelled,

    AccentMedium,

    AccentLight,
}
