using System.Runtime.InteropServices;
using System.Text;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>
/// Migawka systemowa dla dashboardu. Odczyty zmienne (fd, wątki, kolejka, dysk)
/// <b>próbkujemy co próbkę</b> przez <see cref="Capture"/>. Statyczne
/// (wersja, model procesora) bierzemy raz przez <see cref="Warm"/>.
/// </summary>
public static class SystemSnapshot
{
    /// <summary>
    /// Set when the type is first initialized, not at real process start, so uptime counts from the
    /// first touch of this class.
    /// </summary>
    private static readonly DateTimeOffset ProcessStarted = DateTimeOffset.UtcNow;

    private static string? _appVersion;
    private static string? _environment;
    private static string? _os;
    private static string? _cpuModel;
    private static bool? _rosetta;
    private static long _totalMemory;
    private static int? _lastOpenFds;

    [DllImport("libc", SetLastError = true)]
    private static extern int sysctlbyname(string name, byte[]? oldp, ref nint oldlenp, nint newp, nint newlen);

    /// <summary>
    /// Odczyty statyczne, po których od razu wykonywana jest pierwsza próbka.
    /// </summary>
    public static void Warm(string dataRoot)
    {
        _appVersion = HydraTION.Data.BotVersion.Current;
        _environment = DetectEnvironment();
        _os = RuntimeInformation.OSDescription;
        // Any platform other than macOS goes to /proc/cpuinfo, which yields null where that file
        // is absent.
        _cpuModel = OperatingSystem.IsMacOS()
            ? SysctlString("machdep.cpu.brand_string")
            : LinuxCpuModel();

        // Translacja Rosetta: na macOS <c>true</c> tylko przy wartości 1.
        // Na Linuksie to <c>null</c> (brak koncepcji), nie <c>false</c>.
        _rosetta = OperatingSystem.IsMacOS()
            ? SysctlInt("sysctl.proc_translated") == 1
            : null;

        // Read once; a later change to the memory limit of a container is not reflected in
        // samples.
        _totalMemory = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

        // The result is discarded; this call only seeds the last known descriptor count.
        _ = Capture(dataRoot, queue: null);
    }

    /// <summary>
    /// Jedna próbka stanu hosta, procesu i kolejki.
    /// </summary>
    public static SystemSample Capture(string dataRoot, QueueHost? queue)
    {
        // Ostatni udany odczyt trzymamy po to, by pojedyncza nieudana próba
        // czytania nie zamieniła się w dziurę na wykresie.
        int? openFds = FileDescriptorLimit.OpenCount();
        // True exactly when this sample's read failed, even if an older value is reported in its
        // place.
        bool unreadable = openFds is null;
        if(openFds is not null)
        {
            // Updated only on a successful read; a failed read leaves the previous value for the
            // fallback below.
            _lastOpenFds = openFds;
        }

        // Dysk: gdy zapytanie nie wychodzi, wolimy <b>brak próbki</b>.
        long? freeSpace = null;
        // DriveInfo on a missing or unreadable path throws; the catch leaves freeSpace null
        // instead of failing the whole sample.
        try { freeSpace = new DriveInfo(dataRoot).AvailableFreeSpace; }
        catch { }

        // Kolejka: aktywne i oczekujące zadania.
        int? pTotal = null, pPending = null;
        try
        {
            // Warm passes a null queue, so the first sample has no queue figures and both stay
            // null.
            if(queue is not null)
            {
                // A throwing Snapshot is swallowed so that queue trouble never blocks the other
                // readings.
                QueueSnapshot qs = queue.Snapshot();
                pTotal = qs.Active;
                pPending = qs.Pending;
            }
        }
        catch { }

        (int? process, int pool, long backlog) = ThreadCounts.Read();

        // Static fields fall back to fixed text or a live read when Capture runs before Warm has
        // filled them.
        return new SystemSample(
            AtUtc: DateTimeOffset.UtcNow,
            AppVersion: _appVersion ?? "unknown",
            Environment: _environment ?? "nieznane",
            Os: _os ?? RuntimeInformation.OSDescription,
            ProcessArchitecture: RuntimeInformation.ProcessArchitecture.ToString(),
            RunsUnderRosetta: _rosetta,
            CpuModel: _cpuModel,
            CpuCores: Environment.ProcessorCount,
            TotalMemoryBytes: _totalMemory,
            ProcessRssBytes: Environment.WorkingSet,
            // <b>Ostatnia znana wartość, nie zero</b>: gdy odczyt się nie
            // uda, zero znaczyłoby "brak fd". Flaga nieczytelności oznacza
            // taki odczyt jako dziurę, nie ciągłą linię.
            OpenFileDescriptors: openFds ?? _lastOpenFds,
            FileDescriptorsFromLastSample: unreadable,
            FileDescriptorLimit: FileDescriptorLimit.SoftLimit(),
            DataRootFreeBytes: freeSpace,
            ProcessUptimeSeconds: (DateTimeOffset.UtcNow - ProcessStarted).TotalSeconds,
            QueueActive: pTotal,
            QueuePending: pPending)
        {
            ProcessThreads = process,
            ThreadPoolThreads = pool,
            ThreadPoolPending = backlog,
        };
    }

    /// <summary>
    /// Środowisko uruchomienia rozpoznane po zmiennych środowiskowych.
    /// </summary>
    public static string DetectEnvironment()
    {
        // Order matters: a desktop launch under systemd still reports as the desktop application.
        if(!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("HYDRATION_ROOT")))
        {
            return "aplikacja desktopowa";
        }

        if(!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("INVOCATION_ID")))
        {
            return "serwer (systemd)";
        }

        return "uruchomienie ręczne (dotnet run)";
    }

    /// <summary>
    /// Restart jest możliwy tylko pod supervisorem systemd.
    /// </summary>
    public static bool CanRestart => DetectEnvironment() == "serwer (systemd)";

    private static string? SysctlString(string name)
    {
        try
        {
            nint size = 0;
            // The first call, with a null buffer, only asks for the length; a zero or failed
            // result means the name is unknown.
            if(sysctlbyname(name, null, ref size, 0, 0) != 0 || size <= 0)
            {
                return null;
            }

            byte[] buffer = new byte[size];
            // The reported length includes the trailing NUL, which is trimmed off.
            return sysctlbyname(name, buffer, ref size, 0, 0) == 0
                ? Encoding.UTF8.GetString(buffer, 0, (int)size).TrimEnd('\0')
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Limit wątków procesu (<c>kern.num_taskthreads</c>); poza macOS <c>null</c>.
    /// </summary>
    public static int? TaskThreadsLimit()
    {
        if(!OperatingSystem.IsMacOS())
        {
            return null;
        }

        // Returns null when the sysctl call fails, as well as on other systems.
        return SysctlInt("kern.num_taskthreads");
    }

    /// <summary>
    /// Jak <see cref="SysctlString"/>, ale dla sysctli całkowitych (<c>int</c>).
    /// </summary>
    private static int? SysctlInt(string name)
    {
        try
        {
            // Fixed four bytes: only suitable for sysctls whose value is a 32-bit int.
            nint size = 4;
            byte[] buffer = new byte[4];
            return sysctlbyname(name, buffer, ref size, 0, 0) == 0
                ? BitConverter.ToInt32(buffer)
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static string? LinuxCpuModel()
    {
        try
        {
            string? line = File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name"));
            // Takes the text after the first colon only, so colons inside the model name are kept.
            return line?.Split(':', 2)[1].Trim();
        }
        catch
        {
            return null;
        }
    }
}
