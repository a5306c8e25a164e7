using System.Globalization;
using SelvaFen.Core.Model;

namespace SelvaFen.App;

/// <summary>
/// The start that only asks whether the computer may shut down, restart, sleep or hibernate after a task. The
/// service cannot show a window itself, so its power step (Core's WindowsPowerControl) starts this program in the
/// user's session with
/// <c>--power-prompt &lt;Kind&gt; &lt;DeadlineUtc as "O"&gt; &lt;TaskName&gt; &lt;Language&gt; &lt;Theme&gt; &lt;Accent&gt;</c>
/// and reads the answer from the exit code (UserSessions.IdOk, IdCancel, IdTimeout).
/// </summary>
public static class PowerPrompt
{
    /// <summary>The first argument of such a start.</summary>
    public const string Argument = "--power-prompt";

    /// <summary>What to ask: the power step, until when the user may answer, the task that ran, and the
    /// language ("" or null = Windows' own), theme and accent of the window asking.</summary>
    public sealed record Request(
        TaskActionKind Kind,
        DateTime DeadlineUtc,
        string TaskName,
        string? Language,
        AppTheme Theme,
        AppAccent Accent);

    /// <summary>The request carried by the arguments, in the order above; null for any other start. A theme or
    /// an accent that is not read falls back to following Windows.</summary>
    public static Request? Parse(string[] args)
    {
        // Exactly seven arguments with the marker first, compared case-insensitively. Anything
        // else is an ordinary start.
        if (args.Length != 7 || !args[0].Equals(Argument, StringComparison.OrdinalIgnoreCase))
            return null;
        // Kind and deadline are required. A bad one rejects the whole start rather than asking
        // with a guessed value.
        if (!Enum.TryParse<TaskActionKind>(args[1], ignoreCase: true, out var kind)
            || !DateTime.TryParseExact(args[2], "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var deadline))
            return null;

        // A failed parse leaves the enum's default value and does not reject the start.
        Enum.TryParse<AppTheme>(args[5], ignoreCase: true, out var theme);
        Enum.TryParse<AppAccent>(args[6], ignoreCase: true, out var accent);
        // "O" with RoundtripKind parses a trailing Z as Utc and an offset as Local, and
        // ToUniversalTime brings both to UTC. An empty language becomes null.
        return new Request(kind, deadline.ToUniversalTime(), args[3], args[4].Length > 0 ? args[4] : null, theme, accent);
    }
}
