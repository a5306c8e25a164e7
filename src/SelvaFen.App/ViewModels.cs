using System.ComponentModel;
using SelvaFen.App.Resources;
using SelvaFen.Core.Engine;
using SelvaFen.Core.Model;
using SelvaFen.Core.Reporting;
using SelvaFen.Core.Running;
using SelvaFen.Core.Scheduling;
using SelvaFen.Core.Storage;

namespace SelvaFen.App;

/// <summary>One task's ongoing measurement.</summary>
internal sealed class Measurement(CancellationTokenSource cancel)
{
    public CancellationTokenSource Cancel { get; } = cancel;
    public SourceMeasureProgress? Progress { get; set; }
}

/// <summary>One backup task in the overview list.</summary>
internal sealed class TaskRow(
    BackupTask task,
    RunSummary? last,
    SourceSize? size,
    Measurement? measuring,
    OverdueTask? overdue = null) : INotifyPropertyChanged
{
    public BackupTask Task { get; } = task;
    public event PropertyChangedEventHandler? PropertyChanged;
    public string Name => Task.Name;
    public string TypeText => Format.Kind(Task);

    /// <summary>Every destination, one per line; an extra destination without a path is left out, a switched-off one is marked.</summary>
    public string Destination => string.Join("\n", Task.Destinations
        .Select((d, i) => (d, i))
        .Where(x => x.i == 0 || !string.IsNullOrWhiteSpace(x.d.Path))
        .Select(x => x.d.Path + (x.i == 0 || x.d.Enabled ? "" : " " + Strings.Tasks_SecondOff)));

    /// <summary>-1 means unknown. Sorts the size column.</summary>
    public long SourceBytes => size?.Bytes ?? -1;

    /// <summary>Refreshes the size column while the measurement runs, so it counts up instead of sitting still.</summary>
    public void SizeChanged()
    {
        PropertyChanged?.Invoke(this, new(nameof(SizeText)));
        PropertyChanged?.Invoke(this, new(nameof(SizeTooltip)));
    }

    public string SizeText => measuring is not null
        ? (measuring.Progress is { } progress ? Format.Bytes(progress.Bytes) + "…" : Strings.Tasks_Measuring)
        : size is not null ? Format.Bytes(size.Bytes) : "—";

    /// <summary>File count while measuring, otherwise the count and time of the last measurement.</summary>
    public string SizeTooltip
    {
        get
        {
            if (measuring is not null)
            {
                var counted = measuring.Progress?.Files ?? 0;
                return string.Format(Strings.Tasks_MeasuringTooltip, counted.ToString("N0"));
            }
            return size is not null
                ? string.Format(Strings.Tasks_SizeTooltip, size.Files.ToString("N0"), Format.LocalTime(size.MeasuredUtc))
                : Strings.Tasks_SizeUnknown;
        }
    }

    public string LastRunText => overdue is not null
        ? string.Format(SelvaFen.Core.Resources.Texts.Overdue_Text, overdue.Days)
        : last is not null ? Format.LocalTime(last.StartedUtc) : Strings.Tasks_NeverRun;

    /// <summary>Shown when the line above reports days instead of the time.</summary>
    public string? LastRunTooltip => overdue is not null
        ? (last is not null ? Format.LocalTime(last.StartedUtc) : Strings.Tasks_NeverRun)
        : null;

    public bool IsOverdue => overdue is not null;
    public DateTime LastRunSort => last?.StartedUtc ?? DateTime.MinValue;

    public DateTime? NextRun { get; } = task.Enabled ? ScheduleCalculator.NextAfter(task.Schedule, DateTime.Now) : null;
    public string NextRunText => Task.Enabled
        ? (NextRun is { } next ? Format.LocalTime(next.ToUniversalTime()) : Task.Schedule.Kind == ScheduleKind.Manual ? Strings.Tasks_Manual : "—")
        : "—";

    /// <summary>Tasks without a next run sort after every scheduled time.</summary>
    public DateTime NextRunSort => NextRun ?? DateTime.MaxValue;

    public bool HasStatus => last is not null;
    public string StatusText => last is not null ? Format.Status(last.Status) : "";
    public System.Windows.Media.Brush? StatusBrush => last is not null ? Format.StatusBrush(last.Status) : null;

    public bool IsDisabled => !Task.Enabled;

    /// <summary>The whole row as one line of text.</summary>
    public override string ToString() =>
        $"{Name}{(IsDisabled ? ", " + Strings.Tasks_Disabled : "")}, {TypeText}, {SizeText}, {NextRunText}, {LastRunText} {StatusText}".TrimEnd();
}

