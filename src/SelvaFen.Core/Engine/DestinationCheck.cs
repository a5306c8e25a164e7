namespace SelvaFen.Core.Engine;

/// <summary>What a destination check found: <paramref name="Code"/> is an event code
/// (<see cref="ErrorClassifier"/>), <paramref name="Detail"/> the system's own words.</summary>
public sealed record DestinationCheckResult(bool Ok, string? Code, string? Detail);

/// <summary>
/// Checks on a destination typed in the window: what kind of path it is, and whether the
/// backup can reach it and write there.
/// </summary>
public static class DestinationCheck
{
    /// <summary>A share (\\server\share) or a drive letter mapped to one.</summary>
    public static bool IsNetworkPath(string? path) =>
        !string.IsNullOrWhiteSpace(path) && NetworkLogon.IsNetworkPath(path);

    /// <summary>A folder path from the root (a drive, a share or /) that this system can hold.</summary>
    public static bool IsValidPath(string path)
    {
        path = path.Trim();
        // A relative path is rejected before GetFullPath, which would resolve it against the
        // current folder.
        if (path.Length == 0 || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || !Path.IsPathFullyQualified(path))
            return false;
        try
        {
            var full = Path.GetFullPath(path);
            var root = Path.GetPathRoot(full) ?? "";
            // A share needs its server and its share name.
            if ((root.StartsWith(@"\\") || root.StartsWith("//")) && root.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries).Length < 2)
                return false;
            // Each name below the root is checked on its own, because the invalid file name
            // characters include some (such as * and ?) that the path check lets through.
            return full[root.Length..].Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries)
                .All(name => name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reaches the destination and writes a small file there, then deletes it; on a share with
    /// <paramref name="user"/> set, under that account (Windows).
    /// </summary>
    public static Task<DestinationCheckResult> RunAsync(string destination, string? user, string? password) =>
        Task.Run(() =>
        {
            try
            {
                destination = destination.Trim();
                // A logon is made only on Windows, with a user given, and for a network path. In
                // every other case the test runs under the current account. The using ends the
                // logon once the test is done.
                using var logon = user != null && OperatingSystem.IsWindows() && IsNetworkPath(destination)
                    ? NetworkLogon.LogOn(user, password ?? "") : null;
                return logon is null ? WriteTest(destination) : logon.Run(() => WriteTest(destination));
            }
            catch (Exception e)
            {
                // Every failure, the logon's included, comes back as a result rather than a thrown
                // exception.
                return new DestinationCheckResult(false, ErrorClassifier.Classify(e), e.Message);
            }
        });

    private static DestinationCheckResult WriteTest(string destination)
    {
        // A new Guid in the name, with CreateNew, means the probe never opens or overwrites an
        // existing file.
        var probe = Path.Combine(destination, $"SelvaFen-check-{Guid.NewGuid():N}.tmp");
        using (var stream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write))
            stream.Write("SelvaFen"u8);
        // The stream is closed before the delete.
        File.Delete(probe);
        return new DestinationCheckResult(true, null, null);
    }
}
