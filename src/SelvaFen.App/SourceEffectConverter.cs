using System.Globalization;
using System.Windows.Data;

namespace SelvaFen.App;

/// <summary>
/// What the last count found the exclusion rules take out of each source (TaskEditorWindow fills
/// <see cref="Effects"/> after a preview and clears it when the rules change). Bound to a source path, it gives
/// that text; with the parameter "Warning", whether the text is a warning (the source is missing, or the rules
/// take nothing out of it); with "Glyph" and "Label", the source's icon and its words.
/// </summary>
public sealed class SourceEffectConverter : IValueConverter
{
    /// <summary>
    /// Keys are compared ignoring case, so a source typed as "D:\Photos" still finds the effect
    /// stored under "d:\photos".
    /// </summary>
    public Dictionary<string, (string Text, bool Warning)> Effects { get; } = new(StringComparer.OrdinalIgnoreCase);

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A source the last count did not cover, or a value that is not a string, gives empty text
        // and no warning.
        var (text, warning) = value is string source && Effects.TryGetValue(source, out var effect) ? effect : ("", false);
        return parameter switch
        {
            "Warning" => warning,
            "Glyph" => value is string path ? SourceIcon.SourceGlyph(path) : "",
            "Label" => value is string place ? SourceIcon.SourceLabel(place) : "",
            _ => text,
        };
    }

    /// <summary>The text is only shown; nothing is written back.</summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
