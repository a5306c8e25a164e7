using SelvaFen.Core.Model;

namespace SelvaFen.Core.Scheduling;

/// <summary>
/// When a schedule runs, in local time: Weekly = each chosen day at each time; Monthly = the
/// chosen week's weekday of every month at each time; Interval = every so many minutes inside the
/// daily window, which belongs to the day it opens on and may run past midnight (its end is not
/// itself a run). Nothing runs before the schedule's <see cref="BackupSchedule.SinceUtc"/>.
/// </summary>
public static class ScheduleCalculator
{
    /// <summary>Far enough ahead to reach the next month's run of any monthly schedule.</summary>
    private const int HorizonDays = 63;

    /// <summary>The first run after <paramref name="afterLocal"/>; null for a manual schedule or
    /// one that never runs.</summary>
    public static DateTime? NextAfter(BackupSchedule schedule, DateTime afterLocal)
    {
        var next = Upcoming(schedule, afterLocal, 1);
        return next.Count > 0 ? next[0] : null;
    }

    /// <summary>The next <paramref name="count"/> runs after <paramref name="afterLocal"/>,
    /// earliest first.</summary>
    public static List<DateTime> Upcoming(BackupSchedule schedule, DateTime afterLocal, int count)
    {
        var found = new List<DateTime>();
        // A manual schedule or a count of zero or less gives an empty list.
        if (schedule.Kind == ScheduleKind.Manual || count <= 0) return found;

        // SinceUtc is marked as UTC first, so a value with Unspecified kind is not taken for local
        // time and shifted.
        var sinceLocal = DateTime.SpecifyKind(schedule.SinceUtc, DateTimeKind.Utc).ToLocalTime();
        // Start only picks the first day to look at. Each run is still checked against afterLocal
        // and SinceUtc below.
        var start = sinceLocal > afterLocal ? sinceLocal : afterLocal;

        // A window that opened the day before may still be running.
        var day = start.Date.AddDays(-1);
        // Stops after HorizonDays + 1 days in a row without a run. A schedule that never runs,
        // such as one with no times, then ends with fewer than count instead of looping forever.
        for (var empty = 0; empty <= HorizonDays; day = day.AddDays(1))
        {
            var any = false;
            foreach (var time in On(schedule, day))
            {
                // Strictly after afterLocal, so a run exactly at afterLocal is not returned again.
                if (time <= afterLocal || !Started(schedule, time)) continue;
                found.Add(time);
                any = true;
                if (found.Count == count) return found;
            }
            empty = any ? 0 : empty + 1;
        }
        return found;
    }

