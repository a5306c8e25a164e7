namespace SelvaFen.Core.Reporting;

using System.Collections.Generic;
using System.Text.Json;

using SelvaFen.Core.Model;
using SelvaFen.Core.Storage;

/// <summary>One period a digest covers: its kind and its UTC bounds.</summary>
public sealed record DigestPeriod(DigestKind Kind, DateTime FromUtc, DateTime ToUtc);

/// <summary>The one question both sides ask it ("what is due now?"): when a kind's report has to be out by, how far back its news
/// reaches on its own, and the only place the arithmetic lives.</summary>
public static class DigestSchedule
{
    /// <summary>How long a kind's periods are, by kind.</summary>
    public static TimeSpan Length(DigestKind kind) => kind == DigestKind.Weekly ? TimeSpan.FromDays(7) : TimeSpan.FromDays(1);

    /// <summary>How far back a kind's news reaches on its own — even when its cursor says otherwise.</summary>
    public static TimeSpan MaxCatchUp(DigestKind kind) => kind == DigestKind.Daily ? TimeSpan.FromDays(7) : TimeSpan.FromDays(35);

    /// <summary>Whether the kind is switched on.</summary>
    public static bool IsOn(DigestKind kind, EmailSettings email) => kind == DigestKind.Daily ? email.DailyDigest : email.WeeklyDigest;

    /// <summary>The last scheduled boundary that has passed, in local time: today's (or this week's) set time once it has gone, otherwise
    /// yesterday's (or last week's).</summary>
    public static DateTime LatestDueLocal(DigestKind kind, EmailSettings email, DateTime nowLocal)
    {
        if (kind == DigestKind.Daily)
        {
            var dueToday = nowLocal.Date + email.DailyDigestTime.ToTimeSpan();
            // At exactly the set time the boundary counts as passed, so a digest is due on the
            // minute.
            return dueToday <= nowLocal ? dueToday : dueToday.AddDays(-1);
        }

        // The +7 keeps the operand non-negative, since C#'s % keeps the sign of the dividend. Now
        // Wednesday (3), set day Monday (1): (3-1+7)%7 = 2 days back. Now Sunday (0), set day
        // Monday (1): 6 days back.
        int back = ((int)nowLocal.DayOfWeek - (int)email.WeeklyDigestDay + 7) % 7;
        var dueThisWeek = nowLocal.Date.AddDays(-back) + email.WeeklyDigestTime.ToTimeSpan();
        // On the set day before the set time, this week's boundary has not passed yet, so the
        // previous week's counts.
        return dueThisWeek <= nowLocal ? dueThisWeek : dueThisWeek.AddDays(-7);
    }

    /// <summary>The same boundary in UTC — a mark is UTC, so this is what a mark is aligned against.</summary>
    public static DateTime LatestDueUtc(DigestKind kind, EmailSettings email, DateTime nowUtc)
        => EarliestUtc(LatestDueLocal(kind, email, nowUtc.ToLocalTime()), TimeZoneInfo.Local);

    /// <summary>The UTC instant a local time unambiguously names: on the doubled hour of a fall-back the earliest reading, and the first minute after a
    /// spring-forward gap. Without this the next UTC tick after the gap is already at or after the wall-clock boundary, so the day would be declared lost while it passes.</summary>
    internal static DateTime EarliestUtc(DateTime local, TimeZoneInfo zone)
    {
        // Unspecified makes the value read as wall time in the given zone. ConvertTimeToUtc throws
        // for a Local-kind value paired with a zone other than TimeZoneInfo.Local.
        var wall = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        // Subtracting the largest offset gives the earlier instant. With offsets +2h and +1h,
        // 02:30 becomes 00:30 UTC, not 01:30 UTC.
        if (zone.IsAmbiguousTime(wall)) return DateTime.SpecifyKind(wall - zone.GetAmbiguousTimeOffsets(wall).Max(), DateTimeKind.Utc);
        // Steps a minute at a time to the first valid minute, because ConvertTimeToUtc throws on a
        // time inside a gap. The loop is bounded to one day of minutes.
        for (var forward = 0; forward < 1440 && zone.IsInvalidTime(wall); forward++) wall = wall.AddMinutes(1);
        return TimeZoneInfo.ConvertTimeToUtc(wall, zone);
    }

