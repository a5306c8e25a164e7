namespace SelvaFen.Core.Restore;

/// <summary>What a restore does with a file that is already there: keep it, replace it, or
/// save the restored copy beside it.</summary>
public enum ExistingFilePolicy { Keep, Replace, KeepBoth }
