/*
 * Turns one DigestData snapshot into a mail subject, an HTML body and a plain-text body. Build
 * works out the outcome sentence once from data.Backups and passes it, with the materialised
 * backup list, to Html and PlainText. Both bodies lay out the same sections in the same order: a
 * header, the task rows from Rows, the problem runs from Problems capped at ProblemLimit, and then
 * the optional destinations, rotation disks and space forecasts, each only when its list is
 * non-empty. The header colour comes from Worst, which reads data.Runs, the overdue tasks and the
 * late destinations and disks. The outcome text counts only data.Backups. The class holds no
 * state, and calls can come in any order.
 */
using System.Globalization;
using System.Text;
using SelvaFen.Core.Model;
using SelvaFen.Core.Resources;
using SelvaFen.Core.Running;
using SelvaFen.Core.Storage;

namespace SelvaFen.Core.Reporting;

/// <summary>
/// Builds the periodic digest email (daily / weekly) from <see cref="DigestData"/>: a traffic-light
/// outcome, a per-task table (with the period's counts even when every run succeeded), the
/// problem runs, the optional destinations, the rotation disks and the space forecasts, in HTML
/// (reusing <see cref="ReportBuilder"/>'s headings and escaping) and in plain text.
/// </summary>
public static class DigestBuilder
{
    /// <summary>How many problem runs one digest lists before saying how many more there were.</summary>
    private const int ProblemLimit = 30;

    /// <summary>
    /// Returns the three parts of one digest mail. The outcome is computed once and shared by the
    /// subject and both bodies, so all three read the same way.
    /// </summary>
    public static (string Subject, string Html, string Text) Build(DigestData data)
    {
        // Materialised once because Outcome needs an IReadOnlyCollection, and the list is then
        // counted and summed several more times by Html and PlainText.
        var summaries = data.Backups.ToList();
        string outcome = Outcome(summaries);

        // The chosen format gets the computer name as argument 0 and the outcome sentence as
        // argument 1.
        string subject = string.Format(
            data.Period.Kind == DigestKind.Daily ? Texts.Digest_SubjectDaily : Texts.Digest_SubjectWeekly,
            data.Computer, outcome);
        // The overdue count is appended after the outcome. For example, two overdue tasks add
        // Digest_SubjectOverdue formatted with 2.
        if (data.Overdue.Count > 0) subject += string.Format(Texts.Digest_SubjectOverdue, data.Overdue.Count);
        // The test prefix is applied last so that it leads the finished subject, overdue suffix
        // included.
        if (data.Test) subject = Texts.Digest_TestPrefix + subject;

        // Any line ending in the subject, whether it comes from the computer name or a resource
        // string, becomes a space, so the subject stays on one line.
        return (subject.ReplaceLineEndings(" "), Html(data, summaries, outcome), PlainText(data, summaries, outcome));
    }

    /// <summary>
    /// The one-line outcome of a period: "<c>5 backups</c>", or
    /// "<c>5 backups · 2 Warnings, 1 Cancelled</c>" when something went wrong. Names only the
    /// problems — a period where every run succeeded reads as "<c>5 backups</c>" and lets a
    /// reader know there is nothing to worry about.
    /// </summary>
    public static string Outcome(IReadOnlyCollection<RunSummary> backups)
    {
        // An empty period is answered before Counts runs, so the "all succeeded" wording is never
        // used for zero backups.
        if (backups.Count == 0) return Texts.Digest_NoBackups;

        // Success is left out of the counts, so an empty list means no backup had Warning,
        // Cancelled or Failed status.
        List<string> counts = Counts(backups, includeSuccess: false);
        if (counts.Count == 0)
            return backups.Count == 1
                ? Texts.Digest_OneSucceeded
                : string.Format(Texts.Digest_AllSucceeded, TextFormat.Count(backups.Count));

        // For example, 5 backups with 2 warnings and 1 cancelled join into the two count phrases
        // separated by ", ", and that text fills the with-problems format.
        string problems = string.Join(", ", counts);
        // A single backup gets its own wording without a number. Five backups pass their formatted
        // count as the first argument.
        return backups.Count == 1
            ? string.Format(Texts.Digest_OneWithProblems, problems)
            : string.Format(Texts.Digest_WithProblems, TextFormat.Count(backups.Count), problems);
    }

