using SelvaFen.Core.Storage;

namespace SelvaFen.App;

/// <summary>
/// Data is fixed for the process lifetime; every shortcut reads from it.
/// </summary>
static class AppPaths
{
    // The data folder, resolved once from the environment.
    public static SelvaFenPaths Data { get; } = SelvaFenPaths.FromEnvironment();

    // Shortcuts to the three files in the data folder.
    public static string Tasks => Data.Tasks;
    public static string Database => Data.Database;
    public static string Settings => Data.Settings;
}
