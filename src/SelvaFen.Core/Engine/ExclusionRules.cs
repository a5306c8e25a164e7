using System.IO.Enumeration;

namespace SelvaFen.Core.Engine;

/// <summary>
/// A task's exclusion rules, read once and asked for every folder and file of a scan.
/// A rule is one of:
/// <list type="bullet">
/// <item>a name or mask without a folder (Thumbs.db, ~$*, *.tmp): any file or folder of that
/// name, at any depth of every source (only folders when it ends with \);</item>
/// <item>a relative path (Cache\Temp, bin\*\): that path below the root of every source;</item>
/// <item>a full path: that folder when it ends with \, else that file (or folder: a share's
/// paths cannot be told apart). With * or ? it is a pattern; a pattern without the final \
/// covers files only.</item>
/// </list>
/// In paths * and ? stay within one name, and a ** step stands for any number of folders,
/// none included (C:\Data\**\bin\, C:\Data\**\*.log). Names compare without regard to case.
/// </summary>
public sealed class ExclusionRules
{
    private readonly List<Rule> _rules;

    /// <param name="rules">The task's rules; a blank one is kept in the count but matches nothing.</param>
    public ExclusionRules(IEnumerable<string> rules)
    {
        // Index is the position in the input, so when a blank rule is dropped, later rules keep
        // their place in ExcludeMasks.
        _rules = rules.Select((text, index) => Parse(text, index)).OfType<Rule>().ToList();
    }

    public static ExclusionKind KindOf(string rule)
    {
        var text = rule.Trim();
        // A relative path such as Cache\Temp counts as a file name here, as does anything that
        // does not start at a root.
        if (!IsFullPath(text)) return ExclusionKind.FileName;
        return text.EndsWith('\\') || text.EndsWith('/') ? ExclusionKind.Folder : ExclusionKind.File;
    }

    /// <summary>The rule for a picked or typed folder: its full path and a final \.</summary>
    public static string ForFolder(string path) => Path.GetFullPath(path.Trim()).TrimEnd('\\', '/') + "\\";

    /// <summary>The rule for a picked or typed file: its full path.</summary>
    public static string ForFile(string path) => Path.GetFullPath(path.Trim());

    /// <summary>The index of the first rule that leaves the folder out, or -1.</summary>
    public int FolderRule(string source, string fullPath) => FirstMatch(source, fullPath, folder: true);

    /// <summary>The index of the first rule that leaves the file out, or -1. Rules for the
    /// folders around it are not asked: the scan does not enter an excluded folder.</summary>
    public int FileRule(string source, string fullPath) => FirstMatch(source, fullPath, folder: false);

    private int FirstMatch(string source, string fullPath, bool folder)
    {
        // The full and relative steps are built at most once per call, and only when a rule needs
        // them.
        string[]? full = null, relative = null;
        // Trimming first makes a folder path that ends with \ still give its last name.
        var name = Path.GetFileName(fullPath.TrimEnd('\\', '/'));
        foreach (var rule in _rules)
        {
            // A folders-only rule skips files, and a files-only rule skips folders.
            if (folder ? rule.FilesOnly : rule.FoldersOnly) continue;
            var matches = rule.Place switch
            {
                RulePlace.Name => FileSystemName.MatchesSimpleExpression(rule.Steps[0], name, ignoreCase: true),
                RulePlace.InSources => Matches(rule.Steps, 0,
                    relative ??= Steps(Path.GetRelativePath(source, fullPath)), 0),
                _ => Matches(rule.Steps, 0, full ??= Steps(fullPath), 0),
            };
            // The first matching rule wins, reported by its index in the input.
            if (matches) return rule.Index;
        }
        return -1;
    }

    /// <summary>Where a rule applies: to names anywhere, to paths below each source's root, or
    /// to full paths.</summary>
    internal enum RulePlace { Name, InSources, Full }

    /// <summary>One rule, read: its steps (names or masks, ** for any depth) and what it
    /// covers.</summary>
    internal sealed record Rule(int Index, string Text, RulePlace Place, string[] Steps, bool FoldersOnly, bool FilesOnly);

    /// <summary>Whether a rule, or a part of one, holds * or ?.</summary>
    internal static bool HasWildcard(string text) => text.IndexOfAny(['*', '?']) >= 0;

    /// <summary>Reads one rule; null for a blank one.</summary>
    internal static Rule? Parse(string text, int index = 0)
    {
        text = text.Trim();
        if (text.Length == 0) return null;

        var endsWithSeparator = text.EndsWith('\\') || text.EndsWith('/');
        var steps = Steps(text);
        // A rule made only of a separator (\ or /) has no steps and matches nothing.
        if (steps.Length == 0) return null;

        // A full path is tested first. Otherwise more than one step is a relative path, and a
        // single step is a name: bin\ is the name bin, folders only.
        var place = IsFullPath(text) ? RulePlace.Full
            : steps.Length > 1 ? RulePlace.InSources
            : RulePlace.Name;
        return new Rule(index, text, place, steps,
            FoldersOnly: endsWithSeparator,
            FilesOnly: place == RulePlace.Full && !endsWithSeparator && HasWildcard(text));
    }

    /// <summary>Whether the text names a place from the root: a drive, a share or an absolute path.</summary>
    private static bool IsFullPath(string text) =>
        text.StartsWith('\\') || text.StartsWith('/')
        || (text.Length >= 2 && char.IsAsciiLetter(text[0]) && text[1] == ':');

    /// <summary>The names along a path; a share's path starts with a step of its own so it
    /// never meets a local one.</summary>
    private static string[] Steps(string path)
    {
        var names = path.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
        // The share mark is added in front, so \\server\x never matches a local path that also has
        // the steps server and x.
        return path.StartsWith(@"\\") || path.StartsWith("//") ? [ShareMark, .. names] : names;
    }

    /// <summary>
    /// No split name can equal the mark, because the split removes every backslash.
    /// </summary>
    private const string ShareMark = "\\\\";

    private static bool Matches(string[] pattern, int p, string[] path, int s)
    {
        for (; p < pattern.Length; p++, s++)
        {
            if (pattern[p] == "**")
            {
                // Any number of folders, none included.
                for (var skip = s; skip <= path.Length; skip++)
                    if (Matches(pattern, p + 1, path, skip)) return true;
                return false;
            }
            // The pattern still has steps but the path has run out.
            if (s >= path.Length) return false;
            // A share mark matches only a share mark.
            if ((pattern[p] == ShareMark) != (path[s] == ShareMark)) return false;
            if (pattern[p] != ShareMark && !FileSystemName.MatchesSimpleExpression(pattern[p], path[s], ignoreCase: true)) return false;
        }
        // The whole path must be used up, so C:\Data\bin matches C:\Data\bin and not
        // C:\Data\bin\x.
        return s == path.Length;
    }
}
