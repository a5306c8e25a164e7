using SelvaFen.Core.Model;
using SelvaFen.Core.Running;
using SelvaFen.Core.Storage;

namespace SelvaFen.Tests;

/// <summary>A task backing up the folder Docs to the folder backup, with its own data folder, run as the
/// program runs it.</summary>
internal sealed class BackupSetup : IDisposable
{
    public readonly TempFolder Dir = new();
    public readonly SelvaFenPaths Paths;
    /// <summary>
    /// Each access builds a new database object over the same file.
    /// </summary>
    public SelvaFenDatabase Database => new(Paths.Database);
    public readonly BackupTask Task;
    public string Source => Dir.Combine("Docs");
    public string Dest => Dir.Combine("backup");

    public BackupSetup()
    {
        Paths = new SelvaFenPaths(Dir.Combine("data"));
        Directory.CreateDirectory(Paths.Folder);
        Directory.CreateDirectory(Source);
        Task = new BackupTask { Name = "Docs", Sources = [Source], Type = BackupType.Incremental };
        Task.Destination = Dest;
    }

    public string Write(string relative, string text, int minutesAgo = 60)
    {
        var path = Path.Combine(Source, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        // The default of 60 minutes ago differs from a later write with minutesAgo: 1, so the
        // second write reads as a change.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-minutesAgo));
        return path;
    }

    /// <summary>The copy in the backup, by its path below the source folder.</summary>
    public string Copy(params string[] parts) => Path.Combine([Dest, "SelvaFen-Current", "Docs", .. parts]);

    /// <summary>Overwrites a copy in the backup with other bytes of the same length and time.</summary>
    public void Damage(string name)
    {
        var time = File.GetLastWriteTimeUtc(Copy(name));
        File.WriteAllText(Copy(name), File.ReadAllText(Copy(name)).ToUpperInvariant());
        File.SetLastWriteTimeUtc(Copy(name), time);
    }

    public HistoryReader History => new(Database);

    /// <summary>Runs the task as the program starts it and returns the run's record.</summary>
    public async Task<RunSummary> RunAsync(bool simulate = false, bool verify = false, bool cancel = false,
        IPowerControl? power = null)
    {
        var runner = new BackupRunner(Paths) { Power = power ?? new WindowsPowerControl() };
        // Saved before every run, because the runner loads tasks from the store; edits to Task
        // between runs reach it this way.
        runner.TaskStore.Save([Task]);
        Assert.Equal(StartResult.Started, runner.Start(Task.Id, forceFull: false, simulate, verify));
        // Cancel comes straight after Start, so the run may stop at any point.
        if (cancel) runner.Cancel();
        await runner.WhenIdle;
        // Single() throws unless exactly one run comes back.
        return History.GetRuns(Task.Id, false, null, 1).Single();
    }

    public List<string> Codes(RunSummary run, int? target = null) =>
        History.GetEvents(run.Id, includeInfo: true, target).Select(e => e.Code).ToList();

    public void Dispose() => Dir.Dispose();
}
