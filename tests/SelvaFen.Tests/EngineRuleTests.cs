/*
 * Checks three rule sets the engine rests on. The first is which exclusion rule, given by its
 * index in the list, matches a file or folder under a source root. The others are how version
 * folder names are written, parsed and numbered, and how exceptions map to error codes. The
 * exclusion checks build one ExclusionRules from eleven masks and call FileRule or FolderRule with
 * the source root and a full path. They get back the index of the rule that matched, or a negative
 * number when none did.
 */
using System.ComponentModel;
using SelvaFen.Core.Engine;

namespace SelvaFen.Tests;

/// <summary>The rules the engine's scan, copy and version folders rest on.</summary>
public class EngineRuleTests
{
    [Fact]
    public void ExclusionRulesLeaveOutWhatEachKindOfRuleNames()
    {
        var src = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "sf-src"));
        string P(params string[] parts) => Path.Combine([src, .. parts]);
        var sep = Path.DirectorySeparatorChar;
        // Index order matters. Rules 0 to 3 are names and masks, 4 is blank and 5 is a folder.
        // Rule 6 is a file, 7 a pattern inside a path, 8 a ** path ending in a separator, 9 a bare
        // folder name and 10 a relative path.
        List<string> masks =
        [
            "Thumbs.db", "~$*", "*.tmp", ".~lock.*#", "",
            ExclusionRules.ForFolder(P("Cache")),
            ExclusionRules.ForFile(P("Docs", "secret.txt")),
            P("Logs", "*.log"),
            $"{src}{sep}**{sep}bin\\",
            "obj\\",
            @"Build\Out",
        ];
        var rules = new ExclusionRules(masks);

        Assert.Equal(ExclusionKind.FileName, ExclusionRules.KindOf("*.tmp"));
        // A relative path with no root is still classed as FileName, while a rooted path
        // containing a wildcard counts as File.
        Assert.Equal(ExclusionKind.FileName, ExclusionRules.KindOf(@"Build\Out"));
        Assert.Equal(ExclusionKind.Folder, ExclusionRules.KindOf(masks[5]));
        Assert.Equal(ExclusionKind.File, ExclusionRules.KindOf(masks[6]));
        Assert.Equal(ExclusionKind.File, ExclusionRules.KindOf(@"C:\Data\*.log"));

        // Names and masks, at any depth, files and folders alike (the blank rule keeps its place).
        Assert.Equal(0, rules.FileRule(src, P("a", "b", "THUMBS.DB")));
        Assert.Equal(1, rules.FileRule(src, P("~$report.docx")));
        Assert.Equal(2, rules.FileRule(src, P("x", "data.tmp")));
        // A name mask matches folders too, as *.tmp does here.
        Assert.Equal(2, rules.FolderRule(src, P("x", "unpacked.tmp")));
        Assert.Equal(3, rules.FileRule(src, P(".~lock.notes.odt#")));
        // A mask must match the whole name: data.tmp.txt does not end in .tmp.
        Assert.Equal(-1, rules.FileRule(src, P("x", "data.tmp.txt")));
        Assert.True(rules.FileRule(src, P("report.docx")) < 0);

        // A folder path: that folder only, not a file of that name nor a namesake elsewhere.
        Assert.Equal(5, rules.FolderRule(src, P("cache")));
        Assert.True(rules.FileRule(src, P("Cache")) < 0);
        Assert.True(rules.FolderRule(src, P("Other", "Cache")) < 0);

        // A file path: that one file.
        Assert.True(rules.FileRule(src, P("Docs", "secret.txt")) >= 0);
        Assert.True(rules.FileRule(src, P("Docs", "Sub", "secret.txt")) < 0);

        // A pattern in a path: files in that one folder, not deeper, not folders.
        Assert.Equal(7, rules.FileRule(src, P("Logs", "today.log")));
        Assert.True(rules.FileRule(src, P("Logs", "old", "today.log")) < 0);
        Assert.True(rules.FolderRule(src, P("Logs", "archive.log")) < 0);

        // ** reaches any depth, none included; a name ending in \ means folders only.
        Assert.Equal(8, rules.FolderRule(src, P("bin")));
        Assert.Equal(8, rules.FolderRule(src, P("a", "b", "c", "bin")));
        Assert.True(rules.FileRule(src, P("a", "bin")) < 0);
        // A trailing backslash on a bare name makes obj a folder-only rule at any depth.
        Assert.Equal(9, rules.FolderRule(src, P("a", "obj")));
        Assert.True(rules.FileRule(src, P("a", "obj")) < 0);

        // A relative path counts from each source's root.
        Assert.Equal(10, rules.FolderRule(src, P("Build", "Out")));
        Assert.True(rules.FolderRule(src, P("x", "Build", "Out")) < 0);
    }

    [Fact]
    public void VersionFolderNamesReadBackInOrder()
    {
        var stamp = new DateTime(2025, 3, 1, 21, 0, 5, DateTimeKind.Local);
        Assert.Equal("2025-03-01 21.00.05", VersionStore.FolderName(stamp));

        // A numbered name reads back as the same stamp and number. Without a number the count is 1
        // and the stamp comes back as local time.
        Assert.True(VersionStore.TryParseFolderName(VersionStore.FolderName(stamp, 3), out var read, out var same));
        Assert.Equal((stamp, 3), (read, same));
        Assert.True(VersionStore.TryParseFolderName("2025-03-01 21.00.05", out read, out same));
        Assert.Equal((stamp, 1, DateTimeKind.Local), (read, same, read.Kind));

        // Rejected names: an explicit (1), a count that is not a number, month 13, a name that is
        // no stamp, and a count not set off by a space.
        foreach (var name in new[] { "2025-03-01 21.00.05 (1)", "2025-03-01 21.00.05 (x)", "2025-13-01 21.00.05", "Old copies", "2025-03-01 21.00.05(2)" })
            Assert.False(VersionStore.TryParseFolderName(name, out _, out _), name);

        // A second run within the same second gets the next number, which sorts after the first.
        using var dir = new TempFolder();
        // NewFolderName looks at what already exists in the folder. The first name is the bare
        // stamp, and once that folder is created the next one gets (2).
        var first = VersionStore.NewFolderName(dir.Path, stamp);
        Directory.CreateDirectory(dir.Combine(first));
        var second = VersionStore.NewFolderName(dir.Path, stamp);
        Assert.Equal("2025-03-01 21.00.05 (2)", second);
        var later = VersionStore.FolderName(stamp.AddSeconds(1));
        // Ordering by the parsed stamp, then by the number, restores creation order.
        var sorted = new[] { later, second, first }
            .Select(n => VersionStore.TryParseFolderName(n, out var s, out var k) ? (n, s, k) : default)
            .OrderBy(x => x.s).ThenBy(x => x.k).Select(x => x.n);
        Assert.Equal([first, second, later], sorted);
    }

    [Fact]
    public void ErrorsAreClassifiedByTypeThenByWindowsCode()
    {
        // Types are checked first. IOExceptions are then told apart by the HResult they carry,
        // Win32Exceptions by their native code, and anything else becomes UnexpectedError.
        Assert.Equal("AccessDenied", ErrorClassifier.Classify(new UnauthorizedAccessException()));
        Assert.Equal("NotFound", ErrorClassifier.Classify(new FileNotFoundException()));
        Assert.Equal("PathTooLong", ErrorClassifier.Classify(new PathTooLongException()));
        Assert.Equal("DiskFull", ErrorClassifier.Classify(new IOException("full", unchecked((int)0x80070070))));
        Assert.Equal("FileInUse", ErrorClassifier.Classify(new IOException("in use", unchecked((int)0x80070020))));
        Assert.Equal("ReadError", ErrorClassifier.Classify(new IOException("crc", unchecked((int)0x80070017))));
        Assert.Equal("NetworkPathNotFound", ErrorClassifier.Classify(new Win32Exception(53)));
        Assert.Equal("NetworkCredentialsRejected", ErrorClassifier.Classify(new Win32Exception(1326)));
        Assert.Equal("NetworkError", ErrorClassifier.Classify(new IOException("gone", unchecked((int)0x80070040))));
        Assert.Equal("UnexpectedError", ErrorClassifier.Classify(new InvalidOperationException()));

        // DiskFull counts as fatal, AccessDenied does not.
        Assert.True(ErrorClassifier.IsFatal("DiskFull"));
        Assert.False(ErrorClassifier.IsFatal("AccessDenied"));
    }
}
