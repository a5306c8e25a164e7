namespace SelvaFen.Core.Engine;

/// <summary>What an exclusion rule leaves out, one member for each kind of rule the matching
/// of <see cref="ExclusionRules"/> knows: names anywhere, paths inside each source, and full
/// paths to one folder or file, or patterns of folders or files.</summary>
public enum RuleMeaning
{
    /// <summary>
    /// Name kinds match anywhere in the sources. Folders and Files kinds come from full-path rules.
    /// </summary>
    Name, NamePrefix, Extension, NameMatching, PathInSources,
    OneFolder, FoldersPrefix, FoldersAll, FoldersNameIn, FoldersNameDeep, FoldersMatching,
    OneFile, FilesPrefix, FilesAll, FilesAllDeep, FilesExtension, FilesExtensionDeep, FilesNameIn, FilesNameDeep, FilesMatching,
}
