using System.Runtime.InteropServices;
using SelvaFen.Core.Service;
using SelvaFen.Core.Storage;

namespace SelvaFen.App;

/// <summary>
/// One window per data folder and Windows session. A second start hands over to the window already open and
/// exits; a test folder (SELVAFEN_DATA) has a window of its own beside the default one.
/// </summary>
internal static class SingleInstance
{
    private static Mutex? _claim;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AllowSetForegroundWindow(int processId);

    private const int AnyProcess = -1;

    /// <summary>True when no other window runs for this data folder; the claim then lasts until the process
    /// ends or <see cref="Release"/>.</summary>
    public static bool Claim(SelvaFenPaths paths)
    {
        Mutex mutex;
        try
        {
            mutex = new Mutex(false, Name("Window", paths));
        }
        catch (UnauthorizedAccessException)
        {
            return false; // held by a window running as administrator
        }

        bool owned;
        try
        {
            owned = mutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            owned = true; // the window before this one ended without letting go
        }

        if (!owned)
        {
            mutex.Dispose();
            return false;
        }
        _claim = mutex;
        return true;
    }

    /// <summary>Asks the window already open for this data folder to come to the front, and to show the update
    /// offer when this start was asked for it (MainWindow.UpdatesArgument).</summary>
    public static void ShowExisting(SelvaFenPaths paths)
    {
        var updates = Environment.GetCommandLineArgs().Skip(1)
            .Contains(MainWindow.UpdatesArgument, StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!EventWaitHandle.TryOpenExisting(SignalName(paths, updates), out var signal)) return;
            using (signal)
            {
                // This start has the user's attention; the window it hands over to may take the foreground.
                AllowSetForegroundWindow(AnyProcess);
                signal.Set();
            }
        }
        catch (UnauthorizedAccessException)
        {
            // the window runs as administrator and this start does not
        }
    }

    /// <summary>Lets go of the claim, so a copy started as administrator can take it.</summary>
    public static void Release()
    {
        if (_claim is null) return;
        _claim.ReleaseMutex();
        _claim.Dispose();
        _claim = null;
    }

    /// <summary>The event a window listens on for <see cref="ShowExisting"/> (WindowLayout.AcceptShowRequests).</summary>
    internal static string SignalName(SelvaFenPaths paths, bool updates) => Name(updates ? "ShowUpdates" : "Show", paths);

    /// <summary>A session-wide name for this data folder: a name cannot hold the folder's backslashes.</summary>
    private static string Name(string what, SelvaFenPaths paths) => $@"Local\SelvaFen.{what}.{ServiceNames.FolderHash(paths)}";
}
