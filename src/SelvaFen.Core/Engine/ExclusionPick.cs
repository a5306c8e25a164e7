namespace SelvaFen.Core.Engine;

/// <summary>
/// Where a path met in the log stands among a task's sources, so that it can be offered for
/// exclusion: only what lies inside a source can be excluded, and never a source itself.
/// </summary>
public static class ExclusionPick
{
    /// <summary>The source that <paramref name="path"/> lies inside (the innermost one when
    /// sources nest), else null.</summary>
    public static string? SourceOf(IEnumerable<string> sources, string path) =>
        sources.Where(source => IsInside(path, source))
               .OrderByDescending(source => source.Trim().Length)
               .FirstOrDefault();

    /// <summary>The folder holding <paramref name="path"/> when it still lies inside a source,
    /// else null.</summary>
    public static string? Parent(IEnumerable<string> sources, string path) =>
        Path.GetDirectoryName(path.Trim().TrimEnd('\\', '/')) is { Length: > 0 } parent && SourceOf(sources, parent) is not null
            ? parent : null;

    /// <summary>Inside the folder and not the folder itself; case-blind, either separator.</summary>
    private static bool IsInside(string path, string folder)
    {
        // The folder's final separator is dropped, so C:\Data\ and C:\Data are read alike.
        folder = folder.Trim().TrimEnd('\\', '/');
        path = path.Trim();
        // The length check comes first, which keeps the index in range and excludes the folder
        // itself. The separator check keeps C:\Database from counting as inside C:\Data.
        return path.Length > folder.Length + 1 && path[folder.Length] is '\\' or '/'
               && path.StartsWith(folder, StringComparison.OrdinalIgnoreCase);
    }
}
