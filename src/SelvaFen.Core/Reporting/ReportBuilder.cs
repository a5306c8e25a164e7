/*
 * Turns one loaded run into three outputs: the full HTML report, a lighter HTML e-mail, and a
 * plain-text alternative for the e-mail, plus the subject line and the attachment's file name.
 * Build writes the page shell and a coloured status header. It then calls AppendInfo, AppendFacts
 * and AppendProblems in order, followed by either a pointer to the attachment (e-mail) or
 * AppendFiles (report), and closes with a footer. FactGroups feeds both the HTML facts and the
 * plain text, so the two list the same groups of numbers. Text taken from the run passes through E
 * before it is written, and the class keeps no state between calls.
 */
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Text;
using SelvaFen.Core.Resources;
using SelvaFen.Core.Storage;

namespace SelvaFen.Core.Reporting;

/// <summary>
/// Builds the HTML for the operation report and for the e-mail, each in its own layout.
///
/// The report opens in a browser, so a run explains itself with no other tool.
///
/// The e-mail stays small: it lists only the first problems and no files. Both use inline
/// styles only. Same numbers, because any difference must come from the run alone.
/// </summary>
public static class ReportBuilder
{
    /// <summary>Most problems an e-mail lists; the attached report has the rest.</summary>
    const int EmailProblemLimit = 10;

    /// <summary>Most problems the report lists; the history database holds the rest.</summary>
    const int ReportProblemLimit = 2000;

    /// <summary>The text font.</summary>
    internal const string Font = "'Segoe UI',Arial,Helvetica,sans-serif";

    /// <summary>The face paths are set in — a terminal face for file names, not text.</summary>
    internal const string Mono = "Consolas,'Courier New',monospace";

    /// <summary>Text colour.</summary>
    internal const string Text = "#1f2937";

    /// <summary>Secondary text colour.</summary>
    internal const string Muted = "#6b7280";

    /// <summary>Border colour.</summary>
    internal const string Border = "#e5e7eb";

    /// <summary>The full, self-contained report.</summary>
    public static string BuildReport(ReportData data) => Build(data, forEmail: false);

    /// <summary>The report's lighter twin, every number the same.</summary>
    public static string BuildEmail(ReportData data) => Build(data, forEmail: true);

    /// <summary>
    /// The e-mail's subject line, built from the configured template.
    /// </summary>
    /// <param name="template">The configured subject template; may be <c>null</c>.</param>
    /// <param name="targets">The run's destinations.</param>
    public static string Subject(
        RunSummary run,
        string? template = null,
        IReadOnlyList<RunTarget>? targets = null)
        => EmailSubject.Build(template, SubjectValues.Of(run, targets));

    /// <summary>
    /// The attachment's file name: the task and when it started, with every character a file
    /// name may not hold replaced by an underscore.
    /// </summary>
    public static string FileName(RunSummary run)
    {
        // The time is written with a dot, not a colon, so the loop below only has to clean the
        // task name; a task named "A/B" on a system that forbids '/' becomes "A_B".
        string name = $"SelvaFen {run.TaskName} {run.StartedUtc.ToLocalTime():yyyy-MM-dd HH.mm}.html";
        // The set of forbidden characters comes from the platform the code runs on, so the same
        // task can yield different names on different systems.
        foreach (char c in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(c, '_');
        }
        return name;
    }

