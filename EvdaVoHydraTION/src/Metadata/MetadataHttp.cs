/*
 * Gives the metadata providers a shared HTTP setup and matching helpers: a client with a fixed
 * User-Agent and a JSON Accept header, text normalization with loose title and duration checks for
 * judging candidate matches, and a rate limiter that spaces out requests. The static helpers hold
 * no state; a RateLimiter instance keeps its last-request time for every caller that shares it.
 */
using System.Net.Http;
using System.Net.Http.Headers;

namespace EvdaVo.HydraTION.Metadata;

/// <summary>Política HTTP compartida de los proveedores de tags: una cita útil y un ritmo medido.</summary>
public static class MetadataHttp
{
    public const string UserAgent = "EvdaVo.HydraTION/1.0 (+https://hydration.example)";

    public static HttpClient CreateClient(TimeSpan? timeout = null)
    {
        // A null timeout means 30 seconds.
        var client = new HttpClient { Timeout = timeout ?? TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        return client;
    }

    /// <summary>Minúsculas, sin puntuación ni espacios dobles: "Déjà vu (Remix)" → "deja vu remix".</summary>
    public static string Normalize(string s) =>
        string.Join(' ', new string(s.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray())
                                     .Split(' ', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>Coincidencia elástica de cadenas normalizadas, para no penalizar versiones y subtítulos.</summary>
    public static bool TitlesMatch(string a, string b)
    {
        var x = Normalize(a); var y = Normalize(b);
        // Text made only of punctuation normalizes to "", and every string contains "", so empty
        // input is refused here rather than matching everything.
        if (x.Length == 0 || y.Length == 0) return false;
        return x == y || x.Contains(y) || y.Contains(x);
    }

    /// <summary>¿La duración del medio está cerca de la esperada (tolerancia en segundos)?</summary>
    public static bool DurationMatches(TimeSpan? expected, int? actualSeconds, int toleranceSeconds = 4)
    {
        if (expected == null || actualSeconds == null) return true;   // sin dato → no descartamos
        // Example with the 4 s default: expected 3:30 (210 s) and actual 213 gives 3, a match;
        // actual 215 gives 5, no match.
        return Math.Abs(expected.Value.TotalSeconds - actualSeconds.Value) <= toleranceSeconds;
    }

    /// <summary>Ritmo mínimo entre peticiones al mismo origen (MusicBrainz: 1 msg/s).</summary>
    public sealed class RateLimiter(TimeSpan minInterval)
    {
        private readonly SemaphoreSlim _gate = new(1, 1);
        /// <summary>
        /// MinValue makes the first call go through without waiting.
        /// </summary>
        private DateTime _last = DateTime.MinValue;

        public async Task WaitAsync(CancellationToken ct)
        {
            await _gate.WaitAsync(ct);
            try
            {
                // The gate is held during the delay, so callers queue and each waits from the
                // previous stamp. Example with 1 s: a call at t=0 and the next at t=0.3 waits 0.7
                // s.
                var wait = _last + minInterval - DateTime.UtcNow;
                if (wait > TimeSpan.Zero) await Task.Delay(wait, ct);
                _last = DateTime.UtcNow;
            }
            finally { _gate.Release(); }
        }
    }
}
