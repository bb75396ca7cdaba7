using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EvdaVo.HydraTION.Metadata;

/// <summary>
/// Wspólne klocki pod darmowe API: jeden HttpClient z User-Agentem (MusicBrainz odrzuca żądania
/// bez niego), limiter „nie częściej niż co N" i normalizacja tytułów do dopasowania.
/// </summary>
public static class MetadataHttp
{
    /// <summary>MusicBrainz każe podać kontakt — bez niego dostaje 403.</summary>
    public const string UserAgent = "EvdaVo.HydraTION/1.0 (+https://hydration.example)";

    public static HttpClient CreateClient(TimeSpan? timeout = null)
    {
        // Default timeout is 30 s when none is given.
        var client = new HttpClient { Timeout = timeout ?? TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        return client;
    }

    /// <summary>Przybliżone wymogi API: MusicBrainz 1 rq/s, Discogs ~1.1 s/rq.</summary>
    public sealed class RateLimiter
    {
        private readonly TimeSpan _minInterval;
        private readonly SemaphoreSlim _gate = new(1, 1);
        /// <summary>
        /// MinValue makes the first call proceed without delay.
        /// </summary>
        private DateTime _last = DateTime.MinValue;

        public RateLimiter(TimeSpan minInterval) => _minInterval = minInterval;

        public async Task WaitAsync(CancellationToken ct)
        {
            // The semaphore serialises callers, so concurrent waiters are spaced out one after
            // another rather than all released after a single delay.
            await _gate.WaitAsync(ct);
            try
            {
                var wait = _last + _minInterval - DateTime.UtcNow;
                if (wait > TimeSpan.Zero) await Task.Delay(wait, ct);
                // Stamped after the delay, so the interval is measured from when the previous
                // caller actually proceeded.
                _last = DateTime.UtcNow;
            }
            finally
            {
                _gate.Release();
            }
        }
    }

    /// <summary>Usuwa wielkość liter i interpunkcję.</summary>
    public static string Normalize(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (char c in s.ToLowerInvariant())
            sb.Append(char.IsLetterOrDigit(c) ? c : ' ');
        // Punctuation becomes spaces and runs collapse: "Like-U  Better!" → "like u better".
        return string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Tytułowe dopasowanie tolerancyjne: jeden tytuł zawiera drugi po normalizacji
    /// ("Like U Better" ↔ "Like U Better (Jazzy Mix)").
    /// </summary>
    public static bool TitlesMatch(string a, string b)
    {
        string na = Normalize(a), nb = Normalize(b);
        // Empty strings after normalisation never match; otherwise "" would be contained in every
        // title.
        if (na.Length == 0 || nb.Length == 0) return false;
        // Containment is plain substring, so "love" also matches "glove" after normalisation.
        return na == nb || na.Contains(nb) || nb.Contains(na);
    }

    /// <summary>
    /// Czy długość utworu ze źródła zgadza się z plikiem — wykrywa zły edit, bootleg czy złącz.
    /// Gdy któraś strona nie zna długości, nie odrzuca.
    /// </summary>
    public static bool DurationMatches(TimeSpan? expected, int? actualSeconds, int toleranceSeconds = 4)
    {
        if (expected is null || actualSeconds is null) return true;
        // Example with the default tolerance: file 289 s against 293 s matches, against 294 s does
        // not.
        return Math.Abs(expected.Value.TotalSeconds - actualSeconds.Value) <= toleranceSeconds;
    }
}
