namespace SelvaFen.Core.Model;

/// <summary>
/// One step of a job's task pipeline: after the run (or on failure/after success, per StopOnFailure
/// and OnlyIfSucceeded — sequential only on purpose, so a task never reads a half-written backup)
/// start or stop one service, start one program, close one program, or put the machine to sleep,
/// shut it down, restart it or log off.
/// </summary>
public sealed class TaskAction
{
    public const int DefaultProgramMinutes = 30;
    public const int DefaultServiceMinutes = 2;
    public const int DefaultCloseMinutes = 1;
    /// <summary>
    /// One day. Timeout() clamps any stored value into 1 to 1440 minutes.
    /// </summary>
    public const int MaxMinutes = 1440;

    public TaskActionKind Kind { get; set; }

    public string Target { get; set; } = "";

    public string Arguments { get; set; } = "";

    /// <summary>
    /// This is the program default for every kind; DefaultMinutes gives the value that fits a
    /// service or close step.
    /// </summary>
    public int TimeoutMinutes { get; set; } = DefaultProgramMinutes;

    /// <summary>
    /// Closing an unsaved editor with "save changes" is the surprise this toggle waits for:
    /// off, the close is attempted gently and a dirty window simply stays open.
    /// </summary>
    public bool Force { get; set; }

    public bool StopOnFailure { get; set; }

    public bool OnlyIfSucceeded { get; set; }

    public bool IsPower => IsPowerKind(Kind);

    public static bool IsPowerKind(TaskActionKind kind) => kind is TaskActionKind.Sleep or TaskActionKind.Shutdown
        or TaskActionKind.Restart or TaskActionKind.Hibernate;

    public static int DefaultMinutes(TaskActionKind kind) => kind switch
    {
        TaskActionKind.StartService or TaskActionKind.StopService => DefaultServiceMinutes,
        TaskActionKind.CloseProgram => DefaultCloseMinutes,
        _ => DefaultProgramMinutes,
    };

    /// <summary>
    /// A stored 0 or a negative value becomes 1 minute, and 5000 becomes 1440, so an edited config
    /// can neither skip the wait nor make it unbounded.
    /// </summary>
    public TimeSpan Timeout() => TimeSpan.FromMinutes(Math.Clamp(TimeoutMinutes, 1, MaxMinutes));

    /// <summary>
    /// Warning counts as succeeded here. Failed, Cancelled, Skipped, None and Running all stop an
    /// OnlyIfSucceeded step.
    /// </summary>
    public bool RunsAfter(RunStatus status) => !OnlyIfSucceeded
        || status is RunStatus.Success or RunStatus.Warning;
}
