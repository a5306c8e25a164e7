using System;
using System.IO;
using System.Threading.Tasks;
using SelvaFen.Core.Engine;

namespace SelvaFen.App;

// Existence tests for paths that may sit on a network share. Those run off the UI thread with a short deadline,
// so a host that stops answering cannot freeze the window.
internal static class PathProbe
{
    // A host that does not answer within this is treated as absent for this check; the next one asks again.
    private static readonly TimeSpan NetworkWait = TimeSpan.FromSeconds(2);

    public static bool DirectoryExists(string? path)
    {
        return Probe(path, () => Directory.Exists(path));
    }

    public static bool FileExists(string? path)
    {
        return Probe(path, () => File.Exists(path));
    }

    private static bool Probe(string? path, Func<bool> check)
    {
        // Only network paths are probed off-thread; a local path is checked directly.
        if (!DestinationCheck.IsNetworkPath(path))
        {
            return check();
        }

        // On timeout the task is left running and its result is ignored.
        var task = Task.Run(check);
        // Result is read only after Wait has reported the task finished, so it cannot block.
        return task.Wait(NetworkWait) && task.Result;
    }
}
