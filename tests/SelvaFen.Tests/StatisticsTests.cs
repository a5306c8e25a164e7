using SelvaFen.Core.Model;
using SelvaFen.Core.Reporting;
using SelvaFen.Core.Storage;

namespace SelvaFen.Tests;

public class StatisticsTests
{
    private static DateTime Local(int month, int day, int hour) => new(2025, month, day, hour, 0, 0, DateTimeKind.Local);

    [Fact]
    public void RunsAreGroupedByDayWeekAndMonthWithEmptySlotsAndSummed()
    {
        using var dir = new TempFolder();
        var db = new SelvaFenDatabase(new SelvaFenPaths(dir.Path).Database);
        var task = new BackupTask { Name = "Docs", Destination = @"E:\Backup" };
        HistoryTests.Record(db, task, Local(6, 2, 10).ToUniversalTime(), RunStatus.Success);
        HistoryTests.Record(db, task, Local(6, 2, 15).ToUniversalTime(), RunStatus.Failed);
        HistoryTests.Record(db, task, Local(6, 4, 10).ToUniversalTime(), RunStatus.Warning);
        HistoryTests.Record(db, task, Local(7, 1, 10).ToUniversalTime(), RunStatus.Cancelled);
        var runs = new StatisticsReader(db).GetRuns();
        var now = Local(7, 2, 12);

        var days = Statistics.Group(runs, StatsGrouping.Day, Local(6, 1, 0), now, DayOfWeek.Monday);
        Assert.Equal(32, days.Count);
        Assert.Equal((Local(6, 2, 0), Local(6, 3, 0), 2), (days[1].Start, days[1].End, days[1].Runs.Count));
        Assert.Equal([0, 2, 0, 1], days.Take(4).Select(b => b.Runs.Count));
        Assert.Equal([1, 0], days.TakeLast(2).Select(b => b.Runs.Count));

        var weeks = Statistics.Group(runs, StatsGrouping.Week, null, now, DayOfWeek.Sunday);
        Assert.Equal([Local(6, 1, 0), Local(6, 8, 0), Local(6, 15, 0), Local(6, 22, 0), Local(6, 29, 0)], weeks.Select(b => b.Start));
        Assert.Equal([3, 0, 0, 0, 1], weeks.Select(b => b.Runs.Count));
        Assert.Equal([3, 1], Statistics.Group(runs, StatsGrouping.Month, null, now, DayOfWeek.Monday).Select(b => b.Runs.Count));
        Assert.Equal(4, Statistics.Group(runs, StatsGrouping.Run, null, now, DayOfWeek.Monday).Count);

        var summary = Statistics.Summarize(runs);
        Assert.Equal(new StatsSummary(4, 1, 1, 1, 1, 400, TimeSpan.FromMinutes(5)), summary);
        Assert.Equal(0.5, summary.CompletedShare);
    }

    [Fact]
    public void SpaceForecastTellsFillingFromNotFillingAndTooFewRuns()
    {
        var t0 = new DateTime(2025, 6, 1, 0, 0, 0, DateTimeKind.Utc);
        SpaceSample Sample(string destination, int day, long free) => new(day, Guid.Empty, 0, destination, t0.AddDays(day), free, 1_000_000);
        var space = new List<SpaceSample>
        {
            Sample(@"E:\Backup", 0, 500_000), Sample(@"F:\Other", 0, 700_000), Sample(@"G:\", 0, 100),
            Sample(@"E:\Backup", 3, 497_000), Sample(@"F:\Other\", 4, 710_000), Sample(@"G:\", 8, 50),
            Sample(@"E:\Backup", 6, 494_000), Sample(@"F:\Other", 9, 705_000),
            Sample(@"E:\Backup", 9, 491_000), Sample(@"F:\Other", 12, 715_000),
        };

        var forecasts = Statistics.Forecasts(space, t0.AddDays(10),
            [@"E:\Backup", @"e:\backup\", @"F:\Other", @"G:\", @"H:\"]);

        Assert.Equal([@"E:\Backup", @"F:\Other", @"G:\"], forecasts.Select(f => f.Destination));
        var filling = forecasts[0];
        Assert.Equal((ForecastState.Filling, 491_000L, t0.AddDays(9)), (filling.State, filling.Free, filling.MeasuredUtc));
        Assert.Equal(1000, filling.BytesPerDay, 6);
        Assert.Equal(490, filling.DaysLeft, 6);
        Assert.Equal(ForecastState.NotFilling, forecasts[1].State);
        Assert.Equal(ForecastState.TooFewRuns, forecasts[2].State);
    }
}
