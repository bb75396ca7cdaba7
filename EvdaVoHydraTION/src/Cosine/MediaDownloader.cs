using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Cosine;

/// <summary>
/// Pobiera utwór z Cosine.club przez <c>yt-dlp</c> — wskazuje link z playera, yt-dlp bierze jego najlepsze audio, a ffmpeg zamienia je na MP3.
/// </summary>
public sealed class MediaDownloader
{
    /// <summary>
    /// Optional explicit path to yt-dlp. When it is empty or points at a missing file,
    /// DownloadAsync falls back to detection at call time, so a tool installed after construction
    /// is still found.
    /// </summary>
    private readonly string? _ytDlpPath;

    /// <summary>Domyślny format, do którego konwertujemy.</summary>
    public const string DefaultAudioFormat = "mp3";

    /// <summary>Wyszukiwanie po tytule, gdy Cosine nie dał linku — <c>ytsearch1</c> bierze pierwszy wynik z YouTube.</summary>
    private const string YtSearchPrefix = "ytsearch1:";

    private const int LogTailLines = 40;

    /// <summary>
    /// The process runner and the ffmpeg probe are injectable so downloads can run without starting
    /// real processes. By default they use ExternalProcess.RunAsync and the PATH lookup.
    /// </summary>
    private readonly Func<ProcessStartInfo, CancellationToken, Action<string>?, Task<ExternalProcessResult>> _runner;
    private readonly Func<bool> _hasFfmpeg;

    public MediaDownloader(
        string? ytDlpPath = null,
        Func<ProcessStartInfo, CancellationToken, Action<string>?, Task<ExternalProcessResult>>? runner = null,
        Func<bool>? hasFfmpeg = null)
    {
        _ytDlpPath = ytDlpPath;
        // The lambda passes the line callback through unchanged. Every output line reaches the
        // progress parser and the log tail.
        _runner = runner ?? ((psi, ct, onLine) => ExternalProcess.RunAsync(psi, ct, onLine));
        _hasFfmpeg = hasFfmpeg ?? HasFfmpeg;
    }

