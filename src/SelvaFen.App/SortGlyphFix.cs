using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace SelvaFen.App;

/// <summary>
/// Shows which way a grid is sorted. The Fluent theme's column header does not draw the arrow the classic
/// themes' header border draws, so every column header gets a chevron of its own, drawn over its right edge
/// while the column is sorted; an arrow part of the header's own template is hidden, so only one shows.
/// </summary>
internal static class SortGlyphFix
{
    /// <summary>
    /// SortDirection raises no event of its own; this descriptor is how its changes are watched.
    /// </summary>
    private static readonly DependencyPropertyDescriptor Direction =
        DependencyPropertyDescriptor.FromProperty(DataGridColumnHeader.SortDirectionProperty, typeof(DataGridColumnHeader));

    /// <summary>Once, after the theme is applied: every header of every grid from then on.</summary>
    public static void Register()
    {
        // A class handler reaches every header, including those of grids created later.
        EventManager.RegisterClassHandler(typeof(DataGridColumnHeader), FrameworkElement.LoadedEvent,
            new RoutedEventHandler(Header_Loaded));
        EventManager.RegisterClassHandler(typeof(DataGridColumnHeader), FrameworkElement.UnloadedEvent,
            new RoutedEventHandler(Header_Unloaded));
    }

    private static void Header_Loaded(object sender, RoutedEventArgs e)
    {
        var header = (DataGridColumnHeader)sender;
        // Loaded fires again each time a header comes back, so the old handler is removed first
        // and never doubles. Unloaded removes it too, since the descriptor holds on to the header.
        Direction.RemoveValueChanged(header, Direction_Changed);
        Direction.AddValueChanged(header, Direction_Changed);
        Show(header);
    }

    // A header that leaves the screen (a tab switched away) is let go, glyph and all.
    private static void Header_Unloaded(object sender, RoutedEventArgs e)
    {
        var header = (DataGridColumnHeader)sender;
        Direction.RemoveValueChanged(header, Direction_Changed);
        // The layer may be null here; Remove then does nothing.
        Remove(header, AdornerLayer.GetAdornerLayer(header));
    }

    private static void Direction_Changed(object? sender, EventArgs e) => Show((DataGridColumnHeader)sender!);

    private static void Show(DataGridColumnHeader header)
    {
        if (header.Template?.FindName("SortIndicator", header) is UIElement own)
            own.Visibility = Visibility.Collapsed;

        var layer = AdornerLayer.GetAdornerLayer(header);
        // No adorner layer yet means nothing is drawn; the next Loaded tries again.
        if (layer is null) return;
        // Any earlier glyph goes first, so at most one shows.
        Remove(header, layer);
        // A null direction means unsorted: no glyph.
        if (header.SortDirection is { } direction)
            layer.Add(new Glyph(header, direction));
    }

    private static void Remove(DataGridColumnHeader header, AdornerLayer? layer)
    {
        // Only this class's glyphs are removed; other adorners stay.
        foreach (var glyph in layer?.GetAdorners(header)?.OfType<Glyph>() ?? [])
            layer!.Remove(glyph);
    }

    /// <summary>The chevron: up for ascending, down for descending, in the header's own text colour.</summary>
    private sealed class Glyph : Adorner
    {
        private const double Size = 10;
        private const double Inset = 6;
        private readonly DataGridColumnHeader _header;
        private readonly ListSortDirection _direction;

        public Glyph(DataGridColumnHeader header, ListSortDirection direction) : base(header)
        {
            _header = header;
            _direction = direction;
            // Clicks pass through to the header, which sorts on click.
            IsHitTestVisible = false;
            // Hidden with its header, which a collapsed panel hides without unloading it.
            SetBinding(VisibilityProperty, new Binding(nameof(IsVisible))
            {
                Source = header,
                Converter = new BooleanToVisibilityConverter(),
            });
        }

        protected override void OnRender(DrawingContext drawing)
        {
            var text = new FormattedText(
                _direction == ListSortDirection.Ascending ? "\uE70E" : "\uE70D",
                CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface(AppIcon.IconFont, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                Size, _header.Foreground ?? Brushes.Gray, VisualTreeHelper.GetDpi(this).PixelsPerDip);

            var size = _header.RenderSize;
            // A 120×30 header with a 10×14 chevron puts it at x = 120 − 10 − 6 = 104, y = (30 −
            // 14) / 2 = 8.
            drawing.DrawText(text, new Point(size.Width - text.Width - Inset, (size.Height - text.Height) / 2));
        }
    }
}
