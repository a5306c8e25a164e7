using SelvaFen.Core.Engine;
using static SelvaFen.Core.Engine.RuleMeaning;

namespace SelvaFen.Tests;

/// <summary>The checks and previews the window asks of Core.</summary>
public class WindowCheckTests
{
    [Fact]
    public void ExplainingARuleSaysWhatItsKindLeavesOut()
    {
        Assert.Null(ExclusionMeaning.Explain("  ", false));
        var cases = new (string Rule, bool Exists, RuleMeaning Meaning, string Part, string Parent)[]
        {
            ("Thumbs.db", false, Name, "Thumbs.db", ""),
            ("~$*", false, NamePrefix, "~$", ""),
            ("*.tmp", false, Extension, ".tmp", ""),
            (".~lock.*#", false, NameMatching, ".~lock.*#", ""),
            (@"obj\", false, FoldersMatching, "obj", ""),
            (@"Build\Out", false, PathInSources, "Out", ""),
            (@"C:\Data\Cache\", false, OneFolder, "", ""),
            (@"C:\Data\Cache", true, OneFolder, "", ""),
            (@"C:\Data\secret.txt", false, OneFile, "", ""),
            (@"C:\Data\tmp*\", false, FoldersPrefix, "tmp", @"C:\Data"),
            (@"C:\Data\*\", false, FoldersAll, "*", @"C:\Data"),
            (@"C:\Data\b?n\", false, FoldersNameIn, "b?n", @"C:\Data"),
            (@"C:\Data\**\bin\", false, FoldersNameDeep, "bin", @"C:\Data"),
            (@"C:\Users\*\AppData\Temp\", false, FoldersMatching, "Temp", ""),
            (@"C:\Logs\old*", false, FilesPrefix, "old", @"C:\Logs"),
            (@"C:\*.bak", false, FilesExtension, ".bak", @"C:\"),
            (@"C:\Data\**\*.log", false, FilesExtensionDeep, ".log", @"C:\Data"),
            (@"C:\Data\v?.txt", false, FilesNameIn, "v?.txt", @"C:\Data"),
            (@"C:\Data\**\~*.docx", false, FilesNameDeep, "~*.docx", @"C:\Data"),
            (@"C:\Data\**\Logs\*.log", false, FilesMatching, "*.log", @"C:\Data"),
        };
        foreach (var (rule, exists, meaning, part, parent) in cases)
        {
            var e = ExclusionMeaning.Explain(rule, exists)!;
            Assert.Equal((rule, meaning, part, parent), (rule, e.Meaning, e.Part, e.Parent));
            Assert.Equal(rule, e.Text);
        }

        // Names apply anywhere; a pattern taking every file leaves its folders behind, empty.
        Assert.True(ExclusionMeaning.Explain("*.tmp", false)!.AnyDepth);
        Assert.False(ExclusionMeaning.Explain(@"Build\Out", false)!.AnyDepth);
        Assert.True(ExclusionMeaning.Explain(@"**\bin\", false)!.AnyDepth);
        Assert.Equal((FilesAll, true), Explained(@"C:\Cache\*"));
        Assert.Equal((FilesAllDeep, true), Explained(@"C:\Cache\**\*"));
        Assert.Equal((FilesExtension, false), Explained(@"C:\Cache\*.log"));
        Assert.Equal(@"Logs\*.log", ExclusionMeaning.Explain(@"C:\Data\**\Logs\*.log", false)!.Deeper);
        Assert.Null(ExclusionMeaning.Explain(@"C:\Data\**\*.log", false)!.Deeper);

        static (RuleMeaning, bool) Explained(string rule) =>
            ExclusionMeaning.Explain(rule, false) is { } e ? (e.Meaning, e.FoldersStayEmpty) : default;
    }

    [Fact]
    public void ExcludingFromTheLogOffersOnlyWhatLiesInsideASource()
    {
        var data = Path.Combine(Path.GetTempPath(), "sf-data");
        var sub = Path.Combine(data, "Sub");
        List<string> sources = [data + Path.DirectorySeparatorChar, sub];

        Assert.Equal(sub, ExclusionPick.SourceOf(sources, Path.Combine(sub, "a.txt")));
        Assert.Equal(sources[0], ExclusionPick.SourceOf(sources, Path.Combine(data.ToUpperInvariant(), "a.txt")));
        Assert.Null(ExclusionPick.SourceOf(sources, data));
        Assert.Null(ExclusionPick.SourceOf(sources, data + "2" + Path.DirectorySeparatorChar + "a.txt"));

        Assert.Equal(Path.Combine(sub, "x"), ExclusionPick.Parent(sources, Path.Combine(sub, "x", "a.txt")));
        Assert.Equal(sub, ExclusionPick.Parent(sources, Path.Combine(sub, "a.txt")));
        Assert.Null(ExclusionPick.Parent(sources, Path.Combine(data, "a.txt")));
    }

    [Fact]
    public async Task CheckingADestinationWritesThereOrSaysWhyNot()
    {
        using var dir = new TempFolder();
        Assert.Equal(new DestinationCheckResult(true, null, null), await DestinationCheck.RunAsync(dir.Path, null, null));
        Assert.Empty(Directory.EnumerateFileSystemEntries(dir.Path));

        var missing = await DestinationCheck.RunAsync(dir.Combine("gone"), null, null);
        Assert.Equal((false, "NotFound"), (missing.Ok, missing.Code));
        Assert.False(string.IsNullOrEmpty(missing.Detail));

        // sysfs takes no new file from anyone, root included: a folder that is really read-only.
        if (OperatingSystem.IsLinux() && Directory.Exists("/sys/kernel"))
        {
            var readOnly = await DestinationCheck.RunAsync("/sys/kernel", null, null);
            Assert.Equal((false, "AccessDenied"), (readOnly.Ok, readOnly.Code));
        }

        Assert.True(DestinationCheck.IsValidPath(dir.Path));
        Assert.False(DestinationCheck.IsValidPath(" "));
        Assert.False(DestinationCheck.IsValidPath(@"Backups\Daily"));
        Assert.True(DestinationCheck.IsNetworkPath(@"\\server\share\Backups"));
        Assert.True(DestinationCheck.IsNetworkPath("//server/share"));
        Assert.False(DestinationCheck.IsNetworkPath(null));
        Assert.False(DestinationCheck.IsNetworkPath(dir.Path));
    }
}