/// <summary>One run of any task; a task's history and the log share it.</summary>
internal sealed class RunRow(RunSummary run, IReadOnlyList<RunTarget>? targets = null)
{
    public RunSummary Run { get; } = run;

    /// <summary>Per-target figures of a run with more than one destination; null otherwise.</summary>
    public string? TargetsTooltip { get; } = targets is not null && targets.Count > 1
        ? string.Join(Environment.NewLine, targets.Select(t =>
        {
            var tip = string.Format(Strings.Log_TargetTip, t.Index + 1, t.Shown, Format.Count(t.FilesCopied), Format.Bytes(t.BytesCopied));
            var trouble = t.FilesFailed + t.FilesMismatch;
            if (trouble > 0) tip += string.Format(Strings.Log_TargetTipErrors, Format.Count(trouble));
            return t.Status == RunStatus.Success ? tip : tip + string.Format(Strings.Log_TargetTipStatus, Format.Status(t.Status));
        }))
        : null;

    public string StatusText => Format.Status(Run.Status);
    public System.Windows.Media.Brush StatusBrush => Format.StatusBrush(Run.Status);
    public string StartedText => Format.LocalTime(Run.StartedUtc);
    public string TaskName => Run.Simulated ? string.Format(Strings.Log_SimulatedName, Run.TaskName)
        : Run.Verification ? string.Format(SelvaFen.Core.Resources.Texts.Report_VerificationName, Run.TaskName)
        : Run.TaskName;
    public string DurationText => Format.Duration(Run.Duration);
    public string CopiedText => Run.TotalFilesCopied.ToString("N0");
    public string SizeText => Format.Bytes(Run.TotalBytesCopied);
    public string ErrorsText => Run.TotalErrors != 0 ? Run.TotalErrors.ToString("N0") : "";

    /// <summary>Raw values for sorting, since the display strings do not order.</summary>
    public DateTime StartedUtc => Run.StartedUtc;
    public long FilesCopied => Run.TotalFilesCopied;
    public long BytesCopied => Run.TotalBytesCopied;
    public long Errors => Run.TotalErrors;

    /// <summary>The row as one line of text.</summary>
    public override string ToString() => $"{StatusText}, {StartedText}, {TaskName}";
}

/// <summary>One target of a run, for the picker that lands on one target's events.</summary>
internal sealed class TargetItem(RunTarget target)
{
    public RunTarget Target { get; } = target;
    public override string ToString() => string.Format(Strings.Log_TargetItem, Target.Index + 1, Format.Status(Target.Status), Target.Shown);
}

/// <summary>One log entry; plain text.</summary>
internal sealed class EventRow(RunEvent e)
{
    public string TimeText => Format.LocalTimeWithSeconds(e.TimeUtc);
    public string LevelText => Format.Level(e.Level);
    public System.Windows.Media.Brush LevelBrush => Format.LevelBrush(e.Level);
    public string Message => Format.EventMessage(e.Code, e.Detail);
    public string? Path => e.Path;
    public bool HasPath => !string.IsNullOrEmpty(e.Path);
    public string? FullPath => e.Path is { } p && System.IO.Path.IsPathFullyQualified(p) ? p : null;
    public string? Detail => TextFormat.ShowsDetail(e.Code) ? e.Detail : null;
    public bool HasDetail => !string.IsNullOrEmpty(Detail);

    /// <summary>The entry as one line of text.</summary>
    public override string ToString() => $"{TimeText} {LevelText}: {Message} {Path}".TrimEnd();
}

/// <summary>One file entry of a run.</summary>
internal sealed class FileRow(RunFileEntry f)
{
    public FileAction Action => f.Action;
    public int Target => f.Target;
    public string ActionText => Format.Action(f.Action);
    public string Path => f.RelativePath;
    public string SizeText => Format.Bytes(f.Size);
    public long Size => f.Size;
    public string VerifiedText => f.Verified ? "✓" : "";

    /// <summary>The entry as one line of text, in column order.</summary>
    public override string ToString() => $"{ActionText}, {Path}, {SizeText}";
}
