using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;
using SelvaFen.Core.Service;
using SelvaFen.Core.Storage;

namespace SelvaFen.App;

/// <summary>
/// One window per data folder and Windows session. A second start hands over to the window already open and
/// exits; a test folder (SELVAFEN_DATA) has a window of its own beside the default one. Both halves of the
/// hand-over are here: <see cref="ShowExisting"/> signals, <see cref="AcceptShowRequests"/> listens in the window.
/// </summary>
internal static class SingleInstance
{
    /// <summary>
    /// Kept in a field so the handle stays open for the life of the process; a mutex left to the
    /// collector could lose its name and the claim.
    /// </summary>
    private static Mutex? _claim;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AllowSetForegroundWindow(int processId);

    /// <summary>
    /// -1 lets any process take the foreground, since this start does not know the window's process
    /// id.
    /// </summary>
    private const int AnyProcess = -1;

    /// <summary>True when no other window runs for this data folder; the claim then lasts until the process
    /// ends or <see cref="Release"/>.</summary>
    public static bool Claim(SelvaFenPaths paths)
    {
        Mutex mutex;
        try
        {
            // Created unowned and taken by WaitOne below, so an abandoned mutex can be told apart
            // and still counted as taken.
            mutex = new Mutex(false, Name("Window", paths));
        }
        catch (UnauthorizedAccessException)
        {
            return false; // held by a window running as administrator
        }

        bool owned;
        try
        {
            // A zero timeout never blocks: false at once when another window holds it.
            owned = mutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // The wait still hands ownership to this thread.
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
        // Skip(1) leaves out the executable path.
        var updates = Environment.GetCommandLineArgs().Skip(1)
            .Contains(MainWindow.UpdatesArgument, StringComparer.OrdinalIgnoreCase);
        try
        {
            // No event yet, or no longer, means no window is listening; nothing is signalled.
            if (!EventWaitHandle.TryOpenExisting(SignalName(paths, updates), out var signal)) return;
            using (signal)
            {
                // This start has the user's attention; the window it hands over to may take the foreground.
                AllowSetForegroundWindow(AnyProcess);
                // Auto-reset: one Set releases one wait, then the event closes again.
                signal.Set();
            }
        }
        catch (UnauthorizedAccessException)
        {
            // the window runs as administrator and this start does not
        }
    }

    /// <summary>The receiving end of <see cref="ShowExisting"/>: a second start of the program brings this
    /// window back to the front, and runs <paramref name="showUpdates"/> when that start asked for the update
    /// offer. Listens until the window closes.</summary>
    public static void AcceptShowRequests(Window window, Action showUpdates)
    {
        // The window runs as administrator, whose objects only administrators may open: the signed-in user's own
        // starts (the agent's among them) are let in to signal it.
        EventWaitHandle Signal(bool withUpdates)
        {
            using var user = WindowsIdentity.GetCurrent();
            var security = new EventWaitHandleSecurity();
            security.AddAccessRule(new EventWaitHandleAccessRule(user.User!,
                EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, AccessControlType.Allow));
            // The name comes from AppPaths.Data, so ShowExisting must be given the same folder or
            // it never finds the event. An event that already exists is opened as it is.
            return EventWaitHandleAcl.Create(false, EventResetMode.AutoReset,
                SignalName(AppPaths.Data, withUpdates), out _, security);
        }

        var show = Signal(false);
        var updates = Signal(true);

        // The callback runs on a pool thread, so the window is only touched through its
        // dispatcher; the wait re-arms after every signal.
        RegisteredWaitHandle Listen(EventWaitHandle signal, bool withUpdates) => ThreadPool.RegisterWaitForSingleObject(signal,
            (_, _) => window.Dispatcher.BeginInvoke(() =>
            {
                BringToFront(window);
                if (withUpdates) showUpdates();
            }), null, Timeout.Infinite, executeOnlyOnce: false);

        var waits = new[] { (Listen(show, false), show), (Listen(updates, true), updates) };
        window.Closed += (_, _) =>
        {
            foreach (var (wait, signal) in waits)
            {
                // Unregistered before the handle is disposed, so no wait is left on a closed
                // handle.
                wait.Unregister(null);
                signal.Dispose();
            }
        };
    }

    private static void BringToFront(Window window)
    {
        window.Show();
        // Activate alone does not restore a minimized window.
        if (window.WindowState == WindowState.Minimized) SystemCommands.RestoreWindow(window);
        window.Activate();
    }

    /// <summary>Lets go of the claim, so a copy started as administrator can take it.</summary>
    public static void Release()
    {
        if (_claim is null) return;
        // Throws unless called on the thread that ran Claim.
        _claim.ReleaseMutex();
        _claim.Dispose();
        _claim = null;
    }

    /// <summary>The event a window listens on for <see cref="ShowExisting"/> (<see cref="AcceptShowRequests"/>).</summary>
    private static string SignalName(SelvaFenPaths paths, bool updates) => Name(updates ? "ShowUpdates" : "Show", paths);

    /// <summary>A session-wide name for this data folder: a name cannot hold the folder's backslashes.</summary>
    private static string Name(string what, SelvaFenPaths paths) => $@"Local\SelvaFen.{what}.{ServiceNames.FolderHash(paths)}";
}
