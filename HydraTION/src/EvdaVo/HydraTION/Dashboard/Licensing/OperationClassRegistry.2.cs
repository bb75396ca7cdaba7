/*
 * Sorts the dashboard's HTTP endpoints, background loop sites and named activity units into
 * operation classes, and looks them up with a fallback to Integrity when an entry is missing.
 * Endpoints are keyed by the HTTP method, one space and the route pattern exactly as written,
 * constraints included, as in {id:long}. LoopSites keys join a file path to a launch site or a
 * class name with a vertical bar, and Units holds the activity-unit names that ForUnit reads.
 * GetSideEffects describes in words what a GET route changes; its single entry is the peaks route,
 * which Endpoints still classes ReadOnly. All four dictionaries compare keys ordinally, so case
 * matters.
 */
using EvdaVo.License.Client;

namespace EvdaVo.HydraTION.Dashboard.Licensing;

/// <summary>
/// Gdzie żyje każda operacja modyfikująca stan i do której klasy się zalicza.
/// Endpointy są rozstrzygane przez klucz (metoda + wzorzec trasy); trasa bez wpisu dostaje
/// najostrzejszą klasę.
/// </summary>
public static class OperationClassRegistry
{
    // `endpoints:source-scan:begin`
    public static readonly IReadOnlyDictionary<string, OperationClass> Endpoints =
        new Dictionary<string, OperationClass>(StringComparer.Ordinal)
        {
            ["GET /"] =
                OperationClass.ReadOnly,
            ["GET /api/status"] =
                OperationClass.ReadOnly,
            ["GET /api/diagnostics/operation-classes"] =
                OperationClass.ReadOnly,
            ["GET /api/license/status"] =
                OperationClass.ReadOnly,
            ["POST /api/license/activate"] =
                OperationClass.LicenseManagement,
            ["POST /api/license/refresh"] =
                OperationClass.LicenseManagement,
            ["POST /api/license/deactivate"] =
                OperationClass.LicenseManagement,
            ["POST /api/license/first-run-seen"] =
                OperationClass.LicenseManagement,
            ["GET /api/accounts"] =
                OperationClass.ReadOnly,
            ["POST /api/accounts"] =
                OperationClass.LocalSettings,
            ["POST /api/accounts/clear"] =
                OperationClass.LocalSettings,
            ["POST /api/accounts/test/{service}"] =
                OperationClass.LocalSettings,
            ["GET /api/settings"] =
                OperationClass.ReadOnly,
            ["PUT /api/settings"] =
                OperationClass.LocalSettings,
            ["GET /api/analysis"] =
                OperationClass.ReadOnly,
            ["POST /api/analysis/install"] =
                OperationClass.LocalSettings,
            ["PUT /api/queue/settings"] =
                OperationClass.LocalSettings,
            ["GET /api/sessions/{name}/peaks"] =
                OperationClass.ReadOnly,
            ["GET /api/cosine/status"] =
                OperationClass.ReadOnly,
            ["GET /api/cosine/search"] =
                OperationClass.ReadOnly,
            ["GET /api/cosine/tracks/{id}/similar"] =
                OperationClass.ReadOnly,
            ["GET /api/cosine/tracks/{id}"] =
                OperationClass.ReadOnly,
            ["GET /api/cosine/lookup"] =
                OperationClass.ReadOnly,
            ["GET /api/cosine/playlists"] =
                OperationClass.ReadOnly,
            ["GET /api/cosine/playlists/{id}"] =
                OperationClass.ReadOnly,
            ["POST /api/cosine/playlists"] =
                OperationClass.Integrity,
            ["DELETE /api/cosine/playlists/{id}"] =
                OperationClass.Integrity,
            ["POST /api/cosine/playlists/{id}/tracks"] =
                OperationClass.Integrity,
            ["DELETE /api/cosine/playlists/{id}/tracks/{trackId}"] =
                OperationClass.Integrity,
            ["POST /api/cosine/downloads"] =
                OperationClass.Integrity,
            ["POST /api/cosine/downloads/{id}/cancel"] =
                OperationClass.UtilityRace,
            ["POST /api/cosine/downloads/clear-finished"] =
                OperationClass.UtilityRace,
            ["GET /api/sessions/{name}/metadata"] =
                OperationClass.ReadOnly,
            ["POST /api/sessions/{name}/metadata"] =
                OperationClass.Integrity,
            ["PUT /api/sessions/{name}/metadata"] =
                OperationClass.Integrity,
            ["PATCH /api/sessions/{name}/metadata"] =
                OperationClass.Integrity,
            ["POST /api/sessions/{name}/metadata/queue"] =
                OperationClass.Integrity,
            ["POST /api/sessions/{name}/metadata/bulk"] =
                OperationClass.Integrity,
            ["POST /api/sessions/{name}/dj-profile/bulk"] =
                OperationClass.Integrity,
            ["POST /api/sessions/{name}/prefix/bulk"] =
                OperationClass.Integrity,
            ["POST /api/sessions/{name}/prefix"] =
                OperationClass.Integrity,
            ["POST /api/sessions/{name}/export"] =
                OperationClass.LocalFile,
            ["POST /api/sessions/{name}/export-to-manager"] =
                OperationClass.LocalFile,
            ["GET /api/sessions"] =
                OperationClass.ReadOnly,
            ["GET /api/sessions/{name}"] =
                OperationClass.ReadOnly,
            ["POST /api/sessions/{name}/update"] =
                OperationClass.Integrity,
            ["POST /api/sessions/{name}/phantom"] =
                OperationClass.Integrity,
            ["POST /api/sessions/{name}/redownload"] =
                OperationClass.Integrity,
            ["GET /api/sessions/{name}/settings"] =
                OperationClass.ReadOnly,
            ["PUT /api/sessions/{name}/settings"] =
                OperationClass.LocalSettings,
            ["GET /api/templates"] =
                OperationClass.ReadOnly,
            ["POST /api/templates"] =
                OperationClass.LocalSettings,
            ["PUT /api/templates/{id:long}"] =
                OperationClass.LocalSettings,
            ["DELETE /api/templates/{id:long}"] =
                OperationClass.LocalSettings,
            ["POST /api/playlist/resolve"] =
                OperationClass.ReadOnly,
            ["POST /api/templates/{id:long}/run"] =
                OperationClass.Integrity,
            ["POST /api/sessions/run"] =
                OperationClass.Integrity,
            ["POST /api/sessions/{id:long}/edit"] =
                OperationClass.Integrity,
            ["GET /api/tracks"] =
                OperationClass.ReadOnly,
            ["POST /api/tracks/{id:long}/attach"] =
                OperationClass.Integrity,
            ["GET /api/sessions/{name}/pool"] =
                OperationClass.ReadOnly,
            ["GET /api/sessions/{name}/audio"] =
                OperationClass.ReadOnly,
            ["POST /api/sessions/{name}/reveal"] =
                OperationClass.ReadOnly,
            ["GET /api/queue"] =
                OperationClass.ReadOnly,
            ["GET /api/queue/events"] =
                OperationClass.ReadOnly,
            ["POST /api/queue/playlist"] =
                OperationClass.Integrity,
            ["POST /api/queue/{id}/cancel"] =
                OperationClass.UtilityRace,
            ["POST /api/queue/{id}/top"] =
                OperationClass.Integrity,
            ["POST /api/queue/{id}/move"] =
                OperationClass.Integrity,
            ["POST /api/queue/{id}/remove"] =
                OperationClass.UtilityRace,
            ["POST /api/queue/cancel-all"] =
                OperationClass.UtilityRace,
            ["POST /api/queue/clear-finished"] =
                OperationClass.UtilityRace,
            ["POST /api/wiadomosc-do-tworcy"] =
                OperationClass.UserRecoveryAction,
            ["GET /api/errors"] =
                OperationClass.ReadOnly,
            ["POST /api/errors/{id}/user-input"] =
                OperationClass.UserRecoveryAction,
            ["POST /api/errors/{id}/dismiss"] =
                OperationClass.UserRecoveryAction,
            ["POST /api/errors/{id}/report"] =
                OperationClass.UserRecoveryAction,
            ["POST /api/errors/{id}/report/mail"] =
                OperationClass.UserRecoveryAction,
            ["POST /api/errors/{id}/report/reveal"] =
                OperationClass.UserRecoveryAction,
            ["POST /api/app/restart"] =
                OperationClass.LocalSettings,
        };
    // `endpoints:source-scan:end`

