namespace SelvaFen.Core.Model;

/// <summary>How a run ended (or that it still runs). Stored by name in the history and
/// sent by name over the pipes.</summary>
public enum RunStatus { None, Running, Success, Warning, Failed, Cancelled, Skipped }

/// <summary>How serious a logged event is, in ascending order.</summary>
public enum EventLevel { Info, Note, Warning, Error }

/// <summary>
/// Whether a run copies every file or only what changed since an earlier backup.
/// </summary>
public enum BackupType { Full, Incremental }

/// <summary>What a run did with one file of the backup.</summary>
public enum FileAction { New, Updated, Deleted, Removed }

/// <summary>Whether copies are read back after the copy: not at all, by size and time, or
/// by content.</summary>
public enum VerifyMode { None, Quick, Full }

/// <summary>What to do with cloud-only files: leave them out, or pin them so their bytes
/// are there to back up.</summary>
public enum CloudFilePolicy { Skip, Include }

/// <summary>When a run's summary is e-mailed.</summary>
public enum EmailWhen { Never, Always, Problems, Failures }

/// <summary>
/// How a task's runs are scheduled: only by hand, on set weekdays, in a set week of the month, or
/// at a fixed interval.
/// </summary>
public enum ScheduleKind { Manual, Weekly, Monthly, Interval }

/// <summary>Which week of the month a monthly schedule runs in.</summary>
public enum MonthWeek { First, Second, Third, Fourth, Last }

/// <summary>The steps a task can take before or after its backup; the last four are power
/// steps.</summary>
public enum TaskActionKind { RunProgram, StopService, StartService, CloseProgram, Shutdown, Restart, Sleep, Hibernate }

/// <summary>The stages of a run, as the progress reports them.</summary>
public enum BackupPhase
{
    Scanning, Scanned, Comparing, Awaiting, Copying, Verifying, RotatingVerify, Retrying, Cleanup,
    SavingConfig, WaitingDestination, ActionsBefore, ActionsAfter, Completed,
}

/// <summary>The window's theme; System follows Windows.</summary>
public enum AppTheme { System, Light, Dark }

/// <summary>The window's accent colour; Default follows Windows.</summary>
public enum AppAccent { Default, Blue, Teal, Green, Purple, Pink, Red, Orange, Slate }

/// <summary>How the mail server connection is secured; Auto lets the port decide.</summary>
public enum SmtpSecurity { Auto, SslOnConnect, StartTls, None }
