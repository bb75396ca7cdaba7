/*
 * Builds a single license client and gate from a configuration lookup function, so the dashboard
 * host and bot startup share them. Create loads the embedded trusted keys and resolves the server
 * address. It fills the client options with the app name, bot version and OS details, then
 * constructs the client. The gate is derived from that client using the parsed enforcement
 * setting. Describe turns the resulting mode, server and key ids into one log line.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using EvdaVo.License.Client;
using EvdaVo.License.Core;

namespace EvdaVo.HydraTION.Dashboard.Licensing;

/// <summary>
/// Klient licencji plus bramka — <b>wspólny</b> dla działającego hosta dashboardu
/// i rozruchu bota.
/// </summary>
public sealed record LicenseSetup(LicenseClient Client, LicenseGate Gate, Uri ServerUrl, IReadOnlyList<TrustedKey> Keys)
{
    public const string AppName = "hydration";

    public const string DefaultServerUrl = "https://licensing.example";

    /// <summary>
    /// Klucz konfiguracji adresu; <see cref="DefaultServerUrl"/> przy braku.
    /// </summary>
    public const string ServerUrlKey = "License:ServerUrl";
    public const string EnforcementKey = "License:SubscriptionEnforcement";

    public static LicenseSetup Create(
        Func<string, string?> config,
        LicenseDirectory? directory = null,
        bool? hostIsDebugBuild = null,
        HttpClient? http = null,
        TimeProvider? time = null)
    {
        IReadOnlyList<TrustedKey> keys = TrustedKeys.Embedded();
        string? server = config(ServerUrlKey);
        // A null or empty config value falls back to DefaultServerUrl; a non-empty value that is
        // not an absolute URI makes the Uri constructor throw.
        Uri serverUrl = new(string.IsNullOrEmpty(server) ? DefaultServerUrl : server);

        // The OS name is "macos" only on macOS, otherwise the full runtime OS description; the
        // architecture is lowercased, e.g. Arm64 becomes "arm64".
        LicenseClientOptions options = new()
        {
            ServerUrl = serverUrl,
            App = new AppInfo(AppName, HydraTION.Data.BotVersion.Current),
            Os = new OsInfo(
                OperatingSystem.IsMacOS() ? "macos" : RuntimeInformation.OSDescription,
                RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant()),
            KeySet = keys,
            HostIsDebugBuild = hostIsDebugBuild,
        };

        // Missing http and directory default to a new HttpClient and LicenseDirectory.Default();
        // time is passed through unchanged, even when null.
        LicenseClient client = new(http ?? new HttpClient(), options, directory ?? LicenseDirectory.Default(), time);
        // The gate comes from the client, so it must be created after it; the same
        // hostIsDebugBuild flag feeds both the options and the enforcement parse.
        LicenseGate gate = client.CreateGate(EnforcementSettings.Parse(config(EnforcementKey), hostIsDebugBuild));
        return new LicenseSetup(client, gate, serverUrl, keys);
    }

    /// <summary>
    /// With keys "a" and "b", the output ends in "klucze=[a, b]".
    /// </summary>
    public string Describe() =>
        $"licencja: tryb={this.Gate.Mode.ToString().ToLowerInvariant()}, serwer={this.ServerUrl}, " +
        $"klucze=[{string.Join(", ", this.Keys.Select(k => k.Kid))}]";
}
