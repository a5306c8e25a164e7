using System.Globalization;
using SelvaFen.Core.Model;
using SelvaFen.Core.Resources;

namespace SelvaFen.Core.Reporting;

/// <summary>
/// How sizes, counts, times, statuses and events are written, the same in the report, the
/// e-mails, the digests and the window. Numbers and dates follow the current culture.
/// </summary>
public static class TextFormat
{
    /// <summary>
    /// Steps of 1024. PB is the ceiling, so larger sizes stay in PB with more digits.
    /// </summary>
    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB", "PB"];

    /// <summary>A size in the largest unit that keeps it at 1 or more: "1.2 GB".</summary>
    public static string Bytes(long bytes)
    {
        double value = bytes;
        var unit = 0;
        // Math.Abs lets negative sizes scale the same way.
        while (Math.Abs(value) >= 1024 && unit < Units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        // Under 1024 bytes the exact count is shown, grouped. Above that, one decimal below 100
        // and none from 100 up. So 1536 gives "1.5 KB", 2048 gives "2 KB" because "0.#" drops a
        // trailing zero, and 157,286,400 gives "150 MB".
        var number = unit == 0 ? bytes.ToString("N0", CultureInfo.CurrentCulture)
            : value.ToString(Math.Abs(value) < 100 ? "0.#" : "0", CultureInfo.CurrentCulture);
        return number + " " + Units[unit];
    }

    /// <summary>A whole number with its thousands grouped.</summary>
    public static string Count(long value) => value.ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>"1 h 5 min", "3 min 20 s" or "12 s"; a dash when there is no duration.</summary>
    public static string Duration(TimeSpan? span)
    {
        if (span is not { } s) return "—";
        // Hours are not split into days: 26 h 5 min stays "26 h 5 min". Seconds are dropped.
        if (s.TotalHours >= 1) return string.Format(Texts.Time_Hours, (long)s.TotalHours, s.Minutes);
        if (s.TotalMinutes >= 1) return string.Format(Texts.Time_Minutes, s.Minutes, s.Seconds);
        // A negative span shows as 0 s.
        return string.Format(Texts.Time_Seconds, Math.Max(0, s.Seconds));
    }

    /// <summary>A stored instant as local date and time.</summary>
    public static string LocalTime(DateTime utc) => utc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);

    /// <summary>A stored instant as local date and time, to the second.</summary>
    public static string LocalTimeWithSeconds(DateTime utc) => utc.ToLocalTime().ToString("G", CultureInfo.CurrentCulture);

    /// <summary>How a run ended, in words; nothing for no status.</summary>
    public static string Status(RunStatus status) => status switch
    {
        RunStatus.Running => Texts.Status_Running,
        RunStatus.Success => Texts.Status_Success,
        RunStatus.Warning => Texts.Status_Warning,
        RunStatus.Failed => Texts.Status_Failed,
        RunStatus.Cancelled => Texts.Status_Cancelled,
        RunStatus.Skipped => Texts.Status_Skipped,
        _ => "",
    };

    /// <summary>The colour of a status, "#rrggbb", dark enough for white text on it.</summary>
    public static string StatusColor(RunStatus status) => status switch
    {
        RunStatus.Running => "#2563eb",
        RunStatus.Success => "#15803d",
        RunStatus.Warning => "#b45309",
        RunStatus.Failed => "#b91c1c",
        _ => "#6b7280",
    };

    /// <summary>An event level, in words.</summary>
    public static string Level(EventLevel level) => level switch
    {
        EventLevel.Note => Texts.Level_Note,
        EventLevel.Warning => Texts.Level_Warning,
        EventLevel.Error => Texts.Level_Error,
        _ => Texts.Level_Info,
    };

    /// <summary>The colour of an event level, "#rrggbb", dark enough for white text on it.</summary>
    public static string LevelColor(EventLevel level) => level switch
    {
        EventLevel.Note => "#0e7490",
        EventLevel.Warning => "#b45309",
        EventLevel.Error => "#b91c1c",
        _ => "#6b7280",
    };

    /// <summary>What a run did with a file, in words.</summary>
    public static string Action(FileAction action) => action switch
    {
        FileAction.New => Texts.Action_New,
        FileAction.Updated => Texts.Action_Updated,
        FileAction.Deleted => Texts.Action_Deleted,
        _ => Texts.Action_Removed,
    };

    /// <summary>A backup type as the history stores it (its name), in words; any other text as it is.</summary>
    public static string Type(string type) => type switch
    {
        nameof(BackupType.Full) => Texts.Type_Full,
        nameof(BackupType.Incremental) => Texts.Type_Incremental,
        _ => type,
    };

    /// <summary>What a task is: "Versioned · Incremental".</summary>
    public static string Kind(BackupTask task) =>
        (task.KeepVersions ? Texts.Mode_VersionedShort : Texts.Mode_MirrorShort) + " · " + Type(task.Type.ToString());

    /// <summary>The text of an event code, with its detail where the text has a place for it.</summary>
    public static string EventMessage(string code, string? detail = null) =>
        string.Format(CultureInfo.CurrentCulture, EventText(code), detail ?? "");

    /// <summary>Whether an event's detail is shown on its own, because its text does not already hold it.</summary>
    public static bool ShowsDetail(string code) => !EventText(code).Contains("{0}", StringComparison.Ordinal);

    /// <summary>
    /// A code with no "Event_" text falls back to Event_Unknown. That text then also decides
    /// ShowsDetail.
    /// </summary>
    private static string EventText(string code) =>
        Texts.ResourceManager.GetString("Event_" + code, Texts.Culture) ?? Texts.Event_Unknown;
}
