/*
 * Refresh timing: the first attempt falls in the middle of the lease within the jitter, an ended
 * lease is re-checked about a day later, the backoff doubles from 5 minutes with ±20% and stops at
 * a day, the server's retry_after is a floor, and no attempt starts in minutes 00-07 of an hour.
 */
using EvdaVo.License.Client;

namespace HydraTION.Tests.License;

public class RefreshScheduleTests
{
    private static readonly DateTimeOffset Now = new(2025, 3, 1, 10, 20, 0, TimeSpan.Zero);
    private const int Samples = 500;

    private static IEnumerable<DateTimeOffset> Sample(Func<RefreshSchedule, DateTimeOffset> plan)
    {
        var schedule = new RefreshSchedule(new Random(7));
        return Enumerable.Range(0, Samples).Select(_ => plan(schedule));
    }

    private static void AllWithin(IEnumerable<DateTimeOffset> times, TimeSpan min, TimeSpan max)
    {
        foreach (var t in times)
        {
            Assert.InRange(t - Now, min, max);
            Assert.True(t.Offset == TimeSpan.Zero && t.Minute >= RefreshSchedule.ForbiddenMinutesEnd, $"{t:O}");
        }
    }

    [Fact]
    public void The_first_attempt_is_mid_lease_within_the_jitter() =>
        AllWithin(Sample(s => s.FirstAttempt(Now, Now.AddDays(30))),
            TimeSpan.FromDays(10.5), TimeSpan.FromDays(19.5) + TimeSpan.FromHours(1));

    [Fact]
    public void An_ended_lease_is_checked_again_about_a_day_later() =>
        AllWithin(Sample(s => s.FirstAttempt(Now, Now)), TimeSpan.FromHours(22), TimeSpan.FromHours(27));

    [Theory]
    [InlineData(0, 4, 6)]
    [InlineData(1, 4, 6)]
    [InlineData(2, 8, 12)]
    [InlineData(3, 16, 24)]
    [InlineData(10, 1152, 1728 + 60)]
    [InlineData(int.MaxValue, 1152, 1728 + 60)]
    public void Backoff_doubles_and_is_capped_at_a_day(int failures, int minMinutes, int maxMinutes) =>
        AllWithin(Sample(s => s.AfterFailure(Now, failures)),
            TimeSpan.FromMinutes(minMinutes), TimeSpan.FromMinutes(maxMinutes));

    [Theory]
    [InlineData(1, 180, 180)]
    [InlineData(5, 1, 64)]
    public void Retry_after_is_a_floor(int failures, int retryAfterMinutes, int minMinutes) =>
        AllWithin(Sample(s => s.AfterFailure(Now, failures, TimeSpan.FromMinutes(retryAfterMinutes))),
            TimeSpan.FromMinutes(minMinutes), TimeSpan.FromMinutes(Math.Max(retryAfterMinutes, 96) + 60));
}
