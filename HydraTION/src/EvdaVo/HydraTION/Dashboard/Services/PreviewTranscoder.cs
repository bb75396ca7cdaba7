/*
 * Resolves an audio file to a path and MIME type the browser can play. Files with a
 * browser-playable extension, and any file on systems other than macOS, are returned unchanged.
 * Other files are converted once by afconvert into a cached M4A named by a content key, and
 * concurrent requests for the same key share one conversion.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// Odsłuch ścieżek w przeglądarce. Formaty, które przeglądarka gra sama (MP3, WAV, OGG/Opus, M4A/AAC),
/// idą bez zmian. Pozostałe na macOS są dekodowane przez afconvert (CoreAudio) do M4A z AAC 256 kb/s
/// w katalogu podręcznym; klucz pliku wynika ze ścieżki, rozmiaru i czasu ostatniego zapisu, więc zmiana
/// źródła daje nowy plik. Poza macOS — sam plik źródłowy.
public sealed class PreviewTranscoder
{
    /// <summary>
    /// Extensions are lowercased before lookup, so ".MP3" also matches.
    /// </summary>
    private static readonly HashSet<string> BrowserSafe = new()
    {
        ".mp3", ".wav", ".ogg", ".opus", ".m4a", ".aac"
    };

    private string _cacheDirectory;
    /// <summary>
    /// Holds one semaphore per cache key, so the same source is converted only once while different
    /// sources convert in parallel.
    /// </summary>
    private readonly Dictionary<string, SemaphoreSlim> _locks = new();

    public PreviewTranscoder(string cacheDirectory) => _cacheDirectory = cacheDirectory;

    /// <summary>
    /// For "Song.FLAC" the extension lowercases to ".flac", which isn't in the set, so this returns
    /// true.
    /// </summary>
    public static bool NeedsTranscode(string path)
        => !BrowserSafe.Contains(Path.GetExtension(path).ToLowerInvariant());

    public static string ContentTypeFor(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".mp3" => "audio/mpeg",
        ".wav" => "audio/wav",
        ".m4a" or ".aac" => "audio/mp4",
        ".ogg" or ".opus" => "audio/ogg",
        ".flac" => "audio/flac",
        _ => "application/octet-stream"
    };

    public async Task<(string Path, string ContentType)> GetPlayableAsync(string originalPath, CancellationToken ct)
    {
        if (!NeedsTranscode(originalPath) || !OperatingSystem.IsMacOS())
            return (originalPath, ContentTypeFor(originalPath));

        var info = new FileInfo(originalPath);
        // The key hashes "path|length|ticks" and keeps the first 24 of SHA-1's 40 hex digits. A
        // change in size or write time therefore gives a new key and a fresh conversion.
        string key = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(
            $"{originalPath}|{info.Length}|{info.LastWriteTimeUtc.Ticks}"))) [..24];
        Directory.CreateDirectory(_cacheDirectory);
        string cached = Path.Combine(_cacheDirectory, key + ".m4a");
        if (File.Exists(cached)) return (cached, "audio/mp4");

        SemaphoreSlim gate;
        // The dictionary lock only covers finding or creating the semaphore; the conversion itself
        // waits on that semaphore instead.
        lock (_locks) gate = _locks.TryGetValue(key, out var existing) ? existing : _locks[key] = new SemaphoreSlim(1, 1);
        await gate.WaitAsync(ct);
        try
        {
            // A request that waited behind another's conversion finds the finished file here and
            // returns without converting again.
            if (File.Exists(cached)) return (cached, "audio/mp4");
            // Writing to ".part" and then moving the file means the cached path only ever appears
            // as a complete file.
            string tmp = cached + ".part";
            var psi = new ProcessStartInfo("/usr/bin/afconvert");
            foreach (string arg in new[] { "-f", "m4af", "-d", "aac", "-b", "256000", "-q", "127", "-s", "2", originalPath, tmp })
                psi.ArgumentList.Add(arg);
            try
            {
                var result = await ExternalProcess.RunAsync(psi, ct);
                if (result.ExitCode != 0 || !File.Exists(tmp))
                {
                    // Uses the last non-blank stderr line; for "warn\nbad input\n\n" the message
                    // becomes "afconvert: bad input".
                    string detail = result.Stderr.Split('\n').LastOrDefault(l => l.Trim().Length > 0)?.Trim() ?? "błąd konwersji";
                    throw new InvalidOperationException("afconvert: " + detail);
                }
                File.Move(tmp, cached, overwrite: true);
                return (cached, "audio/mp4");
            }
            finally
            {
                // Removes a partial output after a failure or cancellation; after a successful
                // move the temporary file no longer exists.
                if (File.Exists(tmp)) File.Delete(tmp);
            }
        }
        finally
        {
            gate.Release();
        }
    }
}