    /// <summary>The period a kind is due on at this instant, aligned against the cursor; null when nothing is due. A cursor cannot start a period
    /// before <see cref="MaxCatchUp"/>, and a cursor at or past the latest boundary leaves nothing to say.</summary>
    public static DigestPeriod? Due(DigestKind kind, EmailSettings email, DateTime coveredUntilUtc, DateTime nowUtc)
    {
        var toUtc = LatestDueUtc(kind, email, nowUtc);
        // A cursor at or past the boundary means the last mail already reached it, so nothing is
        // due. This also covers a kind aligned just now.
        if (coveredUntilUtc >= toUtc) return null;

        // MaxCatchUp caps how far back a period starts. Daily with the boundary at Tuesday 07:00
        // and a cursor ten days back starts at the previous Tuesday 07:00. A cursor from yesterday
        // starts at the cursor.
        var fromUtc = toUtc - MaxCatchUp(kind);
        return new DigestPeriod(kind, coveredUntilUtc > fromUtc ? coveredUntilUtc : fromUtc, toUtc);
    }

    /// <summary>Both kinds, daily first.</summary>
    public static readonly DigestKind[] Kinds = [DigestKind.Daily, DigestKind.Weekly];
}

/// <summary>One row of the digest log: the end the next report continues at, when this kind last went out, and what it last tried with.</summary>
public sealed class DigestMark
{
    /// <summary>Where the next report of this kind continues: the previous mail's end, or the time the kind was switched on.</summary>
    public DateTime CoveredUntilUtc { get; set; }

    /// <summary>When the kind last sent a mail; null for a kind that has not sent one since it was switched on.</summary>
    public DateTime? SentUtc { get; set; }

    /// <summary>The reason of the last failed attempt; empty once a mail went out.</summary>
    public string? Error { get; set; }

    /// <summary>When <see cref="Error"/> happened.</summary>
    public DateTime? ErrorUtc { get; set; }
}

/// <summary>The digest log: <c>digest-emails.json</c> in the program's data folder, one row per kind.</summary>
public sealed class DigestLog(string path)
{
    public static DigestLog For(SelvaFenPaths paths) => new(System.IO.Path.Combine(paths.Folder, "digest-emails.json"));

    public string Path { get; } = path;

    /// <summary>The log, or empty when there is none or it cannot be read.</summary>
    public Dictionary<DigestKind, DigestMark> Load()
    {
        return AtomicFile.ReadJson<Dictionary<DigestKind, DigestMark>>(Path);
    }

    /// <summary>Written whole, atomically.</summary>
    public void Save(Dictionary<DigestKind, DigestMark> marks) => AtomicFile.Write(Path, stream => JsonSerializer.Serialize(stream, marks));

    /// <summary>How far ahead of "now" a <c>coveredUntilUtc</c> may sit before it is taken as torn: a cursor beyond it is clamped by
    /// <see cref="Align"/> to the latest scheduled boundary.</summary>
    internal static readonly TimeSpan FutureTolerance = TimeSpan.FromDays(1);

    /// <summary>Brings the log to the schedule: a kind switched off loses its mark (switching it on again lays a fresh line), a kind switched on and never
    /// attributed starts at its last scheduled boundary, and a cursor further ahead of now than <see cref="FutureTolerance"/> is clamped to it.
    /// Returns whether anything changed — callers persist only then.</summary>
    public static bool Align(Dictionary<DigestKind, DigestMark> marks, EmailSettings email, DateTime nowUtc)
    {
        var changed = false;
        foreach (var kind in DigestSchedule.Kinds)
        {
            // Remove returns true only when a mark existed, so switching off an already absent
            // kind changes nothing.
            if (!DigestSchedule.IsOn(kind, email)) { changed |= marks.Remove(kind); continue; }

            if (!marks.TryGetValue(kind, out var mark))
            {
                // Starting at the latest passed boundary means Due returns null until the next
                // boundary passes. A freshly switched-on kind sends nothing at once and never
                // reports old history.
                marks[kind] = new DigestMark { CoveredUntilUtc = DigestSchedule.LatestDueUtc(kind, email, nowUtc) };
                changed = true;
            }
            else if (mark.CoveredUntilUtc > nowUtc + FutureTolerance)
            {
                mark.CoveredUntilUtc = DigestSchedule.LatestDueUtc(kind, email, nowUtc);
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>Loads the log under the log's own lock, aligns it, and saves only when something changed.
    /// Skips the round silently without the lock — the holder owns the round.</summary>
    public void Align(EmailSettings email, DateTime nowUtc)
    {
        using var gate = DigestNotifier.TryLock(Path);
        // Another holder of the lock aligns and saves in this round; doing it here too could
        // overwrite its save.
        if (gate is null) return;
        var marks = Load();
        if (Align(marks, email, nowUtc)) Save(marks);
    }
}