    /// <summary>When to wake the computer: <paramref name="lead"/> before the earliest next run of
    /// the enabled tasks that ask for it; null when none does.</summary>
    public static DateTime? NextWakeUtc(IEnumerable<BackupTask> tasks, DateTime nowUtc, TimeSpan lead)
    {
        var nowLocal = DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc).ToLocalTime();
        // Runs are ordered by instant, so those inside a skipped summer-time hour compare by real
        // time. Null stays null after the lead is subtracted.
        return EarliestNext(tasks.Where(t => t.Schedule.WakeComputer), nowLocal, at => at.ToUniversalTime())
            ?.Local.ToUniversalTime() - lead;
    }

    /// <summary>The enabled task whose next run after <paramref name="nowLocal"/> comes first, with that run in local time
    /// (the first such task on a tie); null when none has a next run. Runs are compared by <paramref name="key"/>: the local
    /// clock itself, or the instant (<see cref="DateTime.ToUniversalTime"/>), which orders them differently inside the hour
    /// a change to summer time skips.</summary>
    internal static (BackupTask Task, DateTime Local)? EarliestNext(IEnumerable<BackupTask> tasks, DateTime nowLocal,
        Func<DateTime, DateTime> key)
    {
        (BackupTask Task, DateTime Local)? earliest = null;
        foreach (var task in tasks.Where(t => t.Enabled))
        {
            // The strict comparison keeps the first task on a tie.
            if (NextAfter(task.Schedule, nowLocal) is { } next && (earliest is null || key(next) < key(earliest.Value.Local)))
                earliest = (task, next);
        }
        return earliest;
    }

    /// <summary>The latest run in (<paramref name="afterUtc"/>, <paramref name="untilUtc"/>];
    /// null when there is none.</summary>
    internal static DateTime? LatestUtc(BackupSchedule schedule, DateTime afterUtc, DateTime untilUtc)
    {
        if (schedule.Kind == ScheduleKind.Manual) return null;

        var untilLocal = DateTime.SpecifyKind(untilUtc, DateTimeKind.Utc).ToLocalTime();
        var first = untilLocal.Date.AddDays(-HorizonDays);
        // When afterUtc is inside the horizon, the search starts one day before its local date. A
        // window that opened that day may run past midnight beyond afterUtc, for example one from
        // 23:00 to 02:00 when afterUtc falls at 00:30.
        if (afterUtc > untilUtc.AddDays(-HorizonDays))
        {
            var afterDay = DateTime.SpecifyKind(afterUtc, DateTimeKind.Utc).ToLocalTime().Date.AddDays(-1);
            if (afterDay > first) first = afterDay;
        }

        // Each day's runs come after the previous day's, so the latest day with one holds it.
        for (var day = untilLocal.Date; day >= first; day = day.AddDays(-1))
        {
            DateTime? latest = null;
            foreach (var time in On(schedule, day).Select(t => t.ToUniversalTime()))
            {
                // The day's runs come earliest first, so the last one kept is that day's latest.
                if (time > afterUtc && time <= untilUtc && time >= schedule.SinceUtc) latest = time;
            }
            if (latest is not null) return latest;
        }
        return null;
    }

    private static bool Started(BackupSchedule schedule, DateTime local)
        => local.ToUniversalTime() >= schedule.SinceUtc;

    /// <summary>The runs that belong to this day, earliest first (an interval window's may
    /// spill into the next day).</summary>
    private static IEnumerable<DateTime> On(BackupSchedule schedule, DateTime day)
    {
        switch (schedule.Kind)
        {
            // Weekly with no days chosen runs every day. Times are made distinct and sorted,
            // because Upcoming's count and LatestUtc's keep-the-last both rely on earliest first.
            case ScheduleKind.Weekly when schedule.Days.Count == 0 || schedule.Days.Contains(day.DayOfWeek):
            case ScheduleKind.Monthly when day == MonthlyDate(schedule, day.Year, day.Month):
                return schedule.Times.Distinct().Order().Select(t => day + t.ToTimeSpan());
            case ScheduleKind.Interval when schedule.Days.Count == 0 || schedule.Days.Contains(day.DayOfWeek):
                return Window(schedule, day);
            default:
                return [];
        }
    }

    private static IEnumerable<DateTime> Window(BackupSchedule schedule, DateTime day)
    {
        // The clamp stops a zero step from looping forever; 1440 gives one run per window.
        var step = TimeSpan.FromMinutes(Math.Clamp(schedule.IntervalMinutes, BackupSchedule.MinIntervalMinutes, 1440));
        var open = day + schedule.WindowStart.ToTimeSpan();
        var length = schedule.WindowEnd.ToTimeSpan() - schedule.WindowStart.ToTimeSpan();
        // An end equal to the start means a whole day; an earlier end wraps past midnight. For
        // 22:00–02:00 with a 60-minute step, the runs are 22:00, 23:00, 00:00 and 01:00.
        if (length <= TimeSpan.Zero) length += TimeSpan.FromDays(1);

        for (var time = open; time < open + length; time += step)
            yield return time;
    }

    /// <summary>The schedule's weekday in its week of this month.</summary>
    private static DateTime MonthlyDate(BackupSchedule schedule, int year, int month)
    {
        if (schedule.MonthlyWeek == MonthWeek.Last)
        {
            var last = new DateTime(year, month, DateTime.DaysInMonth(year, month));
            // Steps back from the month's last day. If it is a Friday and Monday is wanted, (5 − 1
            // + 7) % 7 = 4 days back.
            return last.AddDays(-(((int)last.DayOfWeek - (int)schedule.MonthlyDay + 7) % 7));
        }

        var first = new DateTime(year, month, 1);
        // Finds the first matching weekday, then adds seven days per step of MonthlyWeek. If the
        // month starts on a Wednesday and Monday is wanted, (1 − 3 + 7) % 7 = 5 days gives the
        // 6th.
        return first.AddDays(((int)schedule.MonthlyDay - (int)first.DayOfWeek + 7) % 7 + 7 * (int)schedule.MonthlyWeek);
    }
}
