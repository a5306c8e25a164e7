/*
 * Gives WPF code the shared TextFormat wording and adds brushes for run statuses and event levels.
 * Most methods forward directly to TextFormat. StatusBrush and LevelBrush build fixed brushes from
 * colour strings, while SetStatusText binds the foreground to theme resource keys.
 */
using SelvaFen.App.Resources;
using SelvaFen.Core.Model;
using SelvaFen.Core.Reporting;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SelvaFen.App;

/// <summary>Shared display formatting - the one place the UI says what a job "is".</summary>
internal static class Format
{
    public static string Bytes(long bytes) => TextFormat.Bytes(bytes);

    public static string Count(long value) => TextFormat.Count(value);

    /// <summary>
    /// Exactly 1 uses the singular resource; any other value, such as 0 or 3, goes through the
    /// plural format with the counted number.
    /// </summary>
    public static string Folders(long value) => value == 1
        ? Strings.Count_OneFolder
        : string.Format(Strings.Count_Folders, TextFormat.Count(value));

    public static string Duration(TimeSpan? span) => TextFormat.Duration(span);

    public static string LocalTime(DateTime utc) => TextFormat.LocalTime(utc);

    public static string LocalTimeWithSeconds(DateTime utc) => TextFormat.LocalTimeWithSeconds(utc);

    public static string Status(RunStatus status) => TextFormat.Status(status);

    public static string Level(EventLevel level) => TextFormat.Level(level);

    public static string Action(FileAction action) => TextFormat.Action(action);

    public static string Type(string type) => TextFormat.Type(type);

    public static string Kind(BackupTask task) => TextFormat.Kind(task);

    public static string EventMessage(string code, string? detail = null) => TextFormat.EventMessage(code, detail);

    public static Brush StatusBrush(RunStatus status) => Brush(TextFormat.StatusColor(status));

    public static void SetStatusText(FrameworkElement element, RunStatus status)
    {
        // Any status not listed falls back to the primary text colour.
        var key = status switch
        {
            RunStatus.Success => "SystemFillColorSuccessBrush",
            RunStatus.Warning => "SystemFillColorCautionBrush",
            RunStatus.Failed => "SystemFillColorCriticalBrush",
            _ => "TextFillColorPrimaryBrush"
        };
        // A resource reference is resolved dynamically, so the colour follows resource changes
        // such as a theme switch.
        element.SetResourceReference(TextBlock.ForegroundProperty, key);
    }

    public static Brush LevelBrush(EventLevel level) => Brush(TextFormat.LevelColor(level));

    /// <summary>
    /// Each call creates a new brush.
    /// </summary>
    private static Brush Brush(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // Freezing makes the brush immutable, so it can be shared and used from other threads.
        brush.Freeze();
        return brush;
    }
}
