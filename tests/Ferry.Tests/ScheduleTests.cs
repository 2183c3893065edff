/*
 * Tests NextDue and Overdue on local times converted through Clock.FromLocal. The Overdue test
 * pins the shared Clock.Override, so the class sits in the "clock" collection, and xUnit does not
 * run it in parallel with other tests in that collection.
 */
using System.Globalization;
using Ferry.Core;
using Xunit;

namespace Ferry.Tests;

[Collection("clock")]
public sealed class ScheduleTests
{
    /// <summary>
    /// Parses "yyyy-MM-dd HH:mm" as local time and converts it to the Clock's long time value.
    /// </summary>
    private static long At(string local) =>
        Clock.FromLocal(DateTime.ParseExact(local, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));

    // 2025-01-15 is a Wednesday. Weekdays: Monday 2, Wednesday 8, Thursday 16.
    [Theory]
    [InlineData(ScheduleKind.Minutes, 45, 0, 0, "2025-01-15 10:00", "2025-01-15 10:45")]
    [InlineData(ScheduleKind.Minutes, 0, 0, 0, "2025-01-15 10:00", "2025-01-15 10:01")]
    [InlineData(ScheduleKind.Hourly, 0, 15, 0, "2025-01-15 10:10", "2025-01-15 10:15")]
    [InlineData(ScheduleKind.Hourly, 0, 15, 0, "2025-01-15 10:20", "2025-01-15 11:15")]
    [InlineData(ScheduleKind.Daily, 0, 1200, 0, "2025-01-15 10:00", "2025-01-15 20:00")]
    [InlineData(ScheduleKind.Daily, 0, 1200, 0, "2025-01-15 20:00", "2025-01-16 20:00")]
    [InlineData(ScheduleKind.Daily, 0, 1200, 0, "2025-01-15 21:00", "2025-01-16 20:00")]
    [InlineData(ScheduleKind.Weekly, 0, 540, 2 | 16, "2025-01-15 10:00", "2025-01-16 09:00")]
    [InlineData(ScheduleKind.Weekly, 0, 540, 2 | 16, "2025-01-16 10:00", "2025-01-20 09:00")]
    [InlineData(ScheduleKind.Weekly, 0, 540, 2 | 16, "2025-01-20 08:00", "2025-01-20 09:00")]
    [InlineData(ScheduleKind.Weekly, 0, 540, 8, "2025-01-15 10:00", "2025-01-22 09:00")]
    [InlineData(ScheduleKind.Weekly, 0, 540, 0, "2025-01-15 10:00", null)]
    [InlineData(ScheduleKind.None, 30, 540, 127, "2025-01-15 10:00", null)]
    public void NextDueFollowsTheSchedule(ScheduleKind kind, int every, int atTime, int weekdays, string after, string? expected)
    {
        // AtTime is minutes past midnight for Daily and Weekly (540 is 09:00, 1200 is 20:00) and
        // the minute of the hour for Hourly. An EveryMinutes of 0 still gives one minute. A run
        // due exactly now moves to the next day, and None or an empty weekday mask yields
        // long.MaxValue.
        var t = new Trigger { Schedule = kind, EveryMinutes = every, AtTime = atTime, Weekdays = weekdays };
        Assert.Equal(expected == null ? long.MaxValue : At(expected), Engine.NextDue(t, At(after)));
    }

    [Theory]
    [InlineData(7, true, 8, 0, true)]
    [InlineData(7, true, 0, 8, true)]
    [InlineData(7, true, 6, 0, false)]
    [InlineData(7, false, 8, 0, false)]
    [InlineData(0, true, 8, 0, false)]
    [InlineData(7, true, 0, 0, false)]
    public void OverdueWhenTheLastGoodRunIsOlderThanAllowed(int overdueDays, bool enabled, int lastOkDaysAgo, int createdDaysAgo, bool expected)
    {
        var now = At("2025-01-15 10:00");
        // Zero days maps to 0, an unset time. That is how a job with no good run falls back to its
        // Created time.
        long DaysAgo(int d) => d == 0 ? 0 : now - d * Fmt.Day;
        var job = new Job
        {
            OverdueDays = overdueDays, Enabled = enabled,
            R = { LastOk = DaysAgo(lastOkDaysAgo), Created = DaysAgo(createdDaysAgo) },
        };
        // Engine.Overdue reads the pinned now; the finally block clears it so later tests see the
        // real clock.
        Clock.Override = () => now;
        try
        {
            Assert.Equal(expected, Engine.Overdue(job));
        }
        finally
        {
            Clock.Override = null;
        }
    }
}
