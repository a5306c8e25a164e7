using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SelvaFen.Core.Reporting;

namespace SelvaFen.App;

// Shows a full path in a TextBlock, shortened to fit the block's own width so the part the user needs stays
// readable instead of being clipped at the edge. Re-fitted whenever the block's width changes.
public static class PathTrim
{
    /// <summary>
    /// The callback runs on every value change, including bindings and markup, so Watch must
    /// tolerate repeated calls.
    /// </summary>
    public static readonly DependencyProperty PathProperty =
        DependencyProperty.RegisterAttached("Path", typeof(string), typeof(PathTrim),
            new PropertyMetadata(null, (d, _) => Watch((TextBlock)d)));

    public static string? GetPath(TextBlock block) => (string?)block.GetValue(PathProperty);

    /// <summary>
    /// A null path is stored as "", but a binding can still supply null, so Apply treats both
    /// alike.
    /// </summary>
    public static void SetPath(TextBlock block, string? path) => block.SetValue(PathProperty, path ?? "");

    // However the path is set (this setter, markup or a binding), the block is watched once: the handler is static,
    // so only the block itself holds it and nothing keeps a closed window's blocks alive.
    private static void Watch(TextBlock block)
    {
        // Removing first keeps exactly one subscription, however often the path changes.
        block.SizeChanged -= WidthChanged;
        block.SizeChanged += WidthChanged;
        Apply(block);
    }

    private static void WidthChanged(object sender, SizeChangedEventArgs e)
    {
        // Height-only changes leave the text as it is.
        if (e.WidthChanged) Apply((TextBlock)sender);
    }

    private static void Apply(TextBlock block)
    {
        var text = GetPath(block) ?? "";
        // Only the width inside the padding is available to the text.
        var width = block.ActualWidth - block.Padding.Left - block.Padding.Right;

        // Unmeasured (width 0 before the first layout) keeps the old plain rendering.
        if (width <= 0 || text.Length == 0)
        {
            block.Text = text;
            return;
        }

        var typeface = new Typeface(block.FontFamily, block.FontStyle, block.FontWeight, block.FontStretch);
        // The block's own DPI is used, so the measured widths match the glyphs drawn on its
        // monitor.
        var dpi = VisualTreeHelper.GetDpi(block).PixelsPerDip;
        // Candidates are measured with the block's font, direction and size. One unit is held
        // back, so a text measuring exactly the width is not fitted flush to the edge.
        block.Text = PathEllipsis.Fit(text, s => new FormattedText(
            s,
            System.Globalization.CultureInfo.CurrentCulture,
            block.FlowDirection,
            typeface,
            block.FontSize,
            Brushes.Black,
            dpi).WidthIncludingTrailingWhitespace,
            width - 1);
    }
}