    /// <summary>
    /// Counts per status in the outcome's fixed order — Warnings, Cancelled, then Failed;
    /// Success only when asked, because a period of clean runs has no sentence to read.
    /// </summary>
    private static List<string> Counts(IEnumerable<RunSummary> runs, bool includeSuccess)
    {
        // Materialised because each Add call scans the list again, up to four times.
        var list = runs.ToList();
        var counts = new List<string>();

        // A local function that shares list and counts. A count of exactly 1 uses the singular
        // text as it stands; larger counts fill the plural format. A count of zero adds nothing.
        void Add(RunStatus status, string one, string many)
        {
            int count = list.Count(r => r.Status == status);
            if (count > 0) counts.Add(count == 1 ? one : string.Format(many, TextFormat.Count(count)));
        }

        // The order of these calls is the order of the phrases in the output. Success comes first
        // when it is included.
        if (includeSuccess) Add(RunStatus.Success, Texts.Digest_SucceededOne, Texts.Digest_Succeeded);
        // Warnings have no separate singular resource, so the plural format is filled with a plain
        // 1 rather than a TextFormat.Count value.
        Add(RunStatus.Warning, string.Format(Texts.Digest_Warnings, 1), Texts.Digest_Warnings);
        Add(RunStatus.Cancelled, Texts.Digest_CancelledOne, Texts.Digest_Cancelled);
        Add(RunStatus.Failed, Texts.Digest_FailedOne, Texts.Digest_Failed);

        return counts;
    }

    /// <summary>
    /// The status the header stripe wears — the worst of the run outcomes and what is overdue.
    /// </summary>
    private static RunStatus Worst(DigestData data, List<RunSummary> backups)
    {
        // A single failed run anywhere in data.Runs makes the stripe Failed, whatever else is
        // true.
        if (data.Runs.Any(r => r.Status == RunStatus.Failed)) return RunStatus.Failed;
        // With no warning or cancelled run, nothing overdue and no late destination or disk, the
        // stripe is Success. The exception is a period with no backups, which shows the Cancelled
        // colour. Any one of those problems gives Warning instead.
        if (!data.Runs.Any(r => r.Status is RunStatus.Warning or RunStatus.Cancelled)
            && data.Overdue.Count == 0
            && !data.OptionalDestinations.Any(o => o.Late)
            && !data.RotationDisks.Any(d => d.Late))
            return backups.Count == 0 ? RunStatus.Cancelled : RunStatus.Success;
        return RunStatus.Warning;
    }

    /// <summary>
    /// One row of the task table. Alert holds the overdue text or null. Quiet marks a task with no
    /// runs in the period, and the HTML greys its outcome.
    /// </summary>
    private sealed record TaskRow(string Name, int Backups, string Outcome, long Bytes,
        string LastSuccess, string? Alert, bool Quiet);

