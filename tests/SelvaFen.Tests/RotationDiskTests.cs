using SelvaFen.Core.Engine;

namespace SelvaFen.Tests;

public class RotationDiskTests
{
    [Fact]
    public void ADiskNoteIsWrittenReadBackAndADamagedOneIsToldApart()
    {
        using var dir = new TempFolder();
        var folder = dir.Combine("Backup");
        Assert.Equal((null, false), RotationDisks.Read(folder));

        var note = new DiskFile(Guid.NewGuid(), Guid.NewGuid(), "Blue", "1A2B-3C4D", DateTime.UtcNow, "PC1");
        RotationDisks.Write(folder, note);
        Assert.Equal(note, RotationDisks.Read(folder).File);

        File.WriteAllText(Path.Combine(folder, "SelvaFen-Disk.json"), "{ damaged");
        Assert.Equal((null, true), RotationDisks.Read(folder));

        Assert.Equal(RotationDisks.RecordKey(@"E:\Turns", note.DiskId), RotationDisks.RecordKey(@" E:\Turns\ ", note.DiskId));
        Assert.Contains('|', RotationDisks.RecordKey(@"E:\Turns", note.DiskId));
        if (!OperatingSystem.IsWindows()) Assert.Equal("", RotationDisks.VolumeSerialOf(folder));
    }
}
