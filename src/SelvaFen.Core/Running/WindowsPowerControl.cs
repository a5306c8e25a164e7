using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using SelvaFen.Core.Model;
using SelvaFen.Core.Resources;

namespace SelvaFen.Core.Running;

/// <summary>
/// The power step on Windows. The question goes to the signed-in user's screen through the
/// window program (SelvaFen.exe, beside this one) started with --power-prompt; when that cannot
/// be shown, through a system message box. Nothing is touched until a method is called.
/// </summary>
public sealed class WindowsPowerControl : IPowerControl
{
    /// <summary>How long the user has to keep the computer on.</summary>
    private const int PromptSeconds = 60;

    private const string AppExe = "SelvaFen.exe";

    /// <summary>
    /// CancellationToken.None makes the work always start. Confirm then turns a cancelled token
    /// into a decision rather than a cancelled task that would throw when awaited.
    /// </summary>
    public Task<PowerDecision> ConfirmAsync(TaskActionKind kind, string taskName, AppSettings settings, CancellationToken ct) =>
        Task.Run(() => Confirm(kind, taskName, settings, ct), CancellationToken.None);

    private static PowerDecision Confirm(TaskActionKind kind, string taskName, AppSettings settings, CancellationToken ct)
    {
        if (ct.IsCancellationRequested) return PowerDecision.CancelledByUser;
        // Without Windows there is no session to ask in.
        if (!OperatingSystem.IsWindows()) return PowerDecision.Proceed;

        var sessions = UserSessions.Active();
        if (sessions.Count == 0) return PowerDecision.Proceed; // nobody to ask
        // Only the first active session is asked.
        var session = sessions[0];

        // The deadline is fixed before the window program starts, so the countdown it shows ends
        // at one instant however long it takes to start.
        var deadline = DateTime.UtcNow.AddSeconds(PromptSeconds);
        var exe = Path.Combine(AppContext.BaseDirectory, AppExe);
        // The wait allows 30 seconds beyond the prompt for the window program to start and exit
        // after its deadline. Null when SelvaFen.exe is absent.
        int? answer = File.Exists(exe)
            ? UserSessions.RunAndWait(session, exe, PromptArguments(kind, deadline, taskName, settings),
                TimeSpan.FromSeconds(PromptSeconds + 30), ct)
            : null;
        if (ct.IsCancellationRequested) return PowerDecision.CancelledByUser;

        // Any other result, null included, falls back to the system message box.
        if (answer is not (UserSessions.IdOk or UserSessions.IdCancel or UserSessions.IdTimeout))
        {
            var question = kind switch
            {
                TaskActionKind.Restart => Texts.Power_AskRestart,
                TaskActionKind.Sleep => Texts.Power_AskSleep,
                TaskActionKind.Hibernate => Texts.Power_AskHibernate,
                _ => Texts.Power_AskShutdown,
            };
            // The message box gets a fresh full PromptSeconds of its own.
            answer = UserSessions.Ask(session, "SelvaFen", string.Format(question, taskName), PromptSeconds);
            if (ct.IsCancellationRequested) return PowerDecision.CancelledByUser;
        }

        // Unanswered (or unaskable) means nobody is there to object.
        return answer == UserSessions.IdCancel ? PowerDecision.CancelledInWindow : PowerDecision.Proceed;
    }

    /// <summary>--power-prompt Kind DeadlineUtc TaskName Language Theme Accent, as the window
    /// program reads them.</summary>
    internal static string PromptArguments(TaskActionKind kind, DateTime deadlineUtc, string taskName, AppSettings settings) =>
        string.Join(' ', "--power-prompt", kind.ToString(),
            deadlineUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
            Quote(taskName), Quote(settings.Language), settings.Theme.ToString(), settings.Accent.ToString());

    /// <summary>One argument as the Windows command line splits it.</summary>
    private static string Quote(string argument)
    {
        // An empty argument must be quoted as "" or it would vanish. An argument with no space,
        // tab or quote passes unchanged, backslashes and all.
        if (argument.Length > 0 && argument.IndexOfAny([' ', '\t', '"']) < 0) return argument;
        var quoted = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var c in argument)
        {
            // Backslashes are held back until the next character shows whether they need doubling.
            if (c == '\\') { backslashes++; continue; }
            // Backslashes before a quote are doubled, and the quote escaped.
            quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
            backslashes = 0;
        }
        // Trailing backslashes are doubled because the closing quote follows: C:\dir\ becomes
        // "C:\dir\\".
        return quoted.Append('\\', backslashes * 2).Append('"').ToString();
    }

    public string? Execute(TaskActionKind kind)
    {
        try
        {
            // Thrown so the catch below turns it into a failure message instead of an exception.
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
            switch (kind)
            {
                case TaskActionKind.Shutdown:
                    return Shutdown("/s");
                case TaskActionKind.Restart:
                    return Shutdown("/r");
                case TaskActionKind.Sleep:
                    // The last error must be read straight after the failing call, before anything
                    // else can overwrite it.
                    return UserSessions.Suspend(false) ? null : Failed(new Win32Exception(Marshal.GetLastWin32Error()).Message);
                case TaskActionKind.Hibernate:
                    // Checked first so an unavailable hibernation gets its own message.
                    if (!UserSessions.HibernationAvailable()) return Texts.Power_NoHibernation;
                    return UserSessions.Suspend(true) ? null : Failed(new Win32Exception(Marshal.GetLastWin32Error()).Message);
                default:
                    // This exception is not in the catch filter, so an unknown kind reaches the
                    // caller.
                    throw new ArgumentOutOfRangeException(nameof(kind), kind, null);
            }
        }
        catch (Exception e) when (e is Win32Exception or DllNotFoundException or EntryPointNotFoundException
                                      or PlatformNotSupportedException or InvalidOperationException)
        {
            return Failed(e.Message);
        }
    }

    /// <summary>Shuts down or restarts through the system's shutdown program, which takes the
    /// privilege it needs itself.</summary>
    private static string? Shutdown(string mode)
    {
        var program = Path.Combine(Environment.SystemDirectory, "shutdown.exe");
        // A null from Process.Start becomes InvalidOperationException, which Execute turns into a
        // failure message.
        using var process = Process.Start(new ProcessStartInfo(program, $"{mode} /t 0 /d p:0:0")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        }) ?? throw new InvalidOperationException(program);
        process.WaitForExit();
        // A non-zero exit code is read as a Win32 error code for its message.
        return process.ExitCode == 0 ? null : Failed(new Win32Exception(process.ExitCode).Message);
    }

    private static string Failed(string error) => string.Format(Texts.Power_Failed, error);
}
