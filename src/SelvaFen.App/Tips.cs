using System.Windows;
using System.Windows.Controls;
using SelvaFen.App.Resources;

namespace SelvaFen.App;

internal static class Tips
{
    /// <summary>Gives each item its own tooltip, bound to the item's Tip.</summary>
    public static void ForItems(ComboBox box)
    {
        // The new style is based on the existing ComboBoxItem style so that its look is kept;
        // without one, the box is left unchanged.
        if (box.TryFindResource(typeof(ComboBoxItem)) is not Style basic) return;
        var style = new Style(typeof(ComboBoxItem), basic);
        style.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, new System.Windows.Data.Binding("Tip")));
        box.ItemContainerStyle = style;
    }

    /// <summary>A disabled control's tooltip, set to the reason it did not respond;
    /// tips on enabled controls are set on the element directly.</summary>
    public static void Enable(FrameworkElement element, bool enabled, string? whyNot, string? tip = null)
    {
        element.IsEnabled = enabled;
        // A disabled element shows why it is disabled, and falls back to the plain tip when no
        // reason is given.
        element.ToolTip = enabled ? tip : whyNot ?? tip;
        // WPF hides tooltips on disabled elements unless this is set.
        ToolTipService.SetShowOnDisabled(element, true);
    }
}