    /// <summary>Ścieżka do yt-dlp: jawna (z ustawień) albo pierwsza istniejąca z PATH; <c>null</c>, gdy jej nie ma.</summary>
    public static string? DetectYtDlp(string? configuredPath = null)
    {
        if (!string.IsNullOrWhiteSpace(configuredPath))
        {
            // A configured path that does not exist yields null instead of falling back to PATH.
            // The user sees that their setting is wrong rather than having some other binary used
            // silently.
            return File.Exists(configuredPath.Trim()) ? configuredPath.Trim() : null;
        }

        var onPath = FindInPath("yt-dlp", "yt-dlp.exe");
        if (onPath is not null)
        {
            return onPath;
        }

        // Whatever is on PATH is not always what was used to install the tool (pip --user, a second Python...), and asking every user to edit their
        // PATH is a bad answer — so the common install locations are checked directly.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Candidates are tried in this order, and the first existing file wins. Paths that don't
        // apply on the current OS simply don't exist and are skipped.
        string[] candidates =
        [
            Path.Combine(home, ".local", "bin", "yt-dlp"),
            Path.Combine(home, ".local", "bin", "yt-dlp.exe"),
            "/usr/local/bin/yt-dlp",
            "/opt/homebrew/bin/yt-dlp",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Python", "Scripts", "yt-dlp.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Python", "Scripts", "yt-dlp.exe"),
        ];

        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>Czy ffmpeg jest dostępny (w PATH) — yt-dlp bez niego nie skonwertuje na MP3 i odrzuci żądanie tego formatu.</summary>
    public static bool HasFfmpeg() => FindInPath("ffmpeg", "ffmpeg.exe") is not null;

    /// <summary>Czytelny opis narzędzi do statusu w UI (np. "yt-dlp: &lt;ścieżka&gt;; ffmpeg: nie znaleziono").</summary>
    public static string DescribeTools(string? configuredYtDlpPath = null)
    {
        var ytDlp = DetectYtDlp(configuredYtDlpPath);
        // When detection fails, the configured path is echoed so the user can tell a bad setting
        // from a missing install.
        var ytDlpText = ytDlp ?? (string.IsNullOrWhiteSpace(configuredYtDlpPath) ? "nie znaleziono" : $"nie znaleziono (wskazano: {configuredYtDlpPath})");
        return $"yt-dlp: {ytDlpText}; ffmpeg: {(HasFfmpeg() ? "jest" : "nie znaleziono")}";
    }

    /// <summary>
    /// Throws InvalidOperationException when the request has neither an http(s) URL nor a non-blank
    /// search fallback. A URL always takes precedence over the fallback.
    /// </summary>
    public static IReadOnlyList<string> BuildArguments(MediaDownloadRequest request, string outputTemplate)
    {
        // Tylko adres http(s) idzie do yt-dlp wprost; wszystko inne staje się wyszukiwaniem z prefiksem.
        string target;
        if (IsHttpUrl(request.Url))
        {
            target = request.Url!.Trim();
        }
        else
        {
            if (string.IsNullOrWhiteSpace(request.SearchFallback))
            {
                throw new InvalidOperationException("Nie ma czego pobrać — brak źródła i zapytania zastępczego.");
            }

            // For example, a fallback of "  Artist - Title " becomes "ytsearch1:Artist - Title".
            target = YtSearchPrefix + request.SearchFallback.Trim();
        }

        return
        [
            "--no-playlist", // link może wskazywać album/listę — potrzebny jest tylko ten jeden utwór
            "--newline", // postęp jako zwykłe wiersze, łatwe do odczytania ze strumienia
            "--format", "bestaudio/best",
            "--extract-audio", "--audio-format", request.AudioFormat, "--audio-quality", "0", // "0" = najlepsza dostępna jakość tego kodowania
            "--output", outputTemplate,
            // `--` kończy opcje — cel nigdy nie zostanie odczytany jako opcja yt-dlp.
            "--", target,
        ];
    }

    /// <summary>
    /// Only absolute http or https URIs count. Relative strings, file: and other schemes go down
    /// the search path instead.
    /// </summary>
    private static bool IsHttpUrl(string? value) => Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    /// <summary>
    /// The match is anchored at line start and accepts 1–3 integer digits with optional decimals.
    /// Lines such as "[download] Destination: ..." do not match.
    /// </summary>
    private static readonly Regex ProgressPattern = new(@"^\[download\]\s+(?<pct>\d{1,3}(?:\.\d+)?)%", RegexOptions.Compiled);

    /// <summary>Pozycja postępu z linii yt-dlp w stylu <c>[download]  42.3% of 3.84MiB ...</c>; <c>false</c>, gdy linia tego nie dotyczy.</summary>
    public static bool TryParseProgress(string line, out double percent)
    {
        var match = ProgressPattern.Match(line);
        // Parsing uses the invariant culture. Under a culture with a decimal comma, "42.3" would
        // otherwise fail or misparse.
        if (match.Success && double.TryParse(match.Groups["pct"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out percent))
        {
            // The value is clamped to 0–100 because the regex would also accept values such as
            // "999".
            percent = Math.Clamp(percent, 0, 100);
            return true;
        }

        percent = 0;
        return false;
    }

    /// <summary>
    /// Pobiera do podkatalogu roboczego, potem przenosi do docelowego folderu źródła jako <c>K__&lt;nazwa&gt;.&lt;format&gt;</c>
    /// i zwraca pełną ścieżkę.
    /// </summary>
    public async Task<MediaDownloadResult> DownloadAsync(MediaDownloadRequest request, IProgress<double>? progress, CancellationToken ct)
    {
        // An explicit path is used only if the file exists. Otherwise detection runs with that
        // same path, which returns null for a configured-but-missing path and produces the second
        // error message.
        var ytDlp = !string.IsNullOrEmpty(_ytDlpPath) && File.Exists(_ytDlpPath) ? _ytDlpPath : DetectYtDlp(_ytDlpPath);
        if (ytDlp is null)
        {
            throw new InvalidOperationException(
                string.IsNullOrEmpty(_ytDlpPath)
                    ? "Nie znaleziono yt-dlp — zainstaluj (np. `pip install yt-dlp`) albo wskaż ścieżkę w Ustawieniach (karta Cosine.club)."
                    : $"Nie znaleziono yt-dlp pod wskazaną ścieżką ({_ytDlpPath}) — popraw ją w Ustawieniach (karta Cosine.club) albo zainstaluj yt-dlp.");
        }

        // The ffmpeg check comes before any directory is created, so a missing tool leaves nothing
        // behind on disk.
        if (!_hasFfmpeg())
        {
            throw new InvalidOperationException("Nie znaleziono ffmpeg — yt-dlp potrzebuje go do konwersji na MP3. Zainstaluj ffmpeg i dodaj go do PATH.");
        }

        Directory.CreateDirectory(request.TargetDirectory);
        // Each run gets its own GUID-named subdirectory. Concurrent downloads into the same target
        // folder therefore never see each other's "audio.*" files.
        var tempDirectory = Path.Combine(request.TargetDirectory, $".cosine-tmp-{Guid.NewGuid():N}");
        Directory.CreateDirectory(tempDirectory);
        var outputTemplate = Path.Combine(tempDirectory, "audio.%(ext)s");
        // Keeps only the last LogTailLines (40) output lines. It is returned in the result and is
        // not used in error messages, which use Tail instead.
        var log = new Queue<string>();

        try
        {
            var psi = new ProcessStartInfo(ytDlp)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // ArgumentList passes each argument separately, so titles with spaces or quotes need
            // no shell escaping.
            foreach (var arg in BuildArguments(request, outputTemplate))
            {
                psi.ArgumentList.Add(arg);
            }

            psi.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8"; // yt-dlp pisze o tytułach — na Windowsie stdout domyślnie w cp1252 zabija go wyjątkiem od tytułów spoza tej strony kodowej

            // The callback runs once per output line. The queue is trimmed to 40 entries after
            // each enqueue.
            var result = await _runner(psi, ct, line =>
            {
                log.Enqueue(line);
                while (log.Count > LogTailLines)
                {
                    log.Dequeue();
                }

                if (progress is not null && TryParseProgress(line, out var percent))
                {
                    progress.Report(percent);
                }
            });

            if (result.ExitCode != 0)
            {
                throw new InvalidOperationException($"yt-dlp nie pobrał pliku (kod {result.ExitCode}): {Tail(result)}");
            }

            // Conversion normally leaves "audio.<format>", for example "audio.mp3". The fallback
            // below covers the case where yt-dlp kept a different extension.
            var extractedPath = Path.Combine(tempDirectory, "audio." + request.AudioFormat);
            if (!File.Exists(extractedPath))
            {
                // Gdy nie ma pliku w oczekiwanym formacie, bierzemy pierwszy plik audio.* z katalogu roboczego.
                var any = Directory.EnumerateFiles(tempDirectory, "audio.*").FirstOrDefault();
                if (any is null)
                {
                    throw new InvalidOperationException($"yt-dlp nie zostawił pliku audio ({Tail(result)}).");
                }

                extractedPath = any;
            }

            // A zero-byte output is treated as failure, even though yt-dlp exited with code 0.
            if (new FileInfo(extractedPath).Length == 0)
            {
                throw new InvalidOperationException("yt-dlp zapisał pusty plik — źródło odrzuciło pobranie?");
            }

            // For example, BaseName "Song" with format "mp3" gives "K__Song.mp3". If that file
            // exists, the name becomes "K__Song (2).mp3", and so on.
            var finalPath = NextFreePath(Path.Combine(request.TargetDirectory, "K__" + request.BaseName + "." + request.AudioFormat));
            // The file is moved out of the temporary directory before the finally block deletes
            // it. Only the moved file survives.
            File.Move(extractedPath, finalPath);
            request.onFileMoved?.Invoke(finalPath);
            // Reports 100 explicitly, since the last parsed progress line may have been below 100.
            progress?.Report(100);

            return new MediaDownloadResult(finalPath, Path.GetFileName(finalPath), string.Join("\n", log));
        }
        finally
        {
            // A leftover that cannot be deleted must not fail a download that already did its work — the next run starts in a fresh subdirectory anyway.
            try
            {
                if (Directory.Exists(tempDirectory))
                {
                    Directory.Delete(tempDirectory, recursive: true);
                }
            }
            catch (IOException)
            {
            }
        }
    }

    private static string NextFreePath(string path)
    {
        if (!File.Exists(path))
        {
            return path;
        }

        var directory = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);

        // Suffixes are tried from (2) to (999). After that, the method throws instead of
        // overwriting an existing file.
        for (var i = 2; i < 1000; i++)
        {
            var candidate = Path.Combine(directory, $"{stem} ({i}){extension}");
            if (!File.Exists(candidate))
            {
                return candidate;
            }
        }

        throw new InvalidOperationException($"Nie mogę znaleźć wolnej nazwy dla {Path.GetFileName(path)}.");
    }

    private static string Tail(ExternalProcessResult result)
    {
        // Stderr is preferred because yt-dlp writes its errors there. Stdout is used only when
        // stderr is blank. At most the last 5 non-empty lines are kept, joined with " | ".
        var tail = (string.IsNullOrWhiteSpace(result.Stderr) ? result.Stdout : result.Stderr)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return tail.Length == 0 ? "brak wyjścia" : string.Join(" | ", tail.TakeLast(5));
    }

    /// <summary>Pierwszy istniejący plik o jednej z <paramref name="names"/> na PATH; <c>null</c>, gdy żaden.</summary>
    private static string? FindInPath(params string[] names)
    {
        var pathEnv = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(pathEnv))
        {
            return null;
        }

        foreach (var dir in pathEnv.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            foreach (var name in names)
            {
                // Path.Combine can throw ArgumentException for a malformed PATH entry. That entry
                // is skipped instead of aborting the whole search.
                try
                {
                    var candidate = Path.Combine(dir, name);
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
                catch (ArgumentException)
                {
                }
            }
        }

        return null;
    }
}
