namespace SelvaFen.Core.Model;

public sealed class BackupSchedule
{
    /// <summary>Schedules never run more often than this.</summary>
    public const int MinIntervalMinutes = 5;

    public ScheduleKind Kind { get; set; } = ScheduleKind.Manual;

    /// <summary>Which days, for Daily/Weekdays; empty means every day.</summary>
    public List<DayOfWeek> Days { get; set; } = [];

    /// <summary>
    /// Together with MonthlyDay this picks one weekday of the month, by default the first Monday.
    /// </summary>
    public MonthWeek MonthlyWeek { get; set; } = MonthWeek.First;   // for Monthly
    public DayOfWeek MonthlyDay { get; set; } = DayOfWeek.Monday;

    /// <summary>Times of day it runs; several = several separate runs.</summary>
    public List<TimeOnly> Times { get; set; } = [new TimeOnly(20, 0)];
    public int IntervalMinutes { get; set; } = 60; // for Interval

    /// <summary>
    /// The default window runs past midnight, so WindowEnd may be earlier than WindowStart.
    /// </summary>
    public TimeOnly WindowStart { get; set; } = new(22, 0); // for Continuous
    public TimeOnly WindowEnd { get; set; } = new(6, 0);

    public bool RunMissed { get; set; } = true;
    public bool WakeComputer { get; set; } = false;

    /// <summary>When the schedule came into effect (UTC). Scheduled times count from then
    /// rather than from before it.</summary>
    public DateTime SinceUtc { get; set; } = DateTime.MinValue;
}
