using SelvaFen.Core.Engine;

namespace SelvaFen.Tests;

public class RotationDiskTests
{
    [Fact]
    public void ADamagedDiskNoteIsToldApartFromAMissingOne()
    {
        using var dir = new TempFolder();
        var folder = dir.Combine("Backup");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "SelvaFen-Disk.json"), "{ damaged");
        Assert.Equal((null, true), RotationDisks.Read(folder));
    }
}
