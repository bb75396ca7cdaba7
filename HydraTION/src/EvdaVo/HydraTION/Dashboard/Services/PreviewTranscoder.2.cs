using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>
/// Odsłuch w przeglądarce. Pliki, które przeglądarka odtwarza sama (MP3, WAV, OGG/Opus, M4A/AAC),
/// idą wprost. Resztę, np. FLAC, na macOS konwertuje <c>afconvert</c> do M4A/AAC 256 kb/s.
/// Wyniki leżą w katalogu podręcznym pod kluczem z SHA-1 ścieżki, rozmiaru i czasu modyfikacji pliku.
/// </summary>
public sealed class PreviewTranscoder
{
    private readonly string _cacheDirectory;
    private readonly Dictionary<string, SemaphoreSlim> _locks = new();

    private static readonly HashSet<string> BrowserSafe = [".mp3", ".wav", ".ogg", ".opus", ".m4a", ".aac"];

    public PreviewTranscoder(string cacheDirectory) { _cacheDirectory = cacheDirectory; }

    public static bool NeedsTranscode(string path) => !BrowserSafe.Contains(Path.GetExtension(path).ToLowerInvariant());

    public static string ContentTypeFor(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".mp3" => "audio/mpeg",
        ".wav" => "audio/wav",
        ".m4a" or ".aac" => "audio/mp4",
        ".ogg" or ".opus" => "audio/ogg",
        ".flac" => "audio/flac",
        _ => "application/octet-stream",
    };

    /// <summary>
    /// Ścieżka i typ MIME pliku gotowego do odtworzenia w przeglądarce. Jest to oryginał albo
    /// przekonwertowana kopia z katalogu podręcznego.
    /// </summary>
    public async Task<(string Path, string ContentType)> GetPlayableAsync(string originalPath, CancellationToken ct)
    {
        // On systems other than macOS, formats that need conversion are still returned as the
        // original, with the MIME type from ContentTypeFor.
        if (!NeedsTranscode(originalPath) || !OperatingSystem.IsMacOS()) return (originalPath, ContentTypeFor(originalPath));
        var info = new FileInfo(originalPath);
        // Path, size and write time all go into the key, so an edited file gets a new cache entry;
        // the 24 hex digits are the first 96 bits of the SHA-1.
        var key = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes($"{originalPath}|{info.Length}|{info.LastWriteTimeUtc.Ticks}"))).Substring(0, 24);
        Directory.CreateDirectory(_cacheDirectory);
        var cached = Path.Combine(_cacheDirectory, key + ".m4a");
        if (File.Exists(cached)) return (cached, "audio/mp4");
        SemaphoreSlim gate;
        // One semaphore per key means only one afconvert runs per file; entries are never removed
        // from _locks.
        lock (_locks) gate = _locks.TryGetValue(key, out var existing) ? existing : _locks[key] = new SemaphoreSlim(1, 1);
        await gate.WaitAsync(ct);
        try
        {
            // Checked again inside the gate because a waiter may find the file already produced by
            // the holder.
            if (File.Exists(cached)) return (cached, "audio/mp4");
            // Output goes to a .part file and is then moved into place, so a readable cached name
            // is always a finished conversion.
            var tmp = cached + ".part";
            var psi = new ProcessStartInfo("/usr/bin/afconvert");
            foreach (var arg in new[] { "-f", "m4af", "-d", "aac", "-b", "256000", "-q", "127", "-s", "2", originalPath, tmp })
                psi.ArgumentList.Add(arg);
            try
            {
                var result = await ExternalProcess.RunAsync(psi, ct);
                // A zero exit without an output file also counts as failure; the last non-empty
                // stderr line becomes the message.
                if (result.ExitCode != 0 || !File.Exists(tmp)) throw new InvalidOperationException("afconvert: " + (result.Stderr.Split('\n').LastOrDefault(l => l.Trim().Length > 0)?.Trim() ?? "błąd konwersji"));
                File.Move(tmp, cached, overwrite: true);
                return (cached, "audio/mp4");
            }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
        finally { gate.Release(); }
    }
}