    /// <summary>Skutki uboczne tras GET, opisane słowami.</summary>
    public static readonly IReadOnlyDictionary<string, string> GetSideEffects =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["GET /api/sessions/{name}/peaks"] = "zapisuje cache pochodny przebiegu (peaks) obok pliku audio; odtwarzalny z pliku",
        };

    // `loop-sites:source-scan:begin`
    public static readonly IReadOnlyDictionary<string, OperationClass> LoopSites =
        new Dictionary<string, OperationClass>(StringComparer.Ordinal)
        {
            ["EvdaVo.HydraTION/Services/DownloadQueueEngine.cs|Task.Run:LoopAsync"] =
                OperationClass.Integrity,
            ["EvdaVo.HydraTION/Services/DownloadQueueEngine.cs|Task.Run:MetadataLoopAsync"] =
                OperationClass.Integrity,
            ["EvdaVo.HydraTION/Services/DownloadQueueEngine.cs|Task.Run:WishlistLoopAsync"] =
                OperationClass.Integrity,
            ["EvdaVo.HydraTION/Services/DownloadQueueEngine.cs|Task.Run:SearchAsync"] =
                OperationClass.Integrity,
            ["EvdaVo.HydraTION/Services/DownloadQueueEngine.cs|Task.Run:DownloadAsync"] =
                OperationClass.Integrity,
            ["EvdaVo.HydraTION/Metadata/MetadataService.cs|Task.Run:FetchAsync"] =
                OperationClass.Integrity,
            ["EvdaVo.HydraTION.Dashboard/Services/CosineDownloadHost.cs|Task.Run:RunAsync"] =
                OperationClass.Integrity,
            ["EvdaVo.HydraTION.Dashboard/Services/PlaylistCheckScheduler.cs|class:PlaylistCheckScheduler"] =
                OperationClass.Integrity,
            ["EvdaVo.HydraTION.Dashboard/Services/FileDescriptorWatchdog.cs|class:FileDescriptorWatchdog"] =
                OperationClass.UserRecoveryAction,
            ["EvdaVo.HydraTION.Dashboard/Services/FileDescriptorWatchdog.cs|PeriodicTimer"] =
                OperationClass.UserRecoveryAction,
            ["EvdaVo.HydraTION.Dashboard/Services/EngineShutdownHost.cs|class:EngineShutdownHost"] =
                OperationClass.LocalSettings,
            ["EvdaVo.HydraTION.Dashboard/Licensing/LicenseRefreshService.cs|class:LicenseRefreshService"] =
                OperationClass.LicenseManagement,
            ["EvdaVo.HydraTION.Dashboard/Services/SupervisedBackgroundService.cs|class:SupervisedBackgroundService"] =
                OperationClass.LocalSettings,
        };
    // `loop-sites:source-scan:end`

    // `activity-units:source-scan:begin`
    public static readonly IReadOnlyDictionary<string, OperationClass> Units =
        new Dictionary<string, OperationClass>(StringComparer.Ordinal)
        {
            ["DownloadQueueEngine.Search"] =
                OperationClass.Integrity,
            ["DownloadQueueEngine.Download"] =
                OperationClass.Integrity,
            ["DownloadQueueEngine.Metadata"] =
                OperationClass.Integrity,
            ["DownloadQueueEngine.Wishlist"] =
                OperationClass.Integrity,
            ["PlaylistCheckScheduler.Check"] =
                OperationClass.Integrity,
        };
    // `activity-units:source-scan:end`

    public static (OperationClass Class, bool Action) ForEndpoint(string method, string? pattern)
    {
        // The lookup key is method, a space and pattern, compared ordinally, so case, spacing and
        // parameter names must match an entry exactly. ("POST", "/api/queue/{id}/top") builds
        // "POST /api/queue/{id}/top" and returns (Integrity, true). "post" in lower case, or a
        // pattern written with {id:int}, finds nothing. The class depends on method and path
        // together: "/api/sessions/{name}/metadata" is ReadOnly under GET but Integrity under
        // POST, PUT and PATCH. A null pattern, for a request that matched no route, skips the
        // lookup entirely.
        if (pattern is null || !Endpoints.TryGetValue(method + " " + pattern, out var cls))
        {
            // The fallback class is Integrity with Action set to false. That flag is the only way
            // a caller can tell a listed Integrity route, such as "POST /api/cosine/downloads",
            // from an unlisted one, such as "DELETE /api/sessions/{name}", because both return the
            // same class. A route added to the application without an entry here is therefore
            // classed Integrity rather than failing.
            return (OperationClass.Integrity, false);
        }
        // Action true means only that the key was found, whatever its class. The class comes from
        // the entry, not from the HTTP method: "POST /api/playlist/resolve" and "POST
        // /api/sessions/{name}/reveal" are ReadOnly, while "POST /api/app/restart" is
        // LocalSettings.
        return (cls, true);
    }

    /// <summary>
    /// Applies the same Integrity fallback as ForEndpoint but returns no found flag. An unknown
    /// unit name and "DownloadQueueEngine.Search" both return Integrity and cannot be told apart
    /// here. Keys are matched ordinally and are case-sensitive, so "downloadqueueengine.search"
    /// also falls back. A null unit makes TryGetValue throw ArgumentNullException instead of
    /// falling back.
    /// </summary>
    public static OperationClass ForUnit(string unit) =>
        Units.TryGetValue(unit, out var c) ? c : OperationClass.Integrity;
}
