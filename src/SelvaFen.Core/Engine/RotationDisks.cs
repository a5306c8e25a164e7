using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using SelvaFen.Core.Model;

namespace SelvaFen.Core.Engine;

/// <summary>
/// The identity note a rotation disk carries in its destination folder
/// (<see cref="RotationDisk.FileName"/>): which disk of which task it is, and where it was registered.
/// </summary>
public sealed record DiskFile(Guid DiskId, Guid TaskId, string Name, string VolumeSerial, DateTime RegisteredUtc,
    string Computer);

/// <summary>
/// Tells the disks of a rotating destination apart: the note each one carries, the serial of the
/// volume it is on, and the key its history is kept under.
/// </summary>
public static class RotationDisks
{
    /// <summary>
    /// Read and Write share these options, so the note on disk is indented JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// Gives the root of the volume that holds a path, so a folder on a mounted volume yields that
    /// volume's serial, not the drive letter's.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetVolumePathNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumePathName(string fileName, StringBuilder volumePathName, int length);

    [DllImport("kernel32.dll", EntryPoint = "GetVolumeInformationW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformation(string rootPathName, StringBuilder? volumeName, int volumeNameLength,
        out uint serialNumber, out uint maximumComponentLength, out uint fileSystemFlags,
        StringBuilder? fileSystemName, int fileSystemNameLength);

    /// <summary>
    /// The key one disk of a rotating destination is recorded under: the folder, trimmed and without
    /// trailing separators, then '|' and the disk's id. The '|' is what marks a disk's record.
    /// </summary>
    public static string RecordKey(string destination, Guid diskId) =>
        destination.Trim().TrimEnd('\\', '/') + "|" + diskId;

    /// <summary>
    /// The note in the destination folder: (null, false) when there is none, (null, true) when it
    /// cannot be read as one. Reading the disk itself may throw (IO, access, a bad path).
    /// </summary>
    public static (DiskFile? File, bool Damaged) Read(string destination)
    {
        var path = Path.Combine(destination, RotationDisk.FileName);
        // A missing note is told apart from a broken one. Errors reading the file itself are not
        // caught here.
        if (!File.Exists(path)) return (null, false);
        try
        {
            var file = JsonSerializer.Deserialize<DiskFile>(File.ReadAllText(path), Options);
            // A note that parses to null, or whose disk id is empty, counts as damaged rather than
            // missing.
            return file is not null && file.DiskId != Guid.Empty ? (file, false) : (null, true);
        }
        catch (JsonException)
        {
            return (null, true);
        }
    }

    /// <summary>Writes the note into the destination folder, creating the folder; a note already there is replaced whole.</summary>
    public static void Write(string destination, DiskFile file)
    {
        Directory.CreateDirectory(destination);
        var path = Path.Combine(destination, RotationDisk.FileName);
        // The note is written to a .tmp file and then moved over the old one, so an interrupted
        // write never leaves a half-written note under the real name.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(file, Options));
        File.Move(path + ".tmp", path, overwrite: true);
    }

    /// <summary>The serial of the volume that holds the path, as Windows shows it ("1A2B-3C4D"); "" when unknown.</summary>
    public static string VolumeSerialOf(string destination)
    {
        if (!OperatingSystem.IsWindows()) return "";
        var root = new StringBuilder(1024);
        if (!GetVolumePathName(Path.GetFullPath(destination), root, root.Capacity)
            || !GetVolumeInformation(root.ToString(), null, 0, out var serial, out _, out _, null, 0))
            return "";
        // The high and low 16 bits become four hex digits each: 0x1A2B3C4D becomes "1A2B-3C4D".
        return $"{serial >> 16:X4}-{serial & 0xFFFF:X4}";
    }
}
