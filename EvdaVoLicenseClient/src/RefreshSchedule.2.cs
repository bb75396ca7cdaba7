namespace EvdaVo.License.Client;

/// <summary>Refresh scheduling: the first attempt around half of the verdict's
/// validity with jitter, retries with exponential backoff honouring the server's
/// hint, and no attempt in the first minutes of an hour. Pure arithmetic;
/// timers and the refresh call stay with the caller.</summary>
public sealed class RefreshSchedule
{
    /// <summary>The threshold is validUntil − (validUntil − checkedAt) / 2.</summary>
    public const double ThresholdFraction = 0.5;

    /// <summary>Entry jitter: ±15 % of the interval.</summary>
    public const double DefaultJitter = 0.15;

    /// <summary>Minutes 00–07 of each hour are skipped.</summary>
    public const int ForbiddenMinutesEnd = 8;

    /// <summary>Retry base: 5 min, doubling up to a day.</summary>
    public static readonly TimeSpan FirstRetry = TimeSpan.FromMinutes(5);
    /// <summary>
    /// After jitter, a retry can still land up to 20 % beyond a day.
    /// </summary>
    public static readonly TimeSpan MaxRetry = TimeSpan.FromDays(1);

    private readonly Random _random;
    private readonly double _jitterFraction;

    public RefreshSchedule(Random random, double jitterFraction = DefaultJitter)
    {
        _random = random;
        _jitterFraction = jitterFraction;
    }

    /// <summary>The first attempt falls at the threshold, ± the jitter fraction of the
    /// interval, shifted out of the forbidden minutes.</summary>
    public DateTimeOffset FirstAttempt(DateTimeOffset checkedAt, DateTimeOffset validUntil)
    {
        TimeSpan interval = validUntil - checkedAt;
        // Doubling the zero or negative interval would schedule at or before checkedAt, so a day
        // plus or minus two hours is used instead.
        if (interval <= TimeSpan.Zero)
            // Already at or past validUntil: back off, never refresh on a tight loop meanwhile.
            return AvoidForbiddenMinutes(checkedAt + MaxRetry + Jitter(TimeSpan.FromHours(2)));

        // For example, with checkedAt at day 0 and validUntil at day 10, the attempt falls at day
        // 5 ± 1.5 days.
        TimeSpan offset = interval * ThresholdFraction + Jitter(interval * _jitterFraction);
        return AvoidForbiddenMinutes(checkedAt + offset);
    }

    /// <summary>Retry: 5 min, doubling up to a day, ±20 % jitter; a longer server
    /// <c>Retry-After</c> overrides the base delay.</summary>
    public DateTimeOffset AfterFailure(DateTimeOffset now, int failures, TimeSpan? retryAfter = null)
    {
        // Failures of 0 and 1 both give 5 minutes, and 3 gives 20 minutes. From 10 failures onward
        // the one-day cap applies (5 · 2⁹ min > 1440). The clamp at 20 keeps the shift from
        // overflowing.
        int exponent = Math.Clamp(failures - 1, 0, 20);
        TimeSpan delay = TimeSpan.FromTicks(Math.Min(MaxRetry.Ticks, FirstRetry.Ticks * (1L << exponent)));
        delay += Jitter(delay * 0.2);
        // The server hint only lengthens the delay, never shortens it.
        if (retryAfter is { } backoff && backoff > delay)
            delay = backoff;
        return AvoidForbiddenMinutes(now + delay);
    }

    /// <summary>Moves an instant in minutes 00–07 of its hour to a uniform point between
    /// minute 08 and the end of that hour.</summary>
    public DateTimeOffset AvoidForbiddenMinutes(DateTimeOffset at)
    {
        // The result is always in UTC, even when no shift is needed.
        DateTimeOffset utc = at.ToUniversalTime();
        if (utc.Minute >= ForbiddenMinutesEnd)
            return utc;
        var start = new DateTimeOffset(utc.Year, utc.Month, utc.Day, utc.Hour, 0, 0, TimeSpan.Zero);
        // 480 s is minute 08. Next(3120) yields 0–3119 s, so the result stays inside the same
        // hour, up to 59:59.
        return start.AddSeconds(480 + _random.Next(3120));
    }

    /// <summary>
    /// This is uniform in [−amplitude, +amplitude).
    /// </summary>
    private TimeSpan Jitter(TimeSpan amplitude) => amplitude * (_random.NextDouble() * 2 - 1);
}
