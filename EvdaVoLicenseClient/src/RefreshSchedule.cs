/*
 * Computes when background refreshes run. FirstAttempt aims at half of the verdict's validity
 * period with random jitter. AfterFailure doubles a backoff per consecutive failure, capped at one
 * day. Both pass the result through AvoidForbiddenMinutes, so no attempt starts in the first eight
 * minutes of a UTC hour. All randomness comes from the injected Random, so a seeded instance gives
 * repeatable times.
 */
namespace EvdaVo.License.Client;

/// <summary>
/// Local times at which the refresh attempts are placed.
/// </summary>
public sealed class RefreshSchedule
{
    /// <summary>The first nominal attempt in the middle of the validity period.</summary>
    public const double ThresholdFraction = 0.5;

    public const double DefaultJitter = 0.15;

    /// <summary>First retry after a failure, by policy; backoff grows from it.</summary>
    public static readonly TimeSpan FirstRetry = TimeSpan.FromMinutes(5);

    public static readonly TimeSpan MaxRetry = TimeSpan.FromDays(1);

    /// <summary>
    /// No check lands in the first minutes of an hour.
    /// </summary>
    public const int ForbiddenMinutesEnd = 8;

    private readonly Random _random;
    private readonly double _jitterFraction;

    public RefreshSchedule(Random random, double jitterFraction = DefaultJitter)
    {
        _random = random;
        _jitterFraction = jitterFraction;
    }

    public DateTimeOffset FirstAttempt(DateTimeOffset checkedAt, DateTimeOffset validUntil)
    {
        var period = validUntil - checkedAt;
        if (period <= TimeSpan.Zero)
        {
            // A verdict without a remaining period: wait the longest retry interval.
            return AvoidForbiddenMinutes(checkedAt + MaxRetry + Jitter(TimeSpan.FromHours(2)));
        }

        // For a 30-day period, the base is 15 days, shifted by up to ±4.5 days, giving an attempt
        // between 10.5 and 19.5 days after CheckedAt.
        var due = period * ThresholdFraction + Jitter(period * _jitterFraction);
        return AvoidForbiddenMinutes(checkedAt + due);
    }

    public DateTimeOffset AfterFailure(DateTimeOffset now, int failures, TimeSpan? retryAfter = null)
    {
        // Failures 1, 2 and 3 give 5, 10 and 20 minutes. The one-day cap is reached at failure 10,
        // since 5×512 = 2560 minutes exceeds 1440. The clamp keeps the shift from overflowing and
        // treats zero failures like one.
        var exponent = Math.Clamp(failures - 1, 0, 20);
        var backoff = TimeSpan.FromTicks(Math.Min(
            MaxRetry.Ticks, FirstRetry.Ticks * (1L << exponent)));
        // The ±20% jitter is added after the cap, so a backoff can reach 1.2 days.
        backoff += Jitter(backoff * 0.2);
        // The server's instruction is a floor, never something to undercut.
        if (retryAfter is { } instructed && instructed > backoff)
        {
            backoff = instructed;
        }

        return AvoidForbiddenMinutes(now + backoff);
    }

    /// <summary>Moves an instant past the forbidden first minutes of its hour.</summary>
    public DateTimeOffset AvoidForbiddenMinutes(DateTimeOffset at)
    {
        // The result is always returned with a UTC offset, even when the time is not moved.
        var utc = at.ToUniversalTime();
        if (utc.Minute >= ForbiddenMinutesEnd)
        {
            return utc;
        }

        var hour = new DateTimeOffset(utc.Year, utc.Month, utc.Day, utc.Hour, 0, 0, TimeSpan.Zero);
        // For 14:03 UTC, the result is 14:00 plus 480 to 3599 seconds, which lies between 14:08:00
        // and 14:59:59.
        var extraSeconds = 60 * ForbiddenMinutesEnd + _random.Next(60 * (60 - ForbiddenMinutesEnd));
        return hour.AddSeconds(extraSeconds);
    }

    /// <summary>
    /// The result is uniform over [-amplitude, amplitude).
    /// </summary>
    private TimeSpan Jitter(TimeSpan amplitude) =>
        amplitude * ((_random.NextDouble() * 2) - 1);
}