    /// <summary>
    /// One line per backup task, in name order: how the period's runs went, how much was
    /// copied, and when it last succeeded — ever, not just within the period, so a task that
    /// broke months ago is still visibly overdue. A disabled task that did not run is left out.
    /// </summary>
    private static List<TaskRow> Rows(DigestData data)
    {
        // Groups the period's backups by task id. GroupBy keeps each group in data.Backups order,
        // which is why runs[^1] below is the last of them.
        var byTask = data.Backups.GroupBy(r => r.TaskId).ToDictionary(g => g.Key, g => g.ToList());
        // Each overdue task id must appear only once, because ToDictionary throws on a repeated
        // key.
        var overdue = data.Overdue.ToDictionary(o => o.Task.Id);

        // Reads the all-time last success, not just the period's, falling back to the "never" text
        // when a task has no entry.
        string LastSuccess(Guid id) => data.LastSuccesses.TryGetValue(id, out var when)
            ? TextFormat.LocalTime(when)
            : Texts.Digest_Never;

        var rows = new List<TaskRow>();

        // Rows are sorted by task name under the current culture, ignoring case.
        foreach (BackupTask task in data.Tasks.OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            // A task with no runs in the period gets an empty list, so the count and sum below are
            // 0.
            List<RunSummary> runs = byTask.GetValueOrDefault(task.Id) ?? [];
            // A disabled task is dropped only when it also had no runs. An enabled idle task stays
            // as a quiet row, and a disabled task that ran still gets a row.
            if (runs.Count == 0 && !task.Enabled) continue;

            // The overdue alert shows the number of days taken from the matching OverdueTask.
            string? alert = overdue.TryGetValue(task.Id, out OverdueTask? late)
                ? string.Format(Texts.Digest_OverdueDays, late.Days)
                : null;

            // Success is counted here, unlike in the outcome line, so every row names its counts
            // even when all the runs succeeded.
            rows.Add(new TaskRow(task.Name,
                Backups: runs.Count,
                Outcome: runs.Count == 0 ? Texts.Digest_NoBackupsInPeriod : string.Join(", ", Counts(runs, true)),
                Bytes: runs.Sum(r => r.TotalBytesCopied),
                LastSuccess(task.Id), alert, Quiet: runs.Count == 0));
        }

        // Runs whose task no longer exists, only in the log itself.
        var known = data.Tasks.Select(t => t.Id).ToHashSet();
        // Groups whose task id is not among data.Tasks still get a row. They are added after the
        // sorted rows, with no alert and never quiet.
        foreach ((Guid id, List<RunSummary> runs) in byTask.Where(p => !known.Contains(p.Key)))
        {
            // With no task left to name it, the row uses the task name stored on the group's last
            // run.
            RunSummary last = runs[^1];
            rows.Add(new TaskRow(last.TaskName,
                Backups: runs.Count,
                Outcome: string.Join(", ", Counts(runs, true)),
                Bytes: runs.Sum(r => r.TotalBytesCopied),
                LastSuccess(id), Alert: null, Quiet: false));
        }

        return rows;
    }

    /// <summary>
    /// Both ends of the period are shown in local time.
    /// </summary>
    private static string PeriodText(DigestPeriod period) =>
        string.Format(Texts.Digest_Period, TextFormat.LocalTime(period.FromUtc), TextFormat.LocalTime(period.ToUtc));

    private static string Title(DigestPeriod period) =>
        period.Kind == DigestKind.Daily ? Texts.Digest_TitleDaily : Texts.Digest_TitleWeekly;

    /// <summary>A run's name as it is written on the digest's lines.</summary>
    private static string RunName(RunSummary run) =>
        run.Verification ? run.TaskName + " · " + Texts.Digest_Verification : run.TaskName;

    /// <summary>Every run in the period that did not end Success.</summary>
    private static IEnumerable<RunSummary> Problems(DigestData data) =>
        data.Runs.Where(r => r.Status != RunStatus.Success);

    /// <summary>An optional destination's label — its task's name and its 1-based position.</summary>
    private static string OptionalName(OptionalDestinationState o) =>
        string.Format(Texts.Digest_OptionalName, o.Task.Name, o.Index + 1);

    /// <summary>"<c>last backup to it · N days without (every M)</c>", late ones flagged.</summary>
    private static string OptionalLine(OptionalDestinationState o)
    {
        // A destination that has never had a backup shows the "never" text instead of a time.
        string text = o.LastBackupUtc is { } last
            ? string.Format(Texts.Digest_OptionalLast, TextFormat.LocalTime(last))
            : Texts.Digest_OptionalNever;

        // The "days without" part appears only when DaysWithout has a value above 0. A null or 0
        // leaves just the last-backup text.
        if (o.DaysWithout is { } days && days > 0)
        {
            // The interval shown is the value after BackupDestination.ClampOptionalDays, not the
            // raw OptionalDays.
            int every = BackupDestination.ClampOptionalDays(o.Destination.OptionalDays);
            // Whether the late wording is used comes from o.Late; days and every are not compared
            // here. Otherwise exactly 1 day takes the singular format.
            text += " · " + (o.Late
                ? string.Format(Texts.Digest_OptionalLate, TextFormat.Count(days), TextFormat.Count(every))
                : string.Format(days == 1 ? Texts.Digest_OptionalDayOne : Texts.Digest_OptionalDays,
                    TextFormat.Count(days), TextFormat.Count(every)));
        }

        return text;
    }

    /// <summary>A rotation disk's label — its task's name, its 1-based position and the disk's own name.</summary>
    private static string RotationName(RotationDiskState d) =>
        string.Format(Texts.Digest_RotationName, d.Task.Name, d.Index + 1, d.Disk.Name);