    /// <summary>
    /// The e-mail's plain-text alternative: every number and every problem the HTML has, one
    /// per line, for a mail client that shows no HTML at all.
    /// </summary>
    public static string BuildPlainText(ReportData data)
    {
        RunSummary run = data.Run;
        StringBuilder sb = new();
        // A simulated run is labelled as simulated even if it is also a verification, the same
        // precedence Build uses for the HTML header.
        sb.AppendLine($"{Texts.Report_Title}{(run.Simulated ? " · " + Texts.Report_Simulated : run.Verification ? " · " + Texts.Report_Verification : "")}: {run.TaskName}");
        sb.AppendLine($"{TextFormat.Status(run.Status)} · {TextFormat.LocalTime(run.StartedUtc)} · {TextFormat.Duration(run.Duration)}");
        sb.AppendLine();
        // With one destination the only group has a null heading, so the numbers follow the header
        // with no heading line of their own.
        foreach ((string? heading, List<Fact> facts) in FactGroups(data))
        {
            if (heading is not null)
            {
                sb.AppendLine(heading);
            }
            foreach (Fact fact in facts)
            {
                sb.AppendLine($"{fact.Label}: {fact.Value}");
            }
            sb.AppendLine();
        }
        sb.AppendLine($"{Texts.Report_Problems}:");
        if (data.Problems.Count == 0)
        {
            sb.AppendLine(Texts.Report_NoProblems);
        }
        // The plain text always uses the e-mail limit: with 14 problems it lists 10 and then a
        // line saying 4 more.
        foreach (RunEvent e in data.Problems.Take(EmailProblemLimit))
        {
            sb.AppendLine($"- {TextFormat.LocalTimeWithSeconds(e.TimeUtc)} [{TextFormat.Level(e.Level)}] {data.Message(e)}");
            if (!string.IsNullOrEmpty(e.Path))
            {
                sb.AppendLine($"  {e.Path}");
            }
        }
        if (data.Problems.Count > EmailProblemLimit)
        {
            sb.AppendLine(string.Format(Texts.Report_MoreProblems, data.Problems.Count - EmailProblemLimit));
        }
        sb.AppendLine();
        sb.AppendLine(Texts.Email_SeeAttachment);
        return sb.ToString();
    }

