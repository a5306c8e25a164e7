using System.Management;
using SelvaFen.Core.Storage;

namespace SelvaFen.Core.Engine;

/// <summary>
/// The VSS snapshots a run reads its sources from, so that open and locked files back up as
/// they stood at one moment. Each snapshot's id goes into a list file in the data folder as soon
/// as it exists, so that one left behind by a crash is deleted on the next start
/// (<see cref="CleanUpLeftovers"/>). Snapshots need Windows; elsewhere none can be made and
/// the run reads the live files.
/// </summary>
public sealed class ShadowCopies : IDisposable
{
    private readonly string _listFile;
    /// <summary>
    /// One snapshot per volume per run. Roots that differ only in case share it.
    /// </summary>
    private readonly Dictionary<string, (string Id, string Device)> _byVolume = new(StringComparer.OrdinalIgnoreCase);

    /// <param name="listFile">The data folder's shadow-copies.txt.</param>
    public ShadowCopies(string listFile) => _listFile = listFile;

    /// <summary>The list file, shadow-copies.txt in the folder of <paramref name="database"/>.</summary>
    internal static string ListFile(SelvaFenDatabase database) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(database.Path))!, "shadow-copies.txt");

    /// <summary>
    /// Where to read <paramref name="path"/> from: the same path inside a snapshot of its volume,
    /// made on first use (<c>NewSnapshot</c>). Throws when no snapshot can be made.
    /// </summary>
    public (string ReadPath, bool NewSnapshot) Map(string path)
    {
        var full = Path.GetFullPath(path);
        var volume = Path.GetPathRoot(full);
        // A share or a rootless path has no local volume to snapshot.
        if (string.IsNullOrEmpty(volume) || volume.StartsWith(@"\\"))
            throw new NotSupportedException($"No shadow copy can be made of {path}.");

        var created = false;
        if (!_byVolume.TryGetValue(volume, out var snapshot))
        {
            snapshot = Create(volume);
            _byVolume[volume] = snapshot;
            created = true;
        }
        // The path below the root is joined to the snapshot device: "C:\Data\a.txt" becomes the
        // device path followed by \Data\a.txt.
        return (Path.Join(snapshot.Device, full[volume.Length..]), created);
    }

    /// <summary>Deletes this run's snapshots and takes them off the list.</summary>
    public void Dispose()
    {
        if (_byVolume.Count == 0) return;
        var ours = _byVolume.Values.Select(s => s.Id).ToList();
        // Cleared first, so a second Dispose finds nothing to do.
        _byVolume.Clear();
        // Snapshots that would not delete stay listed for the next start's clean-up.
        var kept = ours.Where(id => !TryDelete(id)).ToList();
        try
        {
            var listed = File.Exists(_listFile) ? File.ReadAllLines(_listFile) : [];
            // Lines from other runs are kept. This run's ids are dropped (matched without case),
            // and only the ones that failed to delete are added back.
            File.WriteAllLines(_listFile, listed.Where(id => !ours.Contains(id, StringComparer.OrdinalIgnoreCase)).Concat(kept));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The next start's clean-up goes through the list again.
        }
    }

    /// <summary>Deletes every snapshot the list names and empties it. Never throws.</summary>
    public static void CleanUpLeftovers(string listFile)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            if (!File.Exists(listFile)) return;
            // Blank lines are skipped and ids are trimmed before deleting.
            var left = File.ReadAllLines(listFile).Where(id => id.Trim().Length > 0)
                .Where(id => !TryDelete(id.Trim())).ToList();
            File.WriteAllLines(listFile, left);
        }
        catch (Exception)
        {
            // Nothing here may stop a start; the list is tried again next time.
        }
    }

    private (string Id, string Device) Create(string volume)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Shadow copies need Windows.");

        using var shadowClass = new ManagementClass(@"\\.\root\cimv2", "Win32_ShadowCopy", null);
        using var input = shadowClass.GetMethodParameters("Create");
        input["Volume"] = volume;
        // A ClientAccessible snapshot is not released when the process ends, which is why each id
        // is listed.
        input["Context"] = "ClientAccessible";
        using var output = shadowClass.InvokeMethod("Create", input, null);
        // Any nonzero ReturnValue is a failure, and the code goes into the message.
        var code = Convert.ToUInt32(output["ReturnValue"]);
        if (code != 0)
            throw new IOException($"The shadow copy of {volume} failed (VSS code {code}).");

        var id = (string)output["ShadowID"];
        try
        {
            // The id is listed before its device is looked up, so a crash from here on still
            // leaves it to clean up.
            File.AppendAllLines(_listFile, [id]);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A snapshot nobody lists would outlive a crash unseen.
            TryDelete(id);
            throw;
        }

        using var searcher = new ManagementObjectSearcher(@"\\.\root\cimv2",
            $"SELECT DeviceObject FROM Win32_ShadowCopy WHERE ID='{id}'");
        foreach (ManagementObject found in searcher.Get())
            using (found)
                return (id, (string)found["DeviceObject"]);

        // Reached only when the search returns nothing. The id stays listed, and a later clean-up
        // drops the line because TryDelete finds nothing and reports it gone.
        TryDelete(id);
        throw new IOException($"The shadow copy of {volume} cannot be found.");
    }

    /// <summary>Deletes one snapshot; true when it is gone.</summary>
    private static bool TryDelete(string id)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            using var searcher = new ManagementObjectSearcher(@"\\.\root\cimv2",
                $"SELECT * FROM Win32_ShadowCopy WHERE ID='{id.Replace("'", "")}'");
            foreach (ManagementObject found in searcher.Get())
                using (found)
                    found.Delete();
            // Also true when no snapshot has the id, so stale list lines are dropped.
            return true;
        }
        catch (Exception e) when (e is ManagementException or System.Runtime.InteropServices.COMException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
