using EvdaVo.License.Core;

namespace EvdaVo.License.Client;

/// <summary>Konfiguracja klienta licencji.</summary>
public sealed class LicenseClientOptions
{
    /// <summary>Adres serwera licencji.</summary>
    public required Uri ServerUrl { get; init; }

    /// <summary>Appka hostująca bibliotekę.</summary>
    public required AppInfo App { get; init; }

    /// <summary>Informacje o systemie operacyjnym.</summary>
    public required OsInfo Os { get; init; }

    /// <summary>Set zaufanych kluczy podpisu.</summary>
    public required IReadOnlyList<TrustedKey> KeySet { get; init; }

    /// <summary>Build hosta: <c>false</c>=release, <c>true</c>=debug, <c>null</c>= z zestawu hosta.</summary>
    public bool? HostIsDebugBuild { get; init; }

    /// <summary>Czas oczekiwania na lock międzyprocesowy.</summary>
    public TimeSpan LockWait { get; init; } = InterProcessLock.DefaultWait;

    /// <summary>Limit czasu żądania.</summary>
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(30);
}