    /// <summary>"<c>last backup onto it · N days since (every M)</c>", late ones flagged.</summary>
    private static string RotationLine(RotationDiskState d)
    {
        // Rotation disks reuse the optional destinations' last-backup and "never" texts.
        string text = d.LastBackupUtc is { } last
            ? string.Format(Texts.Digest_OptionalLast, TextFormat.LocalTime(last))
            : Texts.Digest_OptionalNever;

        // A disk with DaysAway of 0 shows no "days since" part.
        if (d.DaysAway > 0)
        {
            // The interval shown is the value after BackupDestination.ClampRotationDays.
            int every = BackupDestination.ClampRotationDays(d.Destination.RotationDays);
            text += " · " + (d.Late
                ? string.Format(Texts.Digest_RotationLate, TextFormat.Count(d.DaysAway), TextFormat.Count(every))
                : string.Format(d.DaysAway == 1 ? Texts.Digest_RotationDayOne : Texts.Digest_RotationDays,
                    TextFormat.Count(d.DaysAway), TextFormat.Count(every)));
        }

        return text;
    }

    /// <summary>One destination's space line, with the "filling by …" month when it matters.</summary>
    private static string SpaceLine(DiskForecast f)
    {
        // Free space is shown against the total capacity.
        string text = string.Format(Texts.Digest_Space, TextFormat.Bytes(f.Free), TextFormat.Bytes(f.Total));
        // The "filling by" month is added only for a Filling forecast under 730 days. For example,
        // DaysLeft 100 names the month 100 days from the local now, written "MMMM yyyy" in the
        // current culture.
        if (f.State == ForecastState.Filling && f.DaysLeft < 730)
            text += " · " + string.Format(Texts.Digest_SpaceFilling, DateTime.Now.AddDays(f.DaysLeft).ToString("MMMM yyyy"));
        return text;
    }

    // ---------------------------------------------------------------- HTML

