using System.Runtime.InteropServices;
using System.Security.Cryptography;
using EvdaVo.HydraTION.Data;
using EvdaVo.License.Client;
using EvdaVo.License.Core;

namespace EvdaVo.HydraTION.Dashboard.Licensing;

/// <summary>Gotowa konfiguracja licencyjna Dashboardu.</summary>
public sealed record LicenseSetup(LicenseClient Client, LicenseGate Gate, Uri ServerUrl, IReadOnlyList<TrustedKey> Keys)
{
    /// <summary>Tożsamość aplikacji wobec serwera licencji.</summary>
    public const string AppName = "hydration";

    public const string DefaultServerUrl = "https://license.example";

    public const string ServerUrlKey = "License:ServerUrl";
    public const string EnforcementKey = "License:SubscriptionEnforcement";

    /// <summary>
    /// Czy ten plik jest kompilowany jako build debug. Sztywna stała
    /// (a nie <c>IHostEnvironment.IsDevelopment()</c>): release zapięty przez
    /// <c>ASPNETCORE_ENVIRONMENT=Development</c> nie może po cichu zmienić trybu bramki na
    /// observe.
    /// </summary>
#if DEBUG
    private const bool CompiledAsDebug = true;
#else
    private const bool CompiledAsDebug = false;
#endif

    public string? ModeWarning { get; init; }

    /// <summary>Linia na starcie — to, co powie, jaki dokładnie serwer i jakie podpisy ma w ręce.</summary>
    public string Describe()
    {
        string line = $"licencja: tryb={Gate.Mode.ToString().ToLowerInvariant()}, "
            + $"serwer={ServerUrl}, klucze=[{string.Join(", ", Keys.Select(k => k.Kid))}]";
        return ModeWarning is null ? line : $"{line}; OSTRZEŻENIE: {ModeWarning}";
    }

    /// <summary>
    /// Tryb bramki subskrypcji wynikający z konfiguracji i typu buildu. W buildzie debug decyduje
    /// <c>EnforcementSettings.Parse</c> z domyślnym observe. W release domyślnie <c>enforce</c>;
    /// <c>observe</c> działa tylko ustawiony jawnie i niesie <paramref name="warning"/>.
    /// <paramref name="raw"/> <c>null</c> lub pusty to brak elementu w konfiguracji.
    /// </summary>
    internal static Enforcement ResolveMode(string? raw, bool isDebugBuild, out string? warning)
    {
        warning = null;
        if (isDebugBuild) return EnforcementSettings.Parse(raw, hostIsDebugBuild: true);
        if (string.Equals(raw?.Trim(), "observe", StringComparison.OrdinalIgnoreCase))
        {
            warning = $"{EnforcementKey}=observe w buildzie Release — bramka subskrypcji "
                + "niczego nie blokuje (ustawione jawnie).";
            return Enforcement.Observe;
        }
        return Enforcement.Enforce;
    }

    /// <summary>
    /// Buduje konfigurację z konfiguracji hosta. <paramref name="config"/> — lookup po pełnym
    /// kluczu, <c>null</c> gdy brak (wartość z <c>dotnet user-secrets</c> trafia tu samym
    /// spokojem co z <c>appsettings</c> — <c>IConfiguration</c> scala je w jeden provider).
    ///
    /// <paramref name="hostIsDebugBuild"/>: build debug vs release — decyduje typ buildu, nie
    /// flaga środowiska. <c>null</c> bierze typ buildu samego Dashboardu.
    /// </summary>
    public static LicenseSetup Create(
        Func<string, string?> config, LicenseDirectory? directory = null, bool? hostIsDebugBuild = null,
        HttpClient? http = null, TimeProvider? time = null)
    {
        bool isDebugBuild = hostIsDebugBuild ?? CompiledAsDebug;
        IReadOnlyList<TrustedKey> keys = TrustedKeys.Embedded();

        string? rawUrl = config(ServerUrlKey);
        Uri serverUrl = new(rawUrl is { Length: > 0 } ? rawUrl : DefaultServerUrl);

        var options = new LicenseClientOptions
        {
            ServerUrl = serverUrl,
            App = new AppInfo(AppName, BotVersion.Current),
            Os = new OsInfo(
                OperatingSystem.IsMacOS() ? "macos" : RuntimeInformation.OSDescription,
                RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant()),
            KeySet = keys,
            HostIsDebugBuild = isDebugBuild,
        };

        var client = new LicenseClient(
            http ?? new HttpClient(), options, directory ?? LicenseDirectory.Default(), time);

        Enforcement mode = ResolveMode(config(EnforcementKey), isDebugBuild, out string? warning);
        LicenseGate gate = client.CreateGate(mode);

        return new LicenseSetup(client, gate, serverUrl, keys) { ModeWarning = warning };
    }
}
