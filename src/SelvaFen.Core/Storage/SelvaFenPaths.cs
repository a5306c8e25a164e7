namespace SelvaFen.Core.Storage;

/// Where SelvaFen keeps its data. The one set of paths the service and the app both use; tests and
/// portable installs redirect it with <see cref="OverrideVariable"/>. By default the data lives in the
/// machine-wide application data folder, so every user and the service see the same files.
public sealed class SelvaFenPaths
{
    /// Set this to keep the data somewhere else (tests, a portable install).
    public const string OverrideVariable = "SELVAFEN_DATA";

    public SelvaFenPaths(string folder) => Folder = folder;

    public string Folder { get; }
    public string Tasks => Path.Combine(Folder, "tasks.json");
    public string Database => Path.Combine(Folder, "selvafen.db");
    public string Settings => Path.Combine(Folder, "settings.json");
    /// <summary>
    /// The lock sits with the data, so runs using different folders don't block each other.
    /// </summary>
    public string RunLock => Path.Combine(Folder, "run.lock");

    public static string DefaultFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelvaFen");

    /// <summary>
    /// Full paths are compared ignoring case and a trailing backslash, so "D:\Data\" and "d:\data"
    /// count as equal.
    /// </summary>
    public bool IsDefault =>
        string.Equals(Path.GetFullPath(Folder).TrimEnd('\\'), Path.GetFullPath(DefaultFolder).TrimEnd('\\'),
            StringComparison.OrdinalIgnoreCase);

    /// Where SelvaFen keeps its files, unless <see cref="OverrideVariable"/> points elsewhere.
    public static SelvaFenPaths FromEnvironment()
    {
        var overridden = Environment.GetEnvironmentVariable(OverrideVariable);
        // An empty variable counts as unset. A relative override stays relative, so file paths
        // resolve against the current directory.
        return new SelvaFenPaths(string.IsNullOrEmpty(overridden) ? DefaultFolder : overridden);
    }
}
