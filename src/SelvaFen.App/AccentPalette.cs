using System.Windows;
using System.Windows.Media;

using SelvaFen.Core.Model;

namespace SelvaFen.App;

/// <summary>
/// Lets the user pick the accent colour: Windows' own palette by default, or
/// one of a few fixed colours.
///
/// The theme resources take their colours straight from
/// SystemColors.AccentColor, and SolidColorBrush resources pass through XAML
/// sanitisation as Frozen clones: changing the running brush object changes
/// nothing already on screen. The only route that reaches every style is
/// re-pointing the brush resources themselves, which is what this does: the
/// seven Windows shades become seven shades of the chosen colour, and every
/// resource still pointing at a Windows shade changes with it.
/// </summary>
internal static class AccentPalette
{
    /// <summary>The eight fixed colours; "follow Windows" keeps the live accent.</summary>
    static readonly Dictionary<AppAccent, Color> Bases = new()
    {
        [AppAccent.Blue] = Color.FromRgb(0, 120, 212),
        [AppAccent.Teal] = Color.FromRgb(3, 131, 135),
        [AppAccent.Green] = Color.FromRgb(16, 124, 16),
        [AppAccent.Purple] = Color.FromRgb(135, 100, 184),
        [AppAccent.Pink] = Color.FromRgb(194, 57, 179),
        [AppAccent.Red] = Color.FromRgb(209, 52, 56),
        [AppAccent.Orange] = Color.FromRgb(202, 80, 16),
        [AppAccent.Slate] = Color.FromRgb(81, 92, 107),
    };

    /// <summary>
    /// The order matches Shades and SystemShades, so index i means the same shade in all three.
    /// </summary>
    static readonly string[] ShadeKeys =
    [
        "SystemAccentColor", "SystemAccentColorLight1", "SystemAccentColorLight2", "SystemAccentColorLight3",
        "SystemAccentColorDark1", "SystemAccentColorDark2", "SystemAccentColorDark3",
    ];

    /// <summary>Keys this class has re-pointed, remembered so a later call can put them back first.</summary>
    static readonly List<object> Overrides = [];

    /// <summary>The colour shown in the picker; the live Windows accent when none is fixed.</summary>
    public static Color Swatch(AppAccent accent) => Bases.TryGetValue(accent, out var c) ? c : SystemColors.AccentColor;

    /// <summary>The seven Windows shades with one colour: the base, its three lighter steps, then its three darker ones.</summary>
    static Color[] Shades(Color c) =>
    [
        c, Mix(c, 0.27), Mix(c, 0.47), Mix(c, 0.68),
        Scale(c, 0.75), Scale(c, 0.55), Scale(c, 0.32),
    ];

    /// <summary>The Windows shades themselves, read live, so the swap-back target moves with any accent change and any contrast setting.</summary>
    static Color[] SystemShades() =>
    [
        SystemColors.AccentColor,
        SystemColors.AccentColorLight1, SystemColors.AccentColorLight2, SystemColors.AccentColorLight3,
        SystemColors.AccentColorDark1, SystemColors.AccentColorDark2, SystemColors.AccentColorDark3,
    ];

    /// <summary>
    /// Darkens toward black: f = 0.75 on (0, 120, 212) gives (0, 90, 159).
    /// </summary>
    static Color Scale(Color c, double f) =>
        Color.FromRgb((byte)Math.Round(c.R * f), (byte)Math.Round(c.G * f), (byte)Math.Round(c.B * f));

    /// <summary>
    /// Lightens toward white: t = 0.27 on (0, 120, 212) gives (69, 156, 224).
    /// </summary>
    static Color Mix(Color c, double t) => Color.FromRgb(
        (byte)Math.Round(c.R + (255 - c.R) * t),
        (byte)Math.Round(c.G + (255 - c.G) * t),
        (byte)Math.Round(c.B + (255 - c.B) * t));

    /// <summary>
    /// Re-points every resource still carrying a Windows accent shade at the
    /// chosen colour's matching shade: SystemAccentColor and its Lights and
    /// Darks themselves, plus the other places that inherited the same
    /// colour. A resource is matched by its colour being one of the seven
    /// shades, never by its key name, so nothing needs listing.
    ///
    /// Old overrides are removed first and new ones only where the chosen
    /// colour is known, so switching back to follow Windows restores the
    /// original objects rather than leaving modified copies behind.
    /// </summary>
    public static void Apply(ResourceDictionary resources, AppAccent accent)
    {
        // Overrides is static, so its keys are removed from whatever dictionary is passed;
        // removing them lets lookups fall through to the merged originals again.
        foreach (var key in Overrides) resources.Remove(key);
        Overrides.Clear();
        // Follow Windows has no base colour and stops here, with the originals restored.
        if (!Bases.TryGetValue(accent, out var custom)) return;

        // Read now, so matching uses the current Windows accent.
        var system = SystemShades();
        var shades = Shades(custom);
        var replacements = new Dictionary<object, object>();
        // Only merged dictionaries are searched; the top level's own entries were the overrides
        // removed above.
        Collect(resources, system, shades, replacements);
        // The seven shade keys are always overridden, whatever the merged
        // dictionaries held, and they win over any match found above.
        for (var i = 0; i < ShadeKeys.Length; i++) replacements[ShadeKeys[i]] = shades[i];
        foreach (var (key, value) in replacements)
        {
            // Written at the top level, which shadows the merged dictionaries and leaves them
            // unchanged.
            resources[key] = value;
            Overrides.Add(key);
        }
    }

    static void Collect(ResourceDictionary dictionary, Color[] system, Color[] custom, Dictionary<object, object> replacements)
    {
        foreach (var merged in dictionary.MergedDictionaries)
        {
            foreach (var key in merged.Keys)
            {
                // Brush resources come through XAML sanitisation as Frozen clones,
                // which no longer compare as the same object as the Windows brush;
                // resources holding the raw colour (the glyph converters') do.
                // Either way the alpha and opacity are carried over, not matched.
                if (merged[key] is SolidColorBrush brush && Match(brush.Color, system) is { } brushShade)
                {
                    // A brush with alpha 128 and opacity 0.5 keeps both; only the RGB changes.
                    var recoloured = new SolidColorBrush(WithAlpha(custom[brushShade], brush.Color.A)) { Opacity = brush.Opacity };
                    // Frozen like the brushes it replaces.
                    recoloured.Freeze();
                    replacements[key] = recoloured;
                }
                else if (merged[key] is Color color && Match(color, system) is { } colorShade)
                {
                    replacements[key] = WithAlpha(custom[colorShade], color.A);
                }
            }

            // Nested dictionaries are visited after their parent's keys, so a key found again
            // deeper replaces the entry collected for it above.
            Collect(merged, system, custom, replacements);
        }
    }

    /// <summary>The index of the Windows shade this colour is, ignoring alpha: a brush's opacity decides transparency, not the colour's own alpha field.</summary>
    static int? Match(Color color, Color[] shades)
    {
        // Only RGB is compared; when two Windows shades are equal, the first index wins.
        for (var i = 0; i < shades.Length; i++)
            if (shades[i].R == color.R && shades[i].G == color.G && shades[i].B == color.B) return i;
        return null;
    }

    static Color WithAlpha(Color c, byte alpha) => Color.FromArgb(alpha, c.R, c.G, c.B);
}
