/*
 * Turns a music file into a temporary mono 48 kHz 24-bit WAV by running afconvert, then judges
 * whether the result can be used. PrepareAsync reads the file's header to find its real format and
 * estimates the output size from the tag duration. It checks disk space and the RIFF size cap,
 * then runs the converter under a process-wide lock and a time limit. Afterwards it measures the
 * WAV's data chunk against the expected length to flag truncated output, and it sorts failures by
 * the converter's error text. Every temporary file carries the process id in its name, which lets
 * CleanOrphans remove leftovers after a crash.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Metadata;

/// <summary>
/// Converts a source file into a temporary mono 48 kHz 24-bit WAV for analysis with macOS
/// <c>afconvert</c>. The library file itself is never changed.
/// </summary>
public sealed class AnalysisDecoder
{
    public const string AfconvertPath = "/usr/bin/afconvert";
    public const int DecoderVersion = 1;
    public const int SampleRate = 48_000;
    public const int BytesPerSample = 3;
    /// <summary>
    /// Equals uint.MaxValue, the largest size a 32-bit RIFF size field can hold; PrepareAsync
    /// refuses larger estimated outputs before converting.
    /// </summary>
    public const long RiffLimitBytes = 4_294_967_295L;
    private const string Prefix = "hydration-analiza-";
    /// <summary>
    /// Upper bitrates that LooksTruncated uses to derive the shortest plausible duration from a
    /// lossy stream's byte count.
    /// </summary>
    public const double MpegMaxBitsPerSecond = 640_000.0;
    public const double OtherLossyMaxBitsPerSecond = 1_000_000.0;
    /// <summary>
    /// Matches exactly the names PrepareAsync builds: the prefix, the process id, 32 lowercase hex
    /// digits from a GUID in N format, then .wav or .src plus a 2 to 4 character extension; the
    /// captured id lets CleanOrphans test whether the owner still runs.
    /// </summary>
    private static readonly Regex OwnFile = new(@"\Ahydration-analiza-(\d+)-[0-9a-f]{32}\.(wav|src\.[a-z0-9]{2,4})\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Static, so all decoder instances in the process share it and only one afconvert runs at a
    /// time.
    /// </summary>
    private static readonly SemaphoreSlim OneAtATime = new(1, 1);
    public static readonly TimeSpan UnknownFailureRetry = TimeSpan.FromMinutes(10);
    private static readonly Regex InputFormatError = new(@"Couldn't open input file \('(typ|dta|fmt)\?'\)", RegexOptions.CultureInvariant);
    private static readonly Regex OsStatus = new(@"\((-\d+)\)", RegexOptions.CultureInvariant);
    /// <summary>
    /// OSStatus values that Classify treats as environment problems rather than faults of the file.
    /// </summary>
    private static readonly HashSet<int> EnvironmentStatuses = new() { -54, -61, -34, -43, -36 };
    /// <summary>
    /// Formats whose tag duration is compared directly with the output length; any other extension
    /// falls back to the byte-count test.
    /// </summary>
    private static readonly HashSet<string> HeaderLengthFormats = new(StringComparer.OrdinalIgnoreCase) { ".flac", ".wav", ".wave", ".aif", ".aiff", ".aifc", ".m4a", ".mp4", ".alac" };
    private static readonly HashSet<string> MpegAudioFormats = new(StringComparer.OrdinalIgnoreCase) { ".mp3", ".mp2", ".mpga" };

    public enum FailureKind { InputFormat, Environment, Unknown }

    private readonly string tempDirectory;
    private readonly string afconvertPath;
    private readonly Func<ProcessStartInfo, CancellationToken, Task<ExternalProcessResult>> _runner;
    private readonly Func<string, long> _freeBytes;
    private readonly Func<string, TimeSpan?> _duration;
    private readonly Func<string, long?> _audioStreamBytes;

    /// <summary>
    /// Every delegate left null falls back to the real behaviour: ExternalProcess for running,
    /// DriveInfo for free space, and TagLib for duration and stream size.
    /// </summary>
    public AnalysisDecoder(
        string tempDirectory,
        Func<ProcessStartInfo, CancellationToken, Task<ExternalProcessResult>>? runner = null,
        Func<string, long>? freeBytes = null,
        Func<string, TimeSpan?>? duration = null,
        string afconvertPath = AfconvertPath,
        Func<string, long?>? audioStreamBytes = null)
    {
        this.tempDirectory = tempDirectory;
        this.afconvertPath = afconvertPath;
        _runner = runner ?? ((psi, ct) => ExternalProcess.RunAsync(psi, ct));
        _freeBytes = freeBytes ?? (dir => new DriveInfo(dir).AvailableFreeSpace);
        _duration = duration ?? ReadDuration;
        _audioStreamBytes = audioStreamBytes ?? ReadAudioStreamBytes;
    }

    /// <summary>
    /// The input-format pattern is tested first, so stderr that contains both that error and a
    /// listed status counts as InputFormat. Otherwise only the first parenthesised negative number
    /// is parsed: a listed value yields Environment, while any other number or none yields Unknown.
    /// </summary>
    public static FailureKind Classify(string stderr)
    {
        if (InputFormatError.IsMatch(stderr)) return FailureKind.InputFormat;
        var os = OsStatus.Match(stderr);
        if (os.Success && int.TryParse(os.Groups[1].Value, CultureInfo.InvariantCulture, out var status) && EnvironmentStatuses.Contains(status))
            return FailureKind.Environment;
        return FailureKind.Unknown;
    }

    public static bool LooksTruncated(string extension, double wavSeconds, TimeSpan? tagLength, long? audioStreamBytes)
    {
        // An empty or negative output length counts as truncated for every format.
        if (wavSeconds <= 0) return true;
        // The tag length may exceed the output by at most the larger of 2% and 2 s. A 300 s tag
        // allows 6 s, so a 290 s WAV fails and a 295 s WAV passes. Without a tag length the result
        // is false.
        if (HeaderLengthFormats.Contains(extension))
            return tagLength is { } length && length.TotalSeconds - wavSeconds > Math.Max(0.02 * length.TotalSeconds, 2.0);
        // Without a stream size there is nothing to compare, so lossy output is then accepted.
        if (audioStreamBytes is not { } bytes) return false;
        var maximumBitsPerSecond = MpegAudioFormats.Contains(extension) ? MpegMaxBitsPerSecond : OtherLossyMaxBitsPerSecond;
        // The byte count at the maximum bitrate gives a minimum duration, and output under half of
        // it fails. For example, 8,000,000 MP3 bytes give 64,000,000 / 640,000 = 100 s, so a WAV
        // under 50 s is truncated.
        return wavSeconds < 0.5 * (bytes * 8.0 / maximumBitsPerSecond);
    }

    /// <summary>
    /// Identifies the container from the file's magic numbers only; null when the header is
    /// unknown, too short or unreadable.
    /// </summary>
    public static string? SniffExtension(string path)
    {
        try
        {
            // Twelve bytes cover the longest check, the form type at offset 8 of RIFF and FORM
            // headers; shorter files yield null.
            Span<byte> h = stackalloc byte[12];
            using var f = File.OpenRead(path);
            if (f.Read(h) < 12) return null;
            if (h[..4].SequenceEqual("FORM"u8) && (h[8..12].SequenceEqual("AIFF"u8) || h[8..12].SequenceEqual("AIFC"u8))) return ".aiff";
            if (h[..4].SequenceEqual("fLaC"u8)) return ".flac";
            if (h[..4].SequenceEqual("RIFF"u8) && h[8..12].SequenceEqual("WAVE"u8)) return ".wav";
            // Any file with ftyp at offset 4 maps to .m4a, the name SameFormat also uses for .mp4
            // and .alac.
            if (h[4..8].SequenceEqual("ftyp"u8)) return ".m4a";
            if (h[..4].SequenceEqual("OggS"u8)) return ".ogg";
            if (h[..3].SequenceEqual("ID3"u8)) return ".mp3";
            // Every second byte that passes this mask also passes the one below, so this test must
            // stay first for .aac to be reported at all.
            if (h[0] == 0xFF && (h[1] & 0xF6) == 0xF0) return ".aac";
            if (h[0] == 0xFF && (h[1] & 0xE0) == 0xE0) return ".mp3";
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Compares extensions after folding aliases onto the names SniffExtension returns, so a .aif
    /// file sniffed as .aiff is not a mismatch.
    /// </summary>
    private static bool SameFormat(string a, string b)
    {
        static string Norm(string e) => e.ToLowerInvariant() switch
        {
            ".aif" or ".aifc" => ".aiff",
            ".mp4" or ".alac" => ".m4a",
            ".wave" => ".wav",
            ".mp2" or ".mpga" => ".mp3",
            var x => x,
        };
        return Norm(a) == Norm(b);
    }

    /// <summary>
    /// Returns the data chunk's length in seconds, assuming the mono 48 kHz 24-bit layout that
    /// Arguments requests, because the fmt chunk is not read. A 1,440,000-byte data chunk gives
    /// 1,440,000 / 144,000 = 10 s.
    /// </summary>
    public static double? WavSeconds(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            using var reader = new BinaryReader(fs);
            if (fs.Length < 12 || new string(reader.ReadChars(4)) != "RIFF") return null;
            // Skips the RIFF size field; the walk relies on the file length and the chunk sizes
            // instead.
            reader.ReadUInt32();
            if (new string(reader.ReadChars(4)) != "WAVE") return null;
            while (fs.Position + 8 <= fs.Length)
            {
                var id = new string(reader.ReadChars(4));
                var size = reader.ReadUInt32();
                // The declared size is capped by the bytes actually left, so a cut-off file
                // reports its shorter real length.
                if (id == "data") return Math.Min(size, fs.Length - fs.Position) / (double)(SampleRate * BytesPerSample);
                // A chunk of odd size is followed by one pad byte, hence size & 1.
                fs.Seek(size + (size & 1), SeekOrigin.Current);
            }
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    public static string DefaultTempDirectory()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".hydration", "tmp");

    /// <summary>
    /// afconvert arguments: a mono, little-endian 24-bit WAVE file at the analysis sample
    /// rate, with the highest-quality sample-rate conversion.
    /// </summary>
    public static IReadOnlyList<string> Arguments(string source, string target)
        => ["-f", "WAVE", "-d", $"LEI24@{SampleRate}", "-c", "1", "--mix", "-r", "127", "--src-complexity", "bats", source, target];

    /// <summary>
    /// True only on macOS with the converter present at the configured path; otherwise PrepareAsync
    /// returns a result without a file.
    /// </summary>
    public bool Available => OperatingSystem.IsMacOS() && File.Exists(afconvertPath);

    /// <summary>Whether ffmpeg is found on the tool PATH.</summary>
    public static bool FfmpegAvailable()
        => (AnalysisProcess.ToolPath(Environment.GetEnvironmentVariable("PATH"), OperatingSystem.IsMacOS()) ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Any(dir => File.Exists(Path.Combine(dir, "ffmpeg")));

    /// <summary>Decode-behavior identity mixed into the analysis cache key: the decoder version and the available decoders are named so that a change orphans old rows instead of scoring new analyses against old cached features.</summary>
    public string Fingerprint() => $"v{DecoderVersion};afconvert={(Available ? 1 : 0)};ffmpeg={(FfmpegAvailable() ? 1 : 0)}";

    /// <summary>
    /// Only a successful result carries the WAV path; every other outcome deletes the partial WAV
    /// before returning or throwing.
    /// </summary>
    public async Task<DecodedAudio> PrepareAsync(string sourcePath, CancellationToken ct)
    {
        // A file with the .wav extension is analysed as it is, without a temporary copy.
        if (string.Equals(Path.GetExtension(sourcePath), ".wav", StringComparison.OrdinalIgnoreCase))
            return new DecodedAudio(null, "wav", null);
        // Without afconvert the result carries neither a file nor a message.
        if (!Available) return new DecodedAudio(null, "brak", null);
        // A relative source could be read as an afconvert option (the argument vector has
        // no "--" terminator), so it is refused outright.
        if (!Path.IsPathRooted(sourcePath))
            throw new ArgumentException("Ścieżka źródła musi być bezwzględna (nie może zostać wzięta za opcję afconvert).", nameof(sourcePath));
        // The temp directory is created and checked before any size test, so it exists even when
        // no conversion follows.
        var directory = PrepareDirectory();

        var extension = Path.GetExtension(sourcePath);
        var sniffed = SniffExtension(sourcePath);
        // When the content does not match the extension, afconvert gets a symlink named
        // after the real format instead of a copy of the file.
        var sniffMismatch = sniffed != null && !SameFormat(sniffed, extension);

        // Expected length for the space estimate and the truncation check; unknown when the
        // tag is unreadable or the content does not match the extension.
        var length = sniffMismatch ? null : _duration(sourcePath);
        // Example: a 240 s tag gives 240 × 48,000 × 3 + 4096 = 34,564,096 bytes. With no length, a
        // 10 MB file is assumed to need 80 MB.
        var needBytes = length is { } len
            ? (long)(len.TotalSeconds * SampleRate * BytesPerSample) + 4096  // 48 kHz/24-bit mono PCM WAV
            : new FileInfo(sourcePath).Length * 8;                           // no length: rough estimate from the file size
        if (needBytes > RiffLimitBytes)
            return new DecodedAudio(null, "afconvert", "plik za długi na WAV (limit 4 GB)");
        // Twice the estimate must be free, for example 69,128,192 bytes in the 240 s case.
        if (_freeBytes(directory) < 2 * needBytes)
            return new DecodedAudio(null, "afconvert", null, "za mało miejsca na dysku na tymczasowy WAV");

        // The name embeds the process id and a fresh GUID, the pattern OwnFile recognises in
        // CleanOrphans.
        var token = $"{Prefix}{Environment.ProcessId}-{Guid.NewGuid():N}";
        var target = Path.Combine(directory, token + ".wav");
        string? alias = null;
        if (sniffMismatch)
        {
            // The symlink takes the sniffed extension, so afconvert sees the real format. The
            // extension variable is replaced as well, so the error text and LooksTruncated use the
            // real format.
            alias = Path.Combine(directory, token + ".src" + sniffed);
            File.CreateSymbolicLink(alias, sourcePath);
            extension = sniffed!;
        }
        // The limit is half the expected length plus 30 s: a 240 s file gets 150 s, and an unknown
        // length gets 10 min 30 s.
        var limit = TimeSpan.FromSeconds(30) + (length is { } files ? files / 2 : TimeSpan.FromMinutes(10));
        // The wait happens before the try, so a cancellation here never reaches the Release in
        // finally.
        try { await OneAtATime.WaitAsync(ct); }
        catch
        {
            if (alias != null) try { File.Delete(alias); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(limit);
            var psi = new ProcessStartInfo(afconvertPath);
            foreach (var a in Arguments(alias ?? sourcePath, target)) psi.ArgumentList.Add(a);
            ExternalProcessResult result;
            // A cancellation while the caller's token is still live can only come from
            // CancelAfter, and it becomes a timeout result. The caller's own cancellation falls
            // through to the outer catch, which deletes the WAV and rethrows.
            try { result = await _runner(psi, timeout.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                TryDelete(target);
                return new DecodedAudio(null, "afconvert", null, "przekroczony limit czasu konwersji");
            }
            // A zero exit code without an output file is treated as a failure too.
            if (result.ExitCode != 0 || !File.Exists(target))
            {
                TryDelete(target);
                // An input-format error for a source that no longer exists is reported like an
                // environment failure.
                var outcome = Classify(result.Stderr) switch
                {
                    FailureKind.InputFormat when File.Exists(sourcePath)
                        => new DecodedAudio(null, "afconvert", $"afconvert nie odczytał formatu {extension.TrimStart('.')}"),
                    FailureKind.InputFormat or FailureKind.Environment => new DecodedAudio(null, "afconvert", null,
                        "nie mogę odczytać pliku albo zapisać pliku tymczasowego (uprawnienia, dysk)"),
                    // Any other failure is taken as specific to this file and retried later.
                    _ => new DecodedAudio(null,
                        "afconvert", null, $"afconvert zakończył się błędem (kod {result.ExitCode})",
                        retryAfter: UnknownFailureRetry),
                };
                return outcome;
            }
            var seconds = WavSeconds(target);
            // Unreadable output and output judged truncated both give the truncated result.
            // Aliased files skip the byte-count test, and their length is null too, so only empty
            // output is caught for them.
            if (seconds is null
                || LooksTruncated(extension, seconds.Value, length, alias == null ? _audioStreamBytes(sourcePath) : null))
            {
                TryDelete(target);
                return new DecodedAudio(null, "afconvert", "plik wygląda na uszkodzony lub ucięty", truncated: true);
            }
            return new DecodedAudio(target, "afconvert", null);
        }
        catch
        {
            // Any other failure must not orphan a partial WAV: the caller never learns
            // this path, so nothing else would ever remove the file.
            TryDelete(target);
            throw;
        }
        finally
        {
            // The symlink is removed whatever the outcome. A failed deletion is ignored, and
            // CleanOrphans later matches the .src name.
            if (alias != null) try { File.Delete(alias); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            OneAtATime.Release();
        }
    }

    /// <summary>
    /// Refuses a temp directory that is a symbolic link or reparse point, then limits access to the
    /// owner (read, write, execute) on non-Windows systems.
    /// </summary>
    private string PrepareDirectory()
    {
        var info = Directory.CreateDirectory(tempDirectory);
        if (info.LinkTarget != null || info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw I18n.DomainError.Of<InvalidOperationException>(m => new InvalidOperationException(m),
                "msg.err.analysis_temp_dir_symlink");
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(tempDirectory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return info.FullName;
    }

    /// <summary>Startup cleanup for converter crashes: removes this decoder's temp files whose owning process is gone or that are at least two hours old.</summary>
    public static int CleanOrphans(string tempDirectory, Func<int, bool>? processAlive = null, Func<DateTime>? utcNow = null)
    {
        if (!Directory.Exists(tempDirectory)) return 0;
        processAlive ??= IsAlive;
        var now = (utcNow ?? (() => DateTime.UtcNow))();
        var removed = 0;
        foreach (var path in Directory.EnumerateFiles(tempDirectory))
        {
            var match = OwnFile.Match(Path.GetFileName(path));
            if (!match.Success) continue;
            var pid = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            // A file is deleted when its owner process is gone or when it was last written at
            // least two hours ago, so a reused process id cannot keep it forever. Only successful
            // deletions are counted.
            if (!processAlive(pid) || now - File.GetLastWriteTimeUtc(path) >= TimeSpan.FromHours(2)) if (TryDelete(path)) removed++;
        }
        return removed;
    }

    /// <summary>
    /// Both exceptions from looking up or querying the process are read as not alive.
    /// </summary>
    private static bool IsAlive(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>
    /// Measures the span between TagLib's invariant start and end positions, which is the media
    /// between leading and trailing tags. A non-positive span or any parse error yields null.
    /// </summary>
    private static long? ReadAudioStreamBytes(string path)
    {
        try
        {
            using var f = TagLib.File.Create(path);
            var bytes = f.InvariantEndPosition - f.InvariantStartPosition;
            return bytes > 0 ? bytes : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// A zero duration or any TagLib failure yields null, which leaves PrepareAsync to estimate
    /// from the file size.
    /// </summary>
    private static TimeSpan? ReadDuration(string path)
    {
        try
        {
            using var f = TagLib.File.Create(path);
            var d = f.Properties.Duration;
            return d.TotalSeconds > 0 ? d : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Returns true only when the file existed and was deleted; I/O and permission errors are
    /// swallowed.
    /// </summary>
    private static bool TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) { File.Delete(path); return true; }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return false;
    }
}
