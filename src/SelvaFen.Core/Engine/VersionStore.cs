using System.Globalization;

namespace SelvaFen.Core.Engine;

/// <summary>
/// The names of the folders under SelvaFen-Versions. Each holds the copies one run moved aside
/// and is named after that run's start in local time, "yyyy-MM-dd HH.mm.ss", with " (2)",
/// " (3)"… when a folder with the same stamp is already there.
/// </summary>
public static class VersionStore
{
    /// <summary>
    /// The time uses dots because ':' cannot appear in a Windows file name.
    /// </summary>
    private const string StampFormat = "yyyy-MM-dd HH.mm.ss";

    /// <summary>The folder name for a stamp; <paramref name="same"/> above 1 numbers a
    /// folder that shares its stamp with earlier ones.</summary>
    public static string FolderName(DateTime stampLocal, int same = 1)
    {
        // Invariant culture keeps the names the same whatever the user's regional settings.
        var stamp = stampLocal.ToString(StampFormat, CultureInfo.InvariantCulture);
        return same > 1 ? $"{stamp} ({same})" : stamp;
    }

    /// <summary>Reads a folder name back; false for anything that is not a version folder.</summary>
    public static bool TryParseFolderName(string name, out DateTime stampLocal, out int same)
    {
        same = 1;
        var stamp = name;
        // Only a name longer than a bare stamp and ending in ')' is read as numbered: "<stamp>
        // (3)" gives same = 3.
        if (name.Length > StampFormat.Length && name.EndsWith(')'))
        {
            // The " (" must follow the stamp exactly. The number is whatever lies between it and
            // the final ')'.
            var open = name.IndexOf(" (", StampFormat.Length, StringComparison.Ordinal);
            // NumberStyles.None rejects signs and spaces. "(1)" is rejected because FolderName
            // never writes it, so each folder has only one reading.
            if (open != StampFormat.Length
                || !int.TryParse(name.AsSpan(open + 2, name.Length - open - 3), NumberStyles.None,
                    CultureInfo.InvariantCulture, out same)
                || same < 2)
            {
                stampLocal = default;
                same = 0;
                return false;
            }
            stamp = name[..open];
        }

        if (DateTime.TryParseExact(stamp, StampFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out stampLocal))
        {
            // Names hold local time, so the parsed value is marked Local.
            stampLocal = DateTime.SpecifyKind(stampLocal, DateTimeKind.Local);
            return true;
        }
        same = 0;
        return false;
    }

    /// <summary>
    /// The version folders in <paramref name="versionsRoot"/>, listed with <paramref name="options"/>,
    /// by stamp and then number: oldest first, or newest first. Other folders are left out; none
    /// when the root is not there.
    /// </summary>
    internal static List<(string Name, DateTime Stamp, int Same)> Folders(string versionsRoot, EnumerationOptions options,
        bool newestFirst = false)
    {
        var found = new List<(string Name, DateTime Stamp, int Same)>();
        if (Directory.Exists(versionsRoot))
            foreach (var folder in new DirectoryInfo(versionsRoot).EnumerateDirectories("*", options))
                if (TryParseFolderName(folder.Name, out var stamp, out var same))
                    found.Add((folder.Name, stamp, same));
        // Folders with the same stamp sort by number: stamp, stamp (2), stamp (3).
        return newestFirst
            ? [.. found.OrderByDescending(f => f.Stamp).ThenByDescending(f => f.Same)]
            : [.. found.OrderBy(f => f.Stamp).ThenBy(f => f.Same)];
    }

    /// <summary>The first name for this stamp that no folder in <paramref name="versionsRoot"/>
    /// has yet, so a run never mixes its copies into an earlier run's folder.</summary>
    public static string NewFolderName(string versionsRoot, DateTime stampLocal)
    {
        // Tries the bare stamp first, then " (2)", " (3)" and so on until a name is free.
        for (var same = 1; ; same++)
        {
            var name = FolderName(stampLocal, same);
            if (!Directory.Exists(Path.Combine(versionsRoot, name))) return name;
        }
    }
}
