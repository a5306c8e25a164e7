namespace SelvaFen.Core.Engine;

/// <summary>What an exclusion rule names: a file name (mask) anywhere, one folder path, or
/// one file path.</summary>
public enum ExclusionKind { FileName, Folder, File }