    /// <summary>The whole HTML document, for the report or for the e-mail.</summary>
    static string Build(ReportData data, bool forEmail)
    {
        RunSummary run = data.Run;
        string color = TextFormat.StatusColor(run.Status);
        // 16 KB is only the starting capacity; the builder grows as a long problem or file list
        // needs.
        StringBuilder sb = new(16 * 1024);

        // The lang attribute follows the current UI culture, the same culture the localized texts
        // are read in.
        sb.Append("<!DOCTYPE html><html lang=\"").Append(E(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName))
          .Append("\"><head>")
          .Append("<meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">")
          .Append("<title>").Append(E(Texts.Report_Title + " – " + run.TaskName)).Append("</title></head>")
          .Append("<body style=\"margin:0;padding:0;background:#f3f4f6;font-family:").Append(Font).Append(';').Append("color:").Append(Text).Append(";\">")
          .Append("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"background:#f3f4f6;\"><tr>")
          .Append("<td align=\"center\" style=\"padding:24px 12px;\">")
          .Append("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"max-width:760px;background:#ffffff;border:1px solid #e5e7eb;border-radius:8px;\">");

        // The status colour is written unencoded into the style, so it must stay a plain CSS
        // colour value.
        sb.Append($"<tr><td style=\"background:{color};color:#ffffff;padding:20px 24px;border-radius:8px 8px 0 0;\">")
            .Append("<div style=\"font-size:13px;\">");
        sb.Append(E(run.Simulated
            ? Texts.Report_Title + " · " + Texts.Report_Simulated
            : run.Verification ? Texts.Report_Title + " · " + Texts.Report_Verification : Texts.Report_Title));
        sb.Append("</div>")
            .Append("<div style=\"font-size:26px;font-weight:bold;margin-top:2px;\">").Append(E(TextFormat.Status(run.Status))).Append("</div>")
            .Append("<div style=\"font-size:17px;margin-top:2px;\">").Append(E(run.TaskName)).Append("</div>")
            .Append("</td></tr>");

        sb.Append("<tr><td style=\"padding:20px 24px;\">");
        AppendInfo(sb, data);
        AppendFacts(sb, data);
        AppendProblems(sb, data, forEmail);
        // The e-mail gets a short note pointing to the attachment in place of the file table,
        // which keeps the message small.
        if (forEmail)
        {
            sb.Append("<p style=\"margin:20px 0 0;font-size:14px;").Append("color:").Append(Muted).Append(";\">")
                .Append(E(Texts.Email_SeeAttachment)).Append("</p>");
        }
        else
        {
            AppendFiles(sb, data);
        }
        sb.Append("</td></tr>");

        // ToString(3) keeps major, minor and build; an assembly with no version gives an empty
        // string in the footer.
        string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "";
        sb.Append("<tr><td style=\"padding:14px 24px;border-top:1px solid #e5e7eb;font-size:12px;").Append("color:").Append(Muted).Append(";\">")
            .Append(E(string.Format(Texts.Report_Footer, version, TextFormat.LocalTime(DateTime.UtcNow))))
            .Append("</td></tr>");

        sb.Append("</table></td></tr></table></body></html>");
        return sb.ToString();
    }

    /// <summary>What the run was about, above what it did.</summary>
    static void AppendInfo(StringBuilder sb, ReportData data)
    {
        RunSummary run = data.Run;
        // Each row carries a flag that sets it in the monospace face, used for paths so file names
        // read exactly.
        List<(string Label, string Value, bool Monospace)> rows =
        [
            (Texts.Report_Started, TextFormat.LocalTime(run.StartedUtc), false),
            (Texts.Stat_Duration, TextFormat.Duration(run.Duration), false),
        ];
        // Without the task, the mirror or versioned mode is unknown, so only the backup type is
        // shown.
        if (data.Task is { } task)
        {
            rows.Add((Texts.Report_Mode,
                (task.KeepVersions ? Texts.Mode_VersionedShort : Texts.Mode_MirrorShort) + " · " + TextFormat.Type(run.BackupType), false));
            // Sources are joined with "\n", which the rendering loop turns into line breaks.
            rows.Add((Texts.Report_Sources, string.Join("\n", task.Sources), true));
        }
        else
        {
            rows.Add((Texts.Report_Mode, TextFormat.Type(run.BackupType), false));
        }
        // With several destinations each gets its own row headed by its one-based number and its
        // own status, e.g. index 0 shows as destination 1.
        if (data.SeveralTargets)
        {
            foreach (RunTarget t in data.Targets)
            {
                rows.Add((string.Format(Texts.Report_DestinationN, t.Index + 1, TextFormat.Status(t.Status)), t.Shown, true));
            }
        }
        else if ((data.Targets.FirstOrDefault()?.Shown ?? data.Task?.Destination) is { Length: > 0 } destination)
        {
            // A run that never reached a drive has no target rows — the task still names a destination.
            rows.Add((Texts.Report_Destination, destination, true));
        }
        // This is the name of the machine building the report, read when the report is built.
        rows.Add((Texts.Report_Computer, Environment.MachineName, false));

        sb.Append("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"font-size:14px;\">");
        foreach ((string label, string value, bool monospace) in rows)
        {
            // The value is encoded before "\n" is replaced, so the inserted <br> stays markup
            // while any markup in the value stays text.
            sb.Append("<tr><td style=\"padding:3px 12px 3px 0;").Append("color:").Append(Muted).Append(";white-space:nowrap;vertical-align:top;width:1%;\">")
                .Append(E(label)).Append("</td><td style=\"padding:3px 0;vertical-align:top;word-break:break-all;")
                .Append(monospace ? "font-family:Consolas,'Courier New',monospace;font-size:13px;" : "").Append("\">")
                .Append(E(value).Replace("\n", "<br>")).Append("</td></tr>");
        }
        sb.Append("</table>");
    }

    /// <summary>
    /// What was kept, how much was copied, and what verification found — one block per
    /// destination with its own heading when there were several.
    /// </summary>
    static IEnumerable<(string? Heading, List<Fact> Facts)> FactGroups(ReportData data)
    {
        // A single destination reports the run's own totals; the caller supplies a heading if it
        // wants one.
        if (!data.SeveralTargets)
        {
            yield return (null, RunFacts.For(data.Run));
            yield break;
        }
        foreach (RunTarget t in data.Targets)
        {
            // Apply derives a run summary for one destination, so each block counts only what that
            // destination did.
            yield return (string.Format(Texts.Report_SummaryN, t.Index + 1, TextFormat.Status(t.Status)),
                RunFacts.For(t.Apply(data.Run)));
        }
    }

    /// <summary>The numbers, three to a row.</summary>
    static void AppendFacts(StringBuilder sb, ReportData data)
    {
        foreach ((string? heading, List<Fact> facts) in FactGroups(data))
        {
            // A null heading, the single-destination case, falls back to the generic summary
            // heading.
            Heading(sb, heading ?? Texts.Report_Summary);
            AppendFactTable(sb, facts);
        }
    }

    static void AppendFactTable(StringBuilder sb, List<Fact> facts)
    {
        sb.Append("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\">");
        // Facts are laid out three to a row: seven facts give rows starting at 0, 3 and 6, and the
        // last row holds one fact and two empty cells.
        for (int i = 0; i < facts.Count; i += 3)
        {
            sb.Append("<tr>");
            for (int j = i; j < i + 3; j++)
            {
                sb.Append("<td width=\"33%\" style=\"padding:0 8px 8px 0;vertical-align:top;\">");
                // Empty cells are still written so every row has three columns and the 33% widths
                // stay aligned.
                if (j < facts.Count)
                {
                    sb.Append("<div style=\"border:1px solid #e5e7eb;border-radius:6px;padding:8px 10px;background:#f9fafb;\">")
                        .Append("<div style=\"font-size:17px;font-weight:bold;word-break:break-all;\">").Append(E(facts[j].Value)).Append("</div>")
                        .Append("<div style=\"font-size:12px;").Append("color:").Append(Muted).Append(";\">").Append(E(facts[j].Label)).Append("</div></div>");
                }
                sb.Append("</td>");
            }
            sb.Append("</tr>");
        }
        sb.Append("</table>");
    }

    /// <summary>The problems, coloured by level.</summary>
    static void AppendProblems(StringBuilder sb, ReportData data, bool forEmail)
    {
        List<RunEvent> problems = data.Problems;
        // The problems heading is always written, so an empty run says plainly that there were
        // none.
        Heading(sb, Texts.Report_Problems);
        if (problems.Count == 0)
        {
            sb.Append("<p style=\"margin:0;font-size:14px;\">").Append(E(Texts.Report_NoProblems)).Append("</p>");
            return;
        }

        // The e-mail shows at most 10 problems and the report at most 2000; the rest are only
        // counted below.
        int limit = forEmail ? EmailProblemLimit : ReportProblemLimit;
        IEnumerable<RunEvent> shown = problems.Take(limit);
        sb.Append("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"font-size:14px;\">");
        foreach (RunEvent e in shown)
        {
            sb.Append("<tr><td style=\"padding:7px 10px 6px 0;vertical-align:top;width:1%;white-space:nowrap;font-size:12px;")
                .Append("color:").Append(Muted).Append(';').Append("\">").Append(E(TextFormat.LocalTimeWithSeconds(e.TimeUtc))).Append("</td>")
                .Append("<td style=\"padding:6px 10px 6px 0;vertical-align:top;width:1%;white-space:nowrap;\">")
                .Append($"<span style=\"display:inline-block;background:{TextFormat.LevelColor(e.Level)};color:#ffffff;font-size:12px;font-weight:bold;padding:2px 8px;border-radius:4px;\">")
                .Append(E(TextFormat.Level(e.Level))).Append("</span></td>")
                .Append("<td style=\"padding:6px 0;vertical-align:top;border-bottom:1px solid #e5e7eb;\">")
                .Append("<div>").Append(E(data.Message(e))).Append("</div>");
            if (!string.IsNullOrEmpty(e.Path))
            {
                sb.Append("<div style=\"font-family:").Append(Mono).Append(';').Append("font-size:12px;word-break:break-all;margin-top:2px;\">")
                    .Append(E(e.Path)).Append("</div>");
            }
            // Detail text is shown only for event codes that TextFormat marks as worth showing,
            // and only when there is some.
            if (TextFormat.ShowsDetail(e.Code) && !string.IsNullOrEmpty(e.Detail))
            {
                sb.Append("<div style=\"font-size:11px;").Append("color:").Append(Muted).Append(";word-break:break-all;margin-top:2px;\">")
                    .Append(E(e.Detail)).Append("</div>");
            }
            sb.Append("</td></tr>");
        }
        sb.Append("</table>");

        // With 2500 problems the report shows 2000 and notes 500 more in the log text; the
        // e-mail's note uses the other text, which points elsewhere.
        if (problems.Count > limit)
        {
            sb.Append("<p style=\"margin:8px 0 0;font-size:14px;").Append("color:").Append(Muted).Append(";\">")
                .Append(E(string.Format(forEmail ? Texts.Report_MoreProblems : Texts.Report_MoreProblemsInLog,
                    problems.Count - limit))).Append("</p>");
        }
    }

    /// <summary>What the run copied, one row each — the report only, the history keeps them all.</summary>
    static void AppendFiles(StringBuilder sb, ReportData data)
    {
        // This section appears only in the report; Build never calls it for the e-mail.
        Heading(sb, Texts.Report_Files);
        if (data.Files.Count == 0)
        {
            sb.Append("<p style=\"margin:0;font-size:14px;\">").Append(E(Texts.Report_NoFiles)).Append("</p>");
            return;
        }

        // The header style ends with a semicolon so extra properties such as text-align can be
        // appended per column.
        string th = "padding:6px 8px;text-align:left;border-bottom:2px solid #e5e7eb;font-size:12px;color:#6b7280;";
        bool several = data.SeveralTargets;
        sb.Append("<table width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"font-size:13px;border-collapse:collapse;\">")
            .Append("<tr>");
        // The destination column exists only when the run had several, matching the
        // per-destination rows in the info table.
        if (several)
        {
            sb.Append($"<th style=\"{th}text-align:center;\">").Append(E(Texts.Report_ColTarget)).Append("</th>");
        }
        sb.Append($"<th style=\"{th}\">").Append(E(Texts.Report_ColAction)).Append($"</th><th style=\"{th}\">")
            .Append(E(Texts.Report_ColPath)).Append($"</th><th style=\"{th}text-align:right;\">")
            .Append(E(Texts.Report_ColSize)).Append($"</th><th style=\"{th}text-align:center;\">")
            .Append(E(Texts.Report_ColVerified)).Append("</th></tr>");

        string td = "padding:5px 8px;border-bottom:1px solid #e5e7eb;vertical-align:top;";
        foreach (RunFileEntry f in data.Files)
        {
            sb.Append("<tr>");
            if (several)
            {
                // The target is a number, so it is appended directly and shown one-based like the
                // destinations above.
                sb.Append($"<td style=\"{td}text-align:center;\">").Append(f.Target + 1).Append("</td>");
            }
            // The action and size go through TextFormat for display, and the check mark is a fixed
            // HTML entity written without encoding.
            sb.Append($"<td style=\"{td}white-space:nowrap;\">").Append(E(TextFormat.Action(f.Action))).Append("</td>")
                .Append($"<td style=\"{td}font-family:{Mono};font-size:12px;word-break:break-all;\">").Append(E(f.RelativePath)).Append("</td>")
                .Append($"<td style=\"{td}text-align:right;white-space:nowrap;\">").Append(E(TextFormat.Bytes(f.Size))).Append("</td>")
                .Append($"<td style=\"{td}text-align:center;\">").Append(f.Verified ? "&#10003;" : "").Append("</td></tr>");
        }
        sb.Append("</table>");

        // ReportData loads at most 2000 file rows but counts all of them, so with 5000 files the
        // table holds 2000 and this note gives both counts.
        if (data.TotalFiles > data.Files.Count)
        {
            sb.Append("<p style=\"margin:8px 0 0;font-size:13px;").Append("color:").Append(Muted).Append(";\">")
                .Append(E(string.Format(Texts.Report_FilesTruncated, TextFormat.Count(data.Files.Count), TextFormat.Count(data.TotalFiles))))
                .Append("</p>");
        }
    }

    /// <summary>A section heading.</summary>
    internal static void Heading(StringBuilder sb, string text)
        => sb.Append("<h2 style=\"font-size:16px;margin:22px 0 10px;color:").Append(Text).Append(";\">").Append(E(text)).Append("</h2>");

    /// <summary>Quotes a value for an HTML attribute or an element's content.</summary>
    internal static string E(string? value) => WebUtility.HtmlEncode(value ?? "");
}
