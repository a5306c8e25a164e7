/*
 * Attaches an icon-font glyph to controls through the Glyph property. On change, a MenuItem gets a
 * glyph TextBlock as its Icon, a TabItem gets a header template, and any other ContentControl gets
 * a content template, each showing the glyph followed by the bound text. A null or empty glyph
 * sets the Icon or template to null. Tabs and content controls also get their accessible name
 * bound to their header or content unless a name was set locally. Glyphs render as GlyphText,
 * which has no automation peer, so UI Automation reads the text rather than the raw character.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace SelvaFen.App;

// Attached Glyph property: shows an icon-font glyph on a menu item, or beside the text of a tab or content control.
public static class AppIcon
{
    /// <summary>
    /// Defaults to null; all the work happens in OnGlyphChanged, so only a change of value applies
    /// a glyph.
    /// </summary>
    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.RegisterAttached("Glyph", typeof(string), typeof(AppIcon), new PropertyMetadata(null, OnGlyphChanged));

    /// <summary>
    /// A font fallback list: Segoe Fluent Icons first, then Segoe MDL2 Assets where it is missing.
    /// </summary>
    public static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    public static string GetGlyph(DependencyObject d) => (string)d.GetValue(GlyphProperty);

    public static void SetGlyph(DependencyObject d, string value) => d.SetValue(GlyphProperty, value);

    static void OnGlyphChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var glyph = e.NewValue as string;
        // TabItem must be matched before ContentControl because it derives from it; elements of
        // any other type are ignored.
        switch (d)
        {
            case MenuItem item:
                item.Icon = string.IsNullOrEmpty(glyph) ? null : CreateGlyph(glyph, 14, new Thickness());
                break;

            case TabItem tab:
                // This replaces any header template set earlier, and clearing the glyph sets it to
                // null rather than restoring that template.
                tab.HeaderTemplate = string.IsNullOrEmpty(glyph) ? null : CreateTemplate(glyph);
                KeepAccessibleName(tab, HeaderedContentControl.HeaderProperty);
                break;

            case ContentControl content:
                content.ContentTemplate = string.IsNullOrEmpty(glyph) ? null : CreateTemplate(glyph);
                KeepAccessibleName(content, ContentControl.ContentProperty);
                break;
        }
    }

    static TextBlock CreateGlyph(string glyph, double size, Thickness margin) => new GlyphText
    {
        Text = glyph,
        FontFamily = IconFont,
        FontSize = size,
        Margin = margin,
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
    };

    // The glyph followed by the bound text, side by side.
    static DataTemplate CreateTemplate(string glyph)
    {
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);

        // The template's glyph is a GlyphText too, so it stays out of the automation tree.
        var icon = new FrameworkElementFactory(typeof(GlyphText));
        icon.SetValue(TextBlock.TextProperty, glyph);
        icon.SetValue(TextBlock.FontFamilyProperty, IconFont);
        icon.SetValue(TextBlock.FontSizeProperty, 14.0);
        // An 8-pixel right margin separates the glyph from the text.
        icon.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
        icon.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        panel.AppendChild(icon);

        var text = new FrameworkElementFactory(typeof(TextBlock));
        // An empty Binding binds to the DataContext, which inside a header or content template is
        // the header or content itself.
        text.SetBinding(TextBlock.TextProperty, new Binding());
        text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        panel.AppendChild(text);

        return new DataTemplate { VisualTree = panel };
    }

    // The element's accessible name follows its text; a name that was bound or set stays untouched.
    static void KeepAccessibleName(FrameworkElement element, DependencyProperty textProperty)
    {
        // A binding set here counts as a local value, so a second glyph change finds this binding
        // in place and leaves it alone.
        if (element.ReadLocalValue(AutomationProperties.NameProperty) != DependencyProperty.UnsetValue)
            return;
        element.SetBinding(AutomationProperties.NameProperty, new Binding
        {
            Path = new PropertyPath(textProperty),
            RelativeSource = RelativeSource.Self,
        });
    }
}

// Glyphs live in the Private Use Area, where UIA's default name is the raw character.
public sealed class GlyphText : TextBlock
{
    /// <summary>
    /// A null peer keeps this element out of the UI Automation tree entirely.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => null!;
}
