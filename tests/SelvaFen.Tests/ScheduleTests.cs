using SelvaFen.Core.Model;
using SelvaFen.Core.Running;
using SelvaFen.Core.Scheduling;

namespace SelvaFen.Tests;

public class ScheduleTests
{
    private static DateTime Local(int month, int day, int hour, int minute = 0)
        => new(2025, month, day, hour, minute, 0, DateTimeKind.Local);

    private static BackupTask Daily(int hour, bool runMissed = true)
        => new() { Schedule = new() { Kind = ScheduleKind.Weekly, Times = [new(hour, 0)], RunMissed = runMissed } };

    [Fact]
    public void NextRunsFollowWeeklyMonthlyAndIntervalSchedules()
    {
        var weekly = new BackupSchedule
        {
            Kind = ScheduleKind.Weekly, Days = [DayOfWeek.Monday, DayOfWeek.Thursday],
            Times = [new(19, 0), new(7, 30)], WakeComputer = true,
        };
        // Wednesday 11 June 2025, evening.
        Assert.Equal([Local(6, 12, 7, 30), Local(6, 12, 19), Local(6, 16, 7, 30), Local(6, 16, 19)],
            ScheduleCalculator.Upcoming(weekly, Local(6, 11, 20), 4));

        var lastFriday = new BackupSchedule
        {
            Kind = ScheduleKind.Monthly, MonthlyWeek = MonthWeek.Last, MonthlyDay = DayOfWeek.Friday, Times = [new(21, 30)],
        };
        Assert.Equal([Local(6, 27, 21, 30), Local(7, 25, 21, 30)], ScheduleCalculator.Upcoming(lastFriday, Local(6, 1, 0), 2));
        lastFriday.SinceUtc = Local(7, 1, 0).ToUniversalTime();
        Assert.Equal(Local(7, 25, 21, 30), ScheduleCalculator.NextAfter(lastFriday, Local(6, 1, 0)));

        // Fridays from 23:00 to 02:00, every 90 minutes: the window runs past midnight, its end is no run.
        var interval = new BackupSchedule
        {
            Kind = ScheduleKind.Interval, Days = [DayOfWeek.Friday], IntervalMinutes = 90,
            WindowStart = new(23, 0), WindowEnd = new(2, 0),
        };
        Assert.Equal([Local(6, 14, 0, 30), Local(6, 20, 23), Local(6, 21, 0, 30)],
            ScheduleCalculator.Upcoming(interval, Local(6, 13, 23, 10), 3));
        Assert.Null(ScheduleCalculator.NextAfter(new BackupSchedule(), Local(6, 1, 0)));

        // The wake timer only heeds enabled tasks that ask for it, a minute ahead.
        var tasks = new[]
        {
            new BackupTask { Schedule = weekly },
            new BackupTask { Schedule = interval },
            new BackupTask { Enabled = false, Schedule = new() { Kind = ScheduleKind.Interval, WakeComputer = true } },
        };
        Assert.Equal(Local(6, 12, 7, 29).ToUniversalTime(),
            ScheduleCalculator.NextWakeUtc(tasks, Local(6, 11, 20).ToUniversalTime(), TimeSpan.FromMinutes(1)));
    }

    [Fact]
    public void PlannerStartsOnTimeRunsAndMissedOnesOnlyWhenAskedAndNotCovered()
    {
        var onTime = Daily(20);
        var missed = Daily(18);
        var notMissed = Daily(18, runMissed: false);
        var covered = Daily(17);
        var marked = Daily(20);
        var manual = new BackupTask();
        var tasks = new[] { onTime, missed, notMissed, covered, marked, manual };

        var marks = new Dictionary<Guid, DateTime> { [marked.Id] = Local(6, 12, 20).ToUniversalTime() };
        var lastRuns = new Dictionary<Guid, DateTime> { [covered.Id] = Local(6, 12, 17, 30).ToUniversalTime() };
        var due = SchedulePlanner.Due(tasks, marks, lastRuns, Local(6, 12, 19).ToUniversalTime(), Local(6, 12, 20, 5).ToUniversalTime());

        Assert.Equal([new DueRun(missed, Local(6, 12, 18).ToUniversalTime(), true), new DueRun(onTime, Local(6, 12, 20).ToUniversalTime(), false)],
            due);
    }

    [Fact]
    public void OverdueFindsLateTasksButNotTheRunningOneAndRepeatsItsEmailAfterItsDays()
    {
        var now = new DateTime(2025, 6, 20, 12, 0, 0, DateTimeKind.Utc);
        BackupTask Alerting() => new() { OverdueAlert = true, OverdueDays = 7, OverdueSinceUtc = now.AddDays(-30) };
        var late = Alerting();
        var neverSucceeded = Alerting();
        var running = Alerting();
        var recent = Alerting();
        var successes = new Dictionary<Guid, DateTime>
        {
            [late.Id] = now.AddDays(-10), [running.Id] = now.AddDays(-10), [recent.Id] = now.AddDays(-5),
        };

        var found = Overdue.Find([late, neverSucceeded, running, recent], successes, now, running.Id);

        Assert.Equal([new OverdueTask(late, 10, now.AddDays(-10), true), new OverdueTask(neverSucceeded, 30, now.AddDays(-30), false)],
            found);
        var overdue = found[0];
        Assert.True(Overdue.ShouldEmail(overdue, null, now));
        Assert.False(Overdue.ShouldEmail(overdue, now.AddDays(-2), now));
        Assert.True(Overdue.ShouldEmail(overdue, now.AddDays(-7), now));
        Assert.True(Overdue.ShouldEmail(overdue, now.AddDays(-12), now));  // sent before this spell began
    }
}
