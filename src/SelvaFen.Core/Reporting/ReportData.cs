using SelvaFen.Core.Model;
using SelvaFen.Core.Resources;
using SelvaFen.Core.Storage;

namespace SelvaFen.Core.Reporting;

/// <summary>Everything a report or e-mail can say about one run. Loaded once; the builders only read it.</summary>
public sealed record ReportData(
    RunSummary Run,
    BackupTask? Task,
    List<RunEvent> Problems,
    List<RunFileEntry> Files,
    long TotalFiles,
    List<RunTarget> Targets)
{
    /// <summary>How many file rows the report keeps; the rest stays in the history and is counted in <see cref="TotalFiles"/>.</summary>
    public const int FileLimit = 2000;

    /// <summary>Reads the run's events, its first files, the file count and its destinations from the history.</summary>
    public static ReportData Load(HistoryReader history, RunSummary run, BackupTask? task) => new(
        run,
        task,
        history.GetEvents(run.Id, includeInfo: false),
        history.GetFiles(run.Id, limit: FileLimit),
        history.CountFiles(run.Id),
        history.GetTargets(run.Id));

    /// <summary>True when the run had more than one destination, so one line per destination is shown.</summary>
    public bool SeveralTargets => Targets.Count > 1;

    /// <summary>A problem's text, headed by the destination it concerned when there were several.</summary>
    public string Message(RunEvent e)
    {
        // The event text gets the detail only where it has a "{0}" placeholder for it.
        string message = TextFormat.EventMessage(e.Code, e.Detail);
        // Only when there were several destinations is the message headed by one. The stored
        // target index is shown counted from one, so target 0 reads as destination 1. With a
        // single destination the bare message is returned.
        return SeveralTargets && e.Target is { } target
            ? string.Format(Texts.Report_OnTarget, target + 1, message)
            : message;
    }
}
