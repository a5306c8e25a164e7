/*
 * Round-trips configuration through export files of two kinds: a full export of tasks, settings
 * and run history, written with a password, and a single-task export written with none. Each test
 * writes a file and checks its manifest, which is read without any password. It then either reads
 * the full file and applies it over changed stores, or imports the task beside the one already
 * there. Asking for the wrong kind of file raises ConfigFileException with OtherKind set, while a
 * file that is not a zip raises it with OtherKind clear.
 */
using SelvaFen.Core.Model;
using SelvaFen.Core.Storage;

namespace SelvaFen.Tests;

public class ConfigTransferTests
{
    [Fact]
    public void AFullExportBringsBackTasksSettingsAndHistory()
    {
        using var dir = new TempFolder();
        var paths = new SelvaFenPaths(dir.Combine("data"));
        var db = new SelvaFenDatabase(paths.Database);
        var task = new BackupTask { Name = "Docs", Sources = [dir.Path], Destination = dir.Combine("backup") };
        var settings = new AppSettings { Theme = AppTheme.Dark, HistoryDays = 30 };
        // One recorded run gives the export a history to carry, so the manifest can report History
        // and Apply has a run to restore.
        HistoryTests.Record(db, task, DateTime.UtcNow, RunStatus.Success);
        var file = dir.Combine("all" + ConfigTransfer.Extension);

        ConfigTransfer.Export(file, [task], settings, db, "secret", "1.2.3");
        var manifest = ConfigTransfer.ReadManifest(file);
        // The manifest counts one task and shows secrets and history included; TaskName stays null
        // because it is filled only for single-task files.
        Assert.Equal((1, true, true, null), (manifest.Tasks, manifest.Secrets, manifest.History, manifest.TaskName));
        Assert.Throws<WrongPasswordException>(() => ConfigTransfer.Read(file, "guess", DateTime.UtcNow));
        Assert.True(Assert.Throws<ConfigFileException>(() => ConfigTransfer.ReadTaskManifest(file)).OtherKind);
        File.WriteAllText(dir.Combine("notes.selvafen"), "not a zip");
        Assert.False(Assert.Throws<ConfigFileException>(() => ConfigTransfer.ReadManifest(dir.Combine("notes.selvafen"))).OtherKind);

        var config = ConfigTransfer.Read(file, "secret", DateTime.UtcNow);
        // The stores and the log are changed after reading so that Apply has something to
        // overwrite: a different task, default settings and no runs.
        new TaskStore(paths.Tasks).Save([new BackupTask { Name = "Other" }]);
        new SettingsStore(paths.Settings).Save(new AppSettings());
        db.DeleteRuns(null, onlyProblems: false);

        // Apply replaces the task list rather than merging it, puts back the theme and history
        // days, and restores the one run. The replaced tasks.json is kept in SafetyFolder, which
        // is why "Other" is found there.
        var result = ConfigTransfer.Apply(file, config, includeHistory: true, paths, db)!;
        Assert.Equal((task.Id, "Docs"), new TaskStore(paths.Tasks).Load().Select(t => (t.Id, t.Name)).Single());
        Assert.Equal((AppTheme.Dark, 30), (new SettingsStore(paths.Settings).Load().Theme, new SettingsStore(paths.Settings).Load().HistoryDays));
        Assert.Equal(1, new HistoryReader(db).CountRuns(null));
        Assert.Contains("Other", File.ReadAllText(Path.Combine(result.SafetyFolder, "tasks.json")));
        Assert.Empty(result.MissingPaths);
    }

    [Fact]
    public void AnExportedTaskComesBackAsANewTask()
    {
        using var dir = new TempFolder();
        var task = new BackupTask { Name = "Docs", Sources = [dir.Combine("gone")], Destination = dir.Path, AllowMassDeletionOnce = true };
        var file = dir.Combine("docs" + ConfigTransfer.TaskExtension);

        // Exported with a null password, so the manifest shows no secrets.
        ConfigTransfer.ExportTask(file, task, null, "1.2.3");
        var manifest = ConfigTransfer.ReadTaskManifest(file);
        Assert.Equal(("Docs", 1, false), (manifest.TaskName, manifest.Tasks, manifest.Secrets));
        Assert.True(Assert.Throws<ConfigFileException>(() => ConfigTransfer.ReadManifest(file)).OtherKind);

        // Importing next to the original task gives a fresh Id and a name numbered to avoid the
        // clash. It also clears the one-time mass deletion allowance and lists the source folder
        // that does not exist.
        var imported = ConfigTransfer.ReadTask(file, null, DateTime.UtcNow, [task]);
        Assert.NotEqual(task.Id, imported.Task.Id);
        Assert.Equal(("Docs (2)", false, false), (imported.Task.Name, imported.Task.AllowMassDeletionOnce, imported.NetworkPasswordMissing));
        Assert.Equal([dir.Combine("gone")], imported.MissingPaths);
    }
}
