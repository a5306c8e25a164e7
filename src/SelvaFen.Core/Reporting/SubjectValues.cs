using System.Globalization;
using System.Text.RegularExpressions;
using SelvaFen.Core.Model;
using SelvaFen.Core.Resources;
using SelvaFen.Core.Storage;

namespace SelvaFen.Core.Reporting;

/// <summary>
/// The values a report subject (and the mail client's list column) is built from.
/// </summary>
/// <param name="FilesFailed">
/// Files that did not make it through. Also what the "errors" column counts.
/// </param>
/// <param name="StartedUtc">When the run began, for the local date and time.</param>
public sealed record SubjectValues(
    string Computer,
    string Task,
    RunStatus Status,
    DateTime StartedUtc,
    TimeSpan? Duration,
    long FilesCopied,
    long BytesCopied,
    long FilesFailed)
{
    /// <summary>From a finished run; files and size are the whole run's.</summary>
    /// <param name="targets">
    /// The run's targets when they were loaded anyway; the counts are then the
    /// sum over them - a run always has at least one - so this makes no query.
    /// </param>
    public static SubjectValues Of(RunSummary run, IReadOnlyList<RunTarget>? targets = null)
    {
        // A null or empty target list falls back to the run's own counters.
        var grouped = targets is { Count: > 0 };
        // Verification runs get their task name wrapped by Report_VerificationName.
        return new SubjectValues(
            Environment.MachineName,
            run.Verification
                ? string.Format(Texts.Report_VerificationName, run.TaskName) : run.TaskName,
            run.Status, run.StartedUtc, run.Duration,
            grouped ? targets!.Sum(t => t.FilesCopied) : run.FilesCopied,
            grouped ? targets!.Sum(t => t.BytesCopied) : run.BytesCopied,
            grouped ? targets!.Sum(t => t.FilesFailed) : run.FilesFailed);
    }

    /// <summary>A sample for the editor's preview, taken the moment it is drawn.</summary>
    public static SubjectValues Sample(DateTime nowUtc)
        => new(Environment.MachineName, Texts.Email_SampleTask, RunStatus.Success, nowUtc,
            TimeSpan.FromSeconds(192), 128, 256901120, 0);
}

/// <summary>
/// Fills the {task} {status} {date} placeholders of the configured subject.
/// </summary>
/// <remarks>
/// A placeholder that is not one of <see cref="Variables"/> is left as it was written,
/// so a misspelled one is shown in the subject rather than wiping it out.
/// </remarks>
public static partial class EmailSubject
{
    /// <summary>The placeholder for a variable, as typed into the settings box.</summary>
    public static string Token(string variable) => "{" + variable + "}";

    /// <param name="template">The configured subject; blank falls back to <see cref="Automatic"/>.</param>
    public static string Build(string? template, SubjectValues values)
    {
        if (string.IsNullOrWhiteSpace(template)) return Automatic(values);
        // Names match case-insensitively, so {Task} and {TASK} both work. An unknown name keeps
        // its braces as typed.
        var built = TokenPattern().Replace(template, match => Value(match.Groups[1].Value, values) ?? match.Value);
        // Each run of line breaks or tabs becomes one space, e.g. "Backup\r\n{task}" becomes
        // "Backup Docs". A subject must stay on one line. If the result is empty, the automatic
        // subject is used.
        built = LineBreaks().Replace(built, " ").Trim();
        return built.Length > 0 ? built : Automatic(values);
    }

    /// <summary>"Backup Files - Success" - the subject a report has without a template.</summary>
    public static string Automatic(SubjectValues values)
        => string.Format(Texts.Email_Subject, values.Task, TextFormat.Status(values.Status));

    /// <summary>
    /// Date and time use the local clock and the current culture's short formats.
    /// </summary>
    static string? Value(string variable, SubjectValues v) => variable.ToLowerInvariant() switch
    {
        "computer" => v.Computer,
        "task" => v.Task,
        "status" => TextFormat.Status(v.Status),
        "date" => v.StartedUtc.ToLocalTime().ToString("d", CultureInfo.CurrentCulture),
        "time" => v.StartedUtc.ToLocalTime().ToString("t", CultureInfo.CurrentCulture),
        "duration" => TextFormat.Duration(v.Duration),
        "files" => TextFormat.Count(v.FilesCopied),
        "size" => TextFormat.Bytes(v.BytesCopied),
        "errors" => TextFormat.Count(v.FilesFailed),
        _ => null,
    };

    /// <summary>
    /// Letters only: "{file_name}" or "{ task }" never matches and is left as written.
    /// </summary>
    [GeneratedRegex(@"\{([A-Za-z]+)\}")]
    private static partial Regex TokenPattern();

    [GeneratedRegex(@"[\r\n\t]+")]
    private static partial Regex LineBreaks();

    /// <summary>The variable names, without the braces - for the help text.</summary>
    public static readonly string[] Variables = ["computer", "task", "status", "date", "time", "duration", "files", "size", "errors"];
}
