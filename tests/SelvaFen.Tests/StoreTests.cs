using System.Text.Json;
using SelvaFen.Core.Engine;
using SelvaFen.Core.Model;
using SelvaFen.Core.Storage;

namespace SelvaFen.Tests;

public class StoreTests
{
    [Fact]
    public void TaskListIsSavedAndLoadedBack()
    {
        using var dir = new TempFolder();
        var paths = new SelvaFenPaths(dir.Path);
        var task = new BackupTask
        {
            Name = "Documents",
            Sources = [@"C:\Users\Ana\Documents", @"D:\Work\Documents"],
            Type = BackupType.Incremental,
            Verify = VerifyMode.Quick,
            Schedule = new BackupSchedule
            {
                Kind = ScheduleKind.Monthly, MonthlyWeek = MonthWeek.Last, MonthlyDay = DayOfWeek.Friday,
                Times = [new TimeOnly(21, 30)],
            },
            ActionsBefore = [new TaskAction { Kind = TaskActionKind.StopService, Target = "MSSQLSERVER" }],
            ActionsAfter = [new TaskAction { Kind = TaskActionKind.Hibernate }],
        };
        task.Destination = @"E:\Backup";
        task.DestinationAt(1).Path = @"\\nas\backup";
        task.Destinations[1].Optional = true;

        new TaskStore(paths.Tasks).Save([task]);
        var loaded = Assert.Single(new TaskStore(paths.Tasks).Load());

        Assert.Equal(JsonSerializer.Serialize(task), JsonSerializer.Serialize(loaded));
        Assert.Equal(["Documents", "Documents (2)"], loaded.SourceFolders.Select(f => f.Folder));
        Assert.Equal(loaded.SourceFolders.Select(f => f.Folder), MirrorFolders.NamesFor(loaded));
        var json = File.ReadAllText(paths.Tasks);
        foreach (var name in new[] { "\"Monthly\"", "\"Last\"", "\"Hibernate\"", "\"StopService\"", "\"Problems\"", "\"Include\"" })
            Assert.Contains(name, json);
        Assert.Equal(TaskActionKind.Hibernate, loaded.PowerAction()?.Kind);
    }

    [Fact]
    public void MirrorFoldersFollowTheLayoutAndStayPut()
    {
        var task = new BackupTask { Sources = [@"C:\Data\Photos"] };
        MirrorFolders.Assign(task);
        Assert.Equal(["Photos"], MirrorFolders.NamesFor(task));

        // A source added in front does not take the folder of the one already there.
        task.Sources.Insert(0, @"E:\Photos");
        MirrorFolders.Assign(task);
        Assert.Equal(["Photos (2)", "Photos"], MirrorFolders.NamesFor(task));

        task.FullSourcePaths = true;
        Assert.Equal([@"E\Photos", @"C\Data\Photos"], MirrorFolders.NamesFor(task));
        task.OmitPathRoot = true;
        task.Sources.Add(@"\\nas\share\Scans");
        Assert.Equal(["Photos (3)", @"Data\Photos", "Scans"], MirrorFolders.NamesFor(task));

        Assert.Equal(@"Data\Photos", MirrorFolders.Owner(@"Data\Photos\2024\a.jpg", ["Data", @"Data\Photos"]));
        Assert.Null(MirrorFolders.Owner(@"Data2\a.jpg", ["Data"]));
    }

    [Fact]
    public void SettingsAreKeptAndADamagedFileFallsBackToItsCopy()
    {
        using var dir = new TempFolder();
        var store = new SettingsStore(new SelvaFenPaths(dir.Path).Settings);
        var settings = new AppSettings
        {
            Theme = AppTheme.Dark, Accent = AppAccent.Teal, Language = "en", HistoryDays = 90,
            Email = new EmailSettings
            {
                Enabled = true, Host = "mail.example.com", Port = 465, Security = SmtpSecurity.SslOnConnect,
                From = "backup@example.com", To = "ana@example.com; ion@example.com",
                WeeklyDigest = true, WeeklyDigestDay = DayOfWeek.Sunday, WeeklyDigestTime = new TimeOnly(19, 0),
            },
        };
        store.Save(settings);
        var loaded = store.Load();
        Assert.Equal(JsonSerializer.Serialize(settings), JsonSerializer.Serialize(loaded));
        Assert.Contains("\"SslOnConnect\"", File.ReadAllText(store.Path));

        settings.Accent = AppAccent.Red;
        store.Save(settings);                       // the first version becomes settings.json.bak
        File.WriteAllText(store.Path, "{ damaged");
        Assert.Equal(AppAccent.Teal, store.Load().Accent);
    }
}
