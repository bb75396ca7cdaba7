/*
 * Gathers a host status sample for the operations panel and turns audio analysis JSON into a
 * waveform payload. SystemSnapshot.Warm resolves the slow, fixed fields once into static fields:
 * version, start mode, OS, CPU model, Rosetta flag and total memory. Each later Capture combines
 * those fields with cheap live readings of file descriptors, free disk space, queue counts and
 * thread counts. A failed live reading yields null instead of an exception, and the last
 * successful descriptor count is kept across calls. Waveform reads the analysis JSON defensively,
 * dropping values of the wrong kind, and derives decoder flags from its hydration_decode object.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>Pojedyncza próbka stanu hosta. Z definicji: to USG, nie liczydło — 'używane'
/// nie istnieje, bo np. pamięć w macOS to strony (compressed/inactive/wired), a nie bajty.</summary>
public sealed record SystemSample(
    DateTimeOffset AtUtc,
    string AppVersion,
    string Environment,
    string Os,
    string ProcessArchitecture,
    bool? RunsUnderRosetta,
    string? CpuModel,
    int CpuCores,
    long TotalMemoryBytes,
    long ProcessRssBytes,
    int? OpenFileDescriptors,
    bool FileDescriptorsFromLastSample,
    ulong? FileDescriptorLimit,
    long? DataRootFreeBytes,
    double ProcessUptimeSeconds,
    int? QueueActive,
    int? QueuePending,
    int? ProcessThreads = null,
    int ThreadPoolThreads = 0,
    long ThreadPoolPending = 0,
    string? ReleaseVersion = null);

/// <summary>Odczyt liczby wątków procesu oraz stanu puli wątków.</summary>
public static class ThreadCounts
{
    public static (int? Process, int Pool, long PoolPending) Read()
    {
        int? process = null;
        // The process thread count is best effort, so any failure leaves it null, while the pool
        // figures come straight from ThreadPool and are always returned.
        try { using var p = Process.GetCurrentProcess(); process = p.Threads.Count; } catch { }
        return (process, ThreadPool.ThreadCount, ThreadPool.PendingWorkItemCount);
    }
}

/// <summary>Bieżący odczyt + wyliczenie próbki. Pola o powolnym rozwiązaniu (chip, wersja
/// systemu) liczone raz i zapamiętane; reszta tanie, bez I/O powyżej procfs.</summary>
public static class SystemSnapshot
{
    /// <summary>
    /// These are filled once by Warm; if Capture runs first, it falls back to "unknown", "nieznane"
    /// and the live OS description, with a null CPU model, a null Rosetta flag and zero total
    /// memory.
    /// </summary>
    private static string? _appVersion, _environment, _os, _cpuModel;
    private static bool? _rosetta;
    private static long _totalMemory;
    /// <summary>
    /// Holds the last successful open-descriptor count, shared by all Capture calls, and stays null
    /// until a read succeeds.
    /// </summary>
    private static int? _lastOpenFds;
    /// <summary>
    /// Set on first use of this type, so the uptime in Capture is measured from that moment.
    /// </summary>
    private static readonly DateTimeOffset ProcessStarted = DateTimeOffset.UtcNow;

    public static void Warm(string dataRoot)
    {
        _appVersion = BotVersion.Current;
        _environment = DetectEnvironment();
        _os = RuntimeInformation.OSDescription;
        _cpuModel = OperatingSystem.IsMacOS() ? SysctlString("machdep.cpu.brand_string") : LinuxCpuModel();
        // Only macOS gets a Rosetta value; an unreadable sysctl counts as 0 and reports false,
        // while other systems report null.
        _rosetta = OperatingSystem.IsMacOS()
            ? (SysctlInt("sysctl.proc_translated") ?? 0) == 1
            : null;
        _totalMemory = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        // The sample is discarded, but it still seeds _lastOpenFds when the descriptor read
        // succeeds.
        Capture(dataRoot, null); // pierwsza, zapamiętana próbka
    }

    public static SystemSample Capture(string dataRoot, QueueHost? queue)
    {
        var fds = HydraTION.Services.FileDescriptorLimit.OpenCount();
        // Odczyt nieudany ≠ zero otwartych: pokazujemy ostatnią znaną, oznaczoną jako taką.
        var fromMemory = fds is null;
        // Only successful reads overwrite the cache, so a failed read never erases the last known
        // count.
        if (fds is not null) _lastOpenFds = fds;

        long? free = null;
        // Any exception from DriveInfo leaves free space null rather than zero.
        try { free = new DriveInfo(dataRoot).AvailableFreeSpace; } catch { }

        int? qa = null, qp = null;
        // A null queue or a failing Snapshot leaves both counts null, which keeps "no data" apart
        // from an empty queue.
        try { if (queue is not null) { var snap = queue.Snapshot(); qa = snap.Active; qp = snap.Pending; } } catch { }

        var threads = ThreadCounts.Read();

        return new SystemSample(
            DateTimeOffset.UtcNow, _appVersion ?? "unknown", _environment ?? "nieznane",
            _os ?? RuntimeInformation.OSDescription, RuntimeInformation.ProcessArchitecture.ToString(),
            _rosetta, _cpuModel, Environment.ProcessorCount, _totalMemory, Environment.WorkingSet,
            fds ?? _lastOpenFds, fromMemory, HydraTION.Services.FileDescriptorLimit.SoftLimit(), free,
            (DateTimeOffset.UtcNow - ProcessStarted).TotalSeconds, qa, qp,
            ProcessThreads: threads.Process,
            ThreadPoolThreads: threads.Pool,
            ThreadPoolPending: threads.PoolPending,
            ReleaseVersion: AppReleaseVersion.Current);
    }

    /// <summary>Rozpoznaje sposób uruchomienia: aplikacja desktopowa, usługa systemd albo
    /// ręczne uruchomienie.</summary>
    public static string DetectEnvironment()
    {
        // Checked first, so HYDRATION_ROOT takes precedence even when INVOCATION_ID is also set;
        // CanRestart compares against the exact systemd label returned below.
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("HYDRATION_ROOT")))
            return "aplikacja desktopowa";
        // systemd informuje wszystkie swoje usługi o ich jednoznacznym Invocation ID
        // (canonical 128 bit zapisane heksadecymalnie), zatem obecność wartości identyfikuje systemd
        return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("INVOCATION_ID"))
            ? "serwer (systemd)"
            : "uruchomienie ręczne (dotnet run)";
    }

    /// <summary>Restart procesu jest możliwy tylko pod systemd.</summary>
    public static bool CanRestart => DetectEnvironment() == "serwer (systemd)";

    // --- macOS: sysctlbyname przez P/Invoke ---
    [DllImport("libc", SetLastError = true)]
    private static extern int sysctlbyname(string name, byte[]? oldp, ref nint oldlenp, nint newp, nint newlen);

    private static string? SysctlString(string name)
    {
        try
        {
            nint len = 0;
            // The first call passes no buffer to learn the value's size; a failure or a zero
            // length gives null.
            if (sysctlbyname(name, null, ref len, 0, 0) != 0 || len <= 0) return null;
            var buf = new byte[(int)len];
            // Trailing NUL bytes are trimmed because the value is a C string whose reported length
            // can include its terminator.
            return sysctlbyname(name, buf, ref len, 0, 0) == 0 ? Encoding.UTF8.GetString(buf, 0, (int)len).TrimEnd('\0') : null;
        }
        catch { return null; }
    }

    // --- macOS: górny limit wątków per-task (kern.num_taskthreads) ---
    public static int? TaskThreadsLimit() => OperatingSystem.IsMacOS() ? SysctlInt("kern.num_taskthreads") : null;

    private static int? SysctlInt(string name)
    {
        try
        {
            // Reads a 4-byte integer, which BitConverter decodes in host byte order; a failed call
            // gives null.
            nint len = 4;
            var buf = new byte[4];
            return sysctlbyname(name, buf, ref len, 0, 0) == 0 ? BitConverter.ToInt32(buf) : null;
        }
        catch { return null; }
    }

    /// <summary>Model procesora z /proc/cpuinfo (Linux).</summary>
    private static string? LinuxCpuModel()
    {
        try
        {
            // Takes the first "model name" line and the text after its first colon. No such line
            // gives null, and a line without a colon throws and is caught as null.
            return File.ReadLines("/proc/cpuinfo")
                .FirstOrDefault(l => l.StartsWith("model name"))?
                .Split(':', 2)[1].Trim();
        }
        catch { return null; }
    }
}

/// <summary>Dane przebiegu z wyniku analizy: szczyty, pasma low/mid/high, czas trwania i ostrzeżenia.</summary>
public static class Waveform
{
    /// <summary>
    /// analysis must be a JSON object, since TryGetProperty throws on other kinds; cached and
    /// peaksCount are passed through unchanged.
    /// </summary>
    public static object Payload(System.Text.Json.JsonElement analysis, bool cached, int peaksCount)
    {
        // Keeps only numeric items, rounded to 3 decimals; for example [0.12345, "x", 1] becomes
        // [0.123, 1], and a non-array gives an empty list.
        List<double> Numbers(System.Text.Json.JsonElement node) =>
            node.ValueKind != System.Text.Json.JsonValueKind.Array ? [] :
            node.EnumerateArray().Where(x => x.ValueKind == System.Text.Json.JsonValueKind.Number)
                .Select(x => Math.Round(x.GetDouble(), 3)).ToList();

        List<double> Band(System.Text.Json.JsonElement bands, string name) =>
            bands.ValueKind == System.Text.Json.JsonValueKind.Object && bands.TryGetProperty(name, out var b) ? Numbers(b) : [];

        var peaks = analysis.TryGetProperty("waveform_peaks", out var p) ? Numbers(p) : [];
        // When the property is absent, bands stays default (Undefined), so every Band call returns
        // an empty list.
        var bands = analysis.TryGetProperty("waveform_bands", out var b) ? b : default;
        double? duration = analysis.TryGetProperty("track", out var track) && track.ValueKind == System.Text.Json.JsonValueKind.Object && track.TryGetProperty("duration_s", out var d)
                           && d.ValueKind == System.Text.Json.JsonValueKind.Number ? d.GetDouble() : null;
        var warnings = analysis.TryGetProperty("warnings", out var w) && w.ValueKind == System.Text.Json.JsonValueKind.Array
            ? w.EnumerateArray().Where(x => x.ValueKind == System.Text.Json.JsonValueKind.String).Select(x => x.GetString()!).ToList() : [];

        // Both flags are raised only when no peaks were produced; undecodableFormat carries
        // hydration_decode.format when permanentFailure is a string, and is null otherwise.
        return new
        {
            cached,
            peaksCount,
            peaks,
            bands = new { low = Band(bands, "low"), mid = Band(bands, "mid"), high = Band(bands, "high") },
            durationS = duration,
            warnings,
            missingFfmpeg = peaks.Count == 0 && warnings.Any(w => w.StartsWith("brak ffmpeg", StringComparison.Ordinal)),
            undecodableFormat = peaks.Count == 0 && Decode(analysis, "permanentFailure") is string format ? Decode(analysis, "format") : null,
        };
    }

    /// <summary>Pusta odpowiedź analizy (bez szczytów) z przejściowym błędem dekodera
    /// i bez wskazanego czasu ponownej próby.</summary>
    public static bool TransientEmpty(System.Text.Json.JsonElement analysis)
    {
        // A missing, non-array or empty waveform_peaks all count as empty.
        var emptyPeaks = !analysis.TryGetProperty("waveform_peaks", out var p)
            || p.ValueKind != System.Text.Json.JsonValueKind.Array || p.GetArrayLength() == 0;
        var retryHinted = analysis.TryGetProperty("hydration_decode", out var hd)
            && hd.ValueKind == System.Text.Json.JsonValueKind.Object
            && hd.TryGetProperty("retryAfterSeconds", out var ra) && ra.ValueKind == System.Text.Json.JsonValueKind.Number;
        // For example, peaks [] with transientFailure "timeout" and no retryAfterSeconds gives
        // true, while adding retryAfterSeconds: 30 gives false.
        return emptyPeaks && Decode(analysis, "transientFailure") != null && !retryHinted;
    }

    /// <summary>
    /// Returns the field only when hydration_decode is an object and the field is a string;
    /// anything else gives null.
    /// </summary>
    private static string? Decode(System.Text.Json.JsonElement analysis, string field) =>
        analysis.TryGetProperty("hydration_decode", out var d) && d.ValueKind == System.Text.Json.JsonValueKind.Object
        && d.TryGetProperty(field, out var x) && x.ValueKind == System.Text.Json.JsonValueKind.String ? x.GetString() : null;
}
