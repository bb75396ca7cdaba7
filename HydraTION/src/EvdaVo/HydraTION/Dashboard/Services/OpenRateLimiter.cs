/*
 * Allows at most one success per interval: a call passes only when the interval has elapsed since
 * the last success, and the lock stops two concurrent callers from both passing.
 */
using System;

namespace EvdaVo.HydraTION.Dashboard.Services;

public sealed class OpenRateLimiter
{
    private readonly System.TimeSpan _interval;
    private readonly System.Func<System.DateTimeOffset> _now;
    private readonly object _lock = new();
    /// <summary>
    /// Starting at MinValue lets the first call pass.
    /// </summary>
    private System.DateTimeOffset _last = System.DateTimeOffset.MinValue;

    public OpenRateLimiter(System.TimeSpan interval, System.Func<System.DateTimeOffset> now = null)
    {
        _interval = interval;
        _now = now ?? (() => System.DateTimeOffset.UtcNow);
    }

    public bool TryAcquire()
    {
        lock (_lock)
        {
            var now = _now();
            if (now - _last < _interval)
            {
                return false;
            }

            _last = now;
            return true;
        }
    }
}
