using static SelvaFen.Core.Engine.ExclusionRules;
using static SelvaFen.Core.Engine.RuleMeaning;

namespace SelvaFen.Core.Engine;

/// <summary>
/// Says what an exclusion rule covers, read the way the scan reads it
/// (<see cref="ExclusionRules.Parse"/>).
/// </summary>
public static class ExclusionMeaning
{
    /// <param name="exists">The rule names a folder that exists, so a path without the final \
    /// is that folder.</param>
    /// <returns>Null for a blank rule.</returns>
    public static RuleExplanation? Explain(string rule, bool exists)
    {
        // The rule is read by the same Parse the scan uses, so the explanation cannot differ from
        // what is matched.
        if (ExclusionRules.Parse(rule) is not { } read) return null;
        var text = read.Text;
        var folders = read.FoldersOnly;

        if (read.Place == ExclusionRules.RulePlace.Name)
        {
            var name = read.Steps[0];
            // Checks run in this order: folders only, a plain name, a prefix (abc*), an extension
            // (*.log), and then any other mask.
            var (meaning, part) = folders ? (FoldersMatching, name)
                : !HasWildcard(name) ? (Name, name)
                : PrefixOf(name) is { } prefix ? (NamePrefix, prefix)
                : ExtensionOf(name) is { } extension ? (Extension, extension)
                : (NameMatching, name);
            return new(meaning, text, part, "", AnyDepth: true, null, false);
        }
        if (read.Place == ExclusionRules.RulePlace.InSources)
            return new(PathInSources, text, read.Steps[^1], "", AnyDepth: read.Steps[0] == "**", null, false);

        if (!HasWildcard(text))
            return new(folders || exists ? OneFolder : OneFile, text, "", "", false, null, false);

        // A full pattern: the folder before its first wildcard, then what it asks for there.
        var body = text.TrimEnd('\\', '/');
        var cut = body.LastIndexOfAny(['\\', '/']);
        // A pattern with no separator has no parent folder to show.
        if (cut < 0) return Matching(read, "", "", null);
        // For example, C:\Data\*.log gives the parent C:\Data and the last name *.log.
        var (parent, last) = (FolderPart(body, cut), body[(cut + 1)..]);

        if (!HasWildcard(parent))
        {
            // A final ** takes the folder itself and all below it.
            if (last == "**") return folders ? new(OneFolder, Shown(parent), "", "", false, null, false)
                : new(FilesAllDeep, text, last, Shown(parent), false, null, true);
            return In(read, Shown(parent), last, deep: false);
        }

        var star = parent.IndexOf("**", StringComparison.Ordinal);
        var before = star > 0 ? FolderPart(parent, star - 1) : "";
        // The ** must be a whole step (C:\Data\**\bin), not part of a name (C:\Data\a**).
        var isStep = star > 0 && parent[star - 1] is '\\' or '/'
                     && (star + 2 == parent.Length || parent[star + 2] is '\\' or '/');
        // With no ** step, or with a wildcard before it, there is no single folder to name, so the
        // general meaning is used.
        if (!isStep || HasWildcard(before)) return Matching(read, "", last, null);
        // Below the ** step comes one name: any folder down from the parent; more: say which.
        return star + 2 == parent.Length
            ? In(read, Shown(before), last, deep: true)
            : Matching(read, Shown(before), last, body[(star + 3)..] + (folders ? "\\" : ""));
    }

    /// <summary>A pattern of one name in one folder, or in it and every folder below.</summary>
    private static RuleExplanation In(ExclusionRules.Rule read, string parent, string mask, bool deep)
    {
        // Prefix meanings are used only for one folder. A deep mask like abc* keeps its name
        // meaning.
        var (meaning, part) = read.FoldersOnly
            ? mask == "*" ? (FoldersAll, mask)
            : !deep && PrefixOf(mask) is { } folderPrefix ? (FoldersPrefix, folderPrefix)
            : (deep ? FoldersNameDeep : FoldersNameIn, mask)
            : mask == "*" ? (deep ? FilesAllDeep : FilesAll, mask)
            : !deep && PrefixOf(mask) is { } prefix ? (FilesPrefix, prefix)
            : ExtensionOf(mask) is { } extension ? (deep ? FilesExtensionDeep : FilesExtension, extension)
            : (deep ? FilesNameDeep : FilesNameIn, mask);
        // The final flag is set only for the meanings that take every file.
        return new(meaning, read.Text, part, parent, false, null, meaning is FilesAll or FilesAllDeep);
    }

    private static RuleExplanation Matching(ExclusionRules.Rule read, string parent, string part, string? deeper) =>
        new(read.FoldersOnly ? FoldersMatching : FilesMatching, read.Text, part, parent, false, deeper, false);

    /// <summary>"abc" for abc*: a start of name and nothing else to match.</summary>
    private static string? PrefixOf(string mask) =>
        mask.Length > 1 && mask.EndsWith('*') && !HasWildcard(mask[..^1]) ? mask[..^1] : null;

    /// <summary>".log" for *.log.</summary>
    private static string? ExtensionOf(string mask) =>
        mask.Length > 2 && mask.StartsWith("*.") && !HasWildcard(mask[1..]) ? mask[1..] : null;

    /// <summary>The text before the separator at <paramref name="cut"/>; the root's own
    /// separator stays.</summary>
    private static string FolderPart(string path, int cut) => cut == 0 ? path[..1] : path[..cut];

    /// <summary>A drive's root keeps its \ ("C:" alone is a drive's current folder).</summary>
    private static string Shown(string folder) => folder.EndsWith(':') ? folder + "\\" : folder;
}