    private static string Html(DigestData data, List<RunSummary> backups, string outcome)
    {
        // The builder starts with a capacity of 8192 characters.
        var sb = new StringBuilder(8192);
        string title = Title(data.Period);

        // The page language comes from the UI culture's two-letter code. The layout is nested
        // presentation tables with inline styles, and the outer table centres a card of at most
        // 760px.
        sb.Append("<!DOCTYPE html><html lang=\"").Append(ReportBuilder.E(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)).Append("\"><head>")
          .Append("<meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">")
          .Append("<title>").Append(ReportBuilder.E("SelvaFen – " + title)).Append("</title></head>")
          .Append("<body style=\"margin:0;padding:0;background:#f3f4f6;font-family:'Segoe UI',Arial,Helvetica,sans-serif;color:#1f2937;\">")
          .Append("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"background:#f3f4f6;\"><tr><td align=\"center\" style=\"padding:24px 12px;\">")
          .Append("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"max-width:760px;background:#ffffff;border:1px solid #e5e7eb;border-radius:8px;\">");

        // The stripe colour is StatusColor of Worst, so an overdue task can colour the stripe
        // Warning even when the outcome text reports no problems.
        sb.Append($"<tr><td style=\"background:{TextFormat.StatusColor(Worst(data, backups))};color:#ffffff;padding:20px 24px;border-radius:8px 8px 0 0;\">")
          .Append("<div style=\"font-size:13px;\">").Append(ReportBuilder.E("SelvaFen · " + title)).Append("</div>")
          .Append("<div style=\"font-size:24px;font-weight:bold;margin-top:2px;\">").Append(ReportBuilder.E(Capitalize(outcome))).Append("</div>")
          .Append("<div style=\"font-size:14px;margin-top:4px;\">").Append(ReportBuilder.E(data.Computer + " · " + PeriodText(data.Period))).Append("</div>")
          .Append("</td></tr>");

        sb.Append("<tr><td style=\"padding:8px 24px 20px;\">");

        // The copied total appears only when the period had backups.
        if (backups.Count > 0)
            sb.Append("<p style=\"margin:14px 0 0;font-size:14px;\">")
              .Append(ReportBuilder.E(string.Format(Texts.Digest_CopiedTotal, TextFormat.Bytes(backups.Sum(r => r.TotalBytesCopied))))).Append("</p>");

        // Tasks of the period.
        ReportBuilder.Heading(sb, Texts.Digest_SectionTasks);
        List<TaskRow> rows = Rows(data);
        if (rows.Count == 0)
        {
            sb.Append("<p style=\"margin:0;font-size:14px;\">").Append(ReportBuilder.E(Texts.Digest_NoTasks)).Append("</p>");
        }
        else
        {
            // Shared cell styles. Declarations appended after them, such as text-align:right for
            // the copied column, override the earlier ones.
            const string th = "padding:6px 10px 6px 0;text-align:left;font-size:12px;color:#6b7280;font-weight:normal;border-bottom:1px solid #e5e7eb;";
            const string td = "padding:6px 10px 6px 0;vertical-align:top;border-bottom:1px solid #e5e7eb;";

            sb.Append("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"font-size:14px;\"><tr>")
              .Append($"<th style=\"{th}\">").Append(ReportBuilder.E(Texts.Digest_ColTask)).Append("</th>")
              .Append($"<th style=\"{th}\">").Append(ReportBuilder.E(Texts.Digest_ColOutcome)).Append("</th>")
              .Append($"<th style=\"{th}text-align:right;\">").Append(ReportBuilder.E(Texts.Digest_ColCopied)).Append("</th>")
              .Append($"<th style=\"{th}\">").Append(ReportBuilder.E(Texts.Digest_ColLastSuccess)).Append("</th></tr>");

            foreach (TaskRow row in rows)
            {
                // Quiet rows get a grey outcome text.
                sb.Append("<tr>")
                  .Append($"<td style=\"{td}font-weight:600;\">").Append(ReportBuilder.E(row.Name)).Append("</td>")
                  .Append($"<td style=\"{td}{(row.Quiet ? "color:#6b7280;" : "")}\">").Append(ReportBuilder.E(row.Outcome));
                // The overdue alert sits under the outcome, in the same cell, in the Warning
                // colour.
                if (row.Alert is { } alert)
                    sb.Append($"<div style=\"color:{TextFormat.StatusColor(RunStatus.Warning)};font-weight:600;font-size:13px;margin-top:2px;\">")
                      .Append(ReportBuilder.E(alert)).Append("</div>");
                // The copied column shows a dash when the task had no runs in the period. It
                // checks Backups rather than Bytes, so a run that copied nothing shows formatted
                // zero bytes.
                sb.Append("</td>")
                  .Append($"<td style=\"{td}text-align:right;white-space:nowrap;\">").Append(ReportBuilder.E(row.Backups == 0 ? "—" : TextFormat.Bytes(row.Bytes))).Append("</td>")
                  .Append($"<td style=\"{td}white-space:nowrap;\">").Append(ReportBuilder.E(row.LastSuccess)).Append("</td></tr>");
            }
            sb.Append("</table>");
        }

        // Problems of the period.
        ReportBuilder.Heading(sb, Texts.Digest_SectionProblems);
        // Materialised so that Count and TakeLast do not enumerate data.Runs again.
        List<RunSummary> problems = Problems(data).ToList();
        if (problems.Count == 0)
        {
            sb.Append("<p style=\"margin:0;font-size:14px;\">").Append(ReportBuilder.E(Texts.Digest_NoProblems)).Append("</p>");
        }
        else
        {
            sb.Append("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"font-size:14px;\">");
            // Only the last ProblemLimit runs in data.Runs order are listed, each stamped with its
            // finish time or, when that is null, its start time. For example, 42 problems list the
            // last 30 and leave 12 for the line below.
            foreach (RunSummary run in problems.TakeLast(ProblemLimit))
                sb.Append("<tr><td style=\"padding:6px 10px 6px 0;vertical-align:top;width:1%;white-space:nowrap;font-size:12px;color:#6b7280;\">")
                  .Append(ReportBuilder.E(TextFormat.LocalTime(run.FinishedUtc ?? run.StartedUtc))).Append("</td>")
                  .Append($"<td style=\"padding:5px 10px 5px 0;vertical-align:top;width:1%;white-space:nowrap;\">")
                  .Append($"<span style=\"display:inline-block;background:{TextFormat.StatusColor(run.Status)};color:#ffffff;font-size:12px;font-weight:bold;padding:2px 8px;border-radius:4px;\">")
                  .Append(ReportBuilder.E(TextFormat.Status(run.Status))).Append("</span></td>")
                  .Append("<td style=\"padding:6px 0;vertical-align:top;border-bottom:1px solid #e5e7eb;\">")
                  .Append(ReportBuilder.E(RunName(run))).Append("</td></tr>");
            sb.Append("</table>");

            // This line counts the earlier problem runs that were not listed.
            if (problems.Count > ProblemLimit)
                sb.Append("<p style=\"margin:8px 0 0;font-size:13px;color:#6b7280;\">")
                  .Append(ReportBuilder.E(string.Format(Texts.Digest_MoreProblems, problems.Count - ProblemLimit))).Append("</p>");
        }

        // The optional destinations and how long each has gone without a backup.
        if (data.OptionalDestinations.Count > 0)
        {
            // This section and the two after it appear only when they have entries. The task and
            // problem sections always appear.
            ReportBuilder.Heading(sb, Texts.Digest_SectionOptional);
            sb.Append("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"font-size:14px;\">");
            foreach (OptionalDestinationState o in data.OptionalDestinations)
            {
                // A late destination's status line takes the Warning colour and bold weight.
                string lateStyle = o.Late ? $"color:{TextFormat.StatusColor(RunStatus.Warning)};font-weight:600;" : "";
                sb.Append("<tr><td style=\"padding:6px 0;vertical-align:top;border-bottom:1px solid #e5e7eb;\">")
                  .Append("<div style=\"font-weight:600;\">").Append(ReportBuilder.E(OptionalName(o))).Append("</div>")
                  .Append("<div style=\"font-family:Consolas,'Courier New',monospace;font-size:13px;word-break:break-all;color:#6b7280;\">")
                  .Append(ReportBuilder.E(o.Destination.Path)).Append("</div>")
                  .Append($"<div style=\"margin-top:2px;{lateStyle}\">").Append(ReportBuilder.E(OptionalLine(o))).Append("</div></td></tr>");
            }
            sb.Append("</table>");
        }

        // The rotation disks and how long each has been away.
        if (data.RotationDisks.Count > 0)
        {
            ReportBuilder.Heading(sb, Texts.Digest_SectionRotation);
            sb.Append("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"font-size:14px;\">");
            foreach (RotationDiskState d in data.RotationDisks)
            {
                // A late disk's status line takes the Warning colour and bold weight.
                string lateStyle = d.Late ? $"color:{TextFormat.StatusColor(RunStatus.Warning)};font-weight:600;" : "";
                sb.Append("<tr><td style=\"padding:6px 0;vertical-align:top;border-bottom:1px solid #e5e7eb;\">")
                  .Append("<div style=\"font-weight:600;\">").Append(ReportBuilder.E(RotationName(d))).Append("</div>")
                  .Append("<div style=\"font-family:Consolas,'Courier New',monospace;font-size:13px;word-break:break-all;color:#6b7280;\">")
                  .Append(ReportBuilder.E(d.Destination.Path)).Append("</div>")
                  .Append($"<div style=\"margin-top:2px;{lateStyle}\">").Append(ReportBuilder.E(RotationLine(d))).Append("</div></td></tr>");
            }
            sb.Append("</table>");
        }

        // Space forecasts.
        if (data.Space.Count > 0)
        {
            // Each forecast shows its destination in monospace next to the SpaceLine text.
            ReportBuilder.Heading(sb, Texts.Digest_SectionSpace);
            sb.Append("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"font-size:14px;\">");
            foreach (DiskForecast forecast in data.Space)
                sb.Append("<tr><td style=\"padding:4px 12px 4px 0;vertical-align:top;font-family:Consolas,'Courier New',monospace;font-size:13px;word-break:break-all;\">")
                  .Append(ReportBuilder.E(forecast.Destination)).Append("</td>")
                  .Append("<td style=\"padding:4px 0;vertical-align:top;\">").Append(ReportBuilder.E(SpaceLine(forecast))).Append("</td></tr>");
            sb.Append("</table>");
        }

        sb.Append("<p style=\"margin:20px 0 0;font-size:13px;color:#6b7280;\">").Append(ReportBuilder.E(Texts.Digest_SeeLog)).Append("</p>");

        // The assembly version is shown in three parts, or as empty text when it has none.
        string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "";
        // Closes the body cell, adds the footer row with the version and the local time of
        // generation, and then closes both tables and the document.
        sb.Append("</td></tr><tr><td style=\"padding:14px 24px;border-top:1px solid #e5e7eb;font-size:12px;color:#6b7280;\">")
          .Append(ReportBuilder.E(string.Format(Texts.Report_Footer, version, TextFormat.LocalTime(DateTime.UtcNow)))).Append("</td></tr>")
          .Append("</table></td></tr></table></body></html>");

        return sb.ToString();
    }

    // ---------------------------------------------------------------- text

    private static string PlainText(DigestData data, List<RunSummary> backups, string outcome)
    {
        // Follows the HTML section order, with the same outcome, Rows and Problems, but without
        // colours.
        var sb = new StringBuilder();
        sb.AppendLine("SelvaFen · " + Title(data.Period) + ": " + Capitalize(outcome));
        sb.AppendLine(data.Computer + " · " + PeriodText(data.Period));
        if (backups.Count > 0)
            sb.AppendLine(string.Format(Texts.Digest_CopiedTotal, TextFormat.Bytes(backups.Sum(r => r.TotalBytesCopied))));

        sb.AppendLine();
        sb.AppendLine(Texts.Digest_SectionTasks + ":");
        // Rows runs again over the same data and gives the same rows. An empty list prints no "no
        // tasks" line here, unlike in the HTML.
        foreach (TaskRow row in Rows(data))
        {
            // The copied size is left out when the task had no runs, just as the HTML shows a
            // dash.
            string copied = row.Backups == 0 ? "" : " · " + TextFormat.Bytes(row.Bytes);
            sb.AppendLine($"- {row.Name}: {row.Outcome}{copied} · {Texts.Digest_ColLastSuccess}: {row.LastSuccess}");
            if (row.Alert is { } alert) sb.AppendLine("  " + alert);
        }

        sb.AppendLine();
        sb.AppendLine(Texts.Digest_SectionProblems + ":");
        List<RunSummary> problems = Problems(data).ToList();
        // An empty problem list prints the "no problems" line, and the loop below then adds
        // nothing.
        if (problems.Count == 0) sb.AppendLine(Texts.Digest_NoProblems);
        // Lists the same last ProblemLimit runs as the HTML, using finish or start time, status
        // and run name.
        foreach (RunSummary run in problems.TakeLast(ProblemLimit))
            sb.AppendLine($"- {TextFormat.LocalTime(run.FinishedUtc ?? run.StartedUtc)} [{TextFormat.Status(run.Status)}] {RunName(run)}");
        if (problems.Count > ProblemLimit)
            sb.AppendLine(string.Format(Texts.Digest_MoreProblems, problems.Count - ProblemLimit));

        // The optional destination path is shown in parentheses after its label.
        if (data.OptionalDestinations.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine(Texts.Digest_SectionOptional + ":");
            foreach (OptionalDestinationState o in data.OptionalDestinations)
                sb.AppendLine($"- {OptionalName(o)} ({o.Destination.Path}): {OptionalLine(o)}");
        }

        if (data.RotationDisks.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine(Texts.Digest_SectionRotation + ":");
            // Each disk line carries its label, path and the RotationLine text.
            foreach (RotationDiskState d in data.RotationDisks)
                sb.AppendLine($"- {RotationName(d)} ({d.Destination.Path}): {RotationLine(d)}");
        }

        if (data.Space.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine(Texts.Digest_SectionSpace + ":");
            // Each forecast line carries its destination and the SpaceLine text.
            foreach (DiskForecast forecast in data.Space)
                sb.AppendLine($"- {forecast.Destination}: {SpaceLine(forecast)}");
        }

        sb.AppendLine();
        // The text body ends with the same pointer to the log as the HTML.
        sb.AppendLine(Texts.Digest_SeeLog);
        return sb.ToString();
    }

    /// <summary>Upper-cases the first character — an outcome begins a sentence in the subject and the header.</summary>
    private static string Capitalize(string text) =>
        text.Length == 0 ? text : char.ToUpper(text[0], CultureInfo.CurrentCulture) + text[1..];
}
