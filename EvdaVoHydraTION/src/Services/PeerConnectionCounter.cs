/*
 * Records each peer socket by incrementing a total and, when the current async flow is inside
 * EnterDownload, a download total. It also updates a per-second bucket of connection count and
 * highest last-known descriptor value. When a socket arrives in a new second, the previous bucket
 * is queued and buckets older than 120 seconds are dropped. The peak queries scan the open bucket
 * and the queue under the same lock, while PeerAdmissionGate reads Total and InDownloadContext.
 */
using System.Net.Sockets;

namespace EvdaVo.HydraTION.Services;

/// <summary>
/// Licznik połączeń z peerami: suma, połączenia w ścieżce pobrania oraz szczyty połączeń i
/// deskryptorów na sekundę z ostatnich 120 s. Wspólny mianownik telemetrii i hamulca zalewu
/// połączeń (<see cref="PeerAdmissionGate"/>).
/// </summary>
public sealed class PeerConnectionCounter
{
    public PeerConnectionCounter(
        Func<DateTimeOffset>? now = null,
        Func<int?>? lastKnownFd = null)
    {
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _lastKnownFd = lastKnownFd;
    }

    public long Total => Interlocked.Read(ref _total);
    public long InDownload => Interlocked.Read(ref _inDownloadTotal);
    /// <summary>Połączenie zgłoszone w ścieżce faktycznego pobrania — grzeczny zakres hamulca zalewu połączeń.</summary>
    public bool InDownloadContext => _inDownload.Value;

    public void OnSocket(Socket socket)
    {
        try
        {
            Interlocked.Increment(ref _total);
            // The download total follows the AsyncLocal flag, so only sockets reported from a flow
            // that called EnterDownload count here.
            if (_inDownload.Value) Interlocked.Increment(ref _inDownloadTotal);

            var second = _now().ToUnixTimeSeconds();
            // Without a descriptor source the recorded maximum stays 0.
            var fd = _lastKnownFd?.Invoke() ?? 0;
            lock (_lock)
            {
                if (second != _currentSecond)
                {
                    // The long.MinValue sentinel means no bucket exists yet, so nothing is queued
                    // on the very first socket.
                    if (_currentSecond != long.MinValue)
                        _closed.Enqueue((_currentSecond, _currentCount, _currentMaxFd));
                    // E.g. a socket at second 1000 drops queued buckets from seconds before 880;
                    // pruning happens only when a new second starts.
                    while (_closed.Count > 0 && _closed.Peek().Second < second - 120)
                        _closed.Dequeue();
                    _currentSecond = second;
                    _currentCount = 0;
                    _currentMaxFd = 0;
                }
                _currentCount++;
                if (fd > _currentMaxFd) _currentMaxFd = fd;
            }
        }
        catch
        {
            // telemetria nigdy nie przerywa połączenia
        }
    }

    /// <summary>Oznacza połączenia zgłoszone w ścieżce faktycznego pobrania.</summary>
    public IDisposable EnterDownload()
    {
        // EnterDownload is synchronous, so the flag stays set in the caller's flow and in async
        // work it starts until the returned object is disposed.
        _inDownload.Value = true;
        return new Reset(_inDownload);
    }

    public int PeakPerSecondSince(DateTimeOffset since)
    {
        var sinceSecond = since.ToUnixTimeSeconds();
        lock (_lock)
        {
            // The still-open current bucket is included, so a burst in progress shows up before
            // its second closes.
            var peak = _currentSecond >= sinceSecond ? _currentCount : 0;
            foreach (var closed in _closed)
                if (closed.Second >= sinceSecond && closed.Count > peak) peak = closed.Count;
            return peak;
        }
    }

    /// <summary>
    /// Największy znany poziom deskryptorów procesu w chwili połączenia, w sekundach od
    /// <paramref name="since"/> (historia z ostatnich 120 s).
    /// </summary>
    public int PeakFdAtCallSince(DateTimeOffset since)
    {
        var sinceSecond = since.ToUnixTimeSeconds();
        lock (_lock)
        {
            var peak = _currentSecond >= sinceSecond ? _currentMaxFd : 0;
            foreach (var closed in _closed)
                if (closed.Second >= sinceSecond && closed.MaxFd > peak) peak = closed.MaxFd;
            return peak;
        }
    }

    private sealed class Reset(AsyncLocal<bool> local) : IDisposable
    {
        public void Dispose() => local.Value = false;
    }

    private readonly Lock _lock = new();
    private readonly AsyncLocal<bool> _inDownload = new();
    private readonly Func<DateTimeOffset> _now;
    private readonly Func<int?>? _lastKnownFd;
    private readonly Queue<(long Second, int Count, int MaxFd)> _closed = new();
    private long _currentSecond = long.MinValue;
    private int _currentCount;
    private int _currentMaxFd;
    private long _total;
    private long _inDownloadTotal;
}
