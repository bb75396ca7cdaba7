/*
 * Keeps three static tables that assign a licensing operation class to web routes, background-loop
 * sites and automation units, plus a fourth table that records the persistent side effect of a
 * read route. Route keys are the HTTP method, one space and the route template. ForEndpoint builds
 * that same key from its two arguments before looking it up, and ForUnit looks up unit names
 * directly. Every table compares keys ordinally, so case, spacing and constraint text such as
 * {id:long} must match exactly. Both lookups fall back to ZmianaStanu, and only ForEndpoint
 * also reports whether the key was found.
 */
using EvdaVo.License.Client;

namespace EvdaVo.HydraTION.Dashboard.Licensing;

/// <summary>
/// Operation-class metadata consumed by the HydraTION wiring of
/// <c>LicenseEnforcementMiddleware</c>. The middleware reads its
/// classification from these registries at runtime.
///
/// <see cref="Endpoints"/> maps an HTTP request key — METHOD + space + the
/// route TemplateText exactly as written in DashboardHost.cs — to its operation
/// class. <see cref="GetSideEffects"/> names a read route that persists,
/// recorded here with its named side effect. <see cref="LoopSites"/> carries
/// the automation background loops with their site identifiers.
/// <see cref="Units"/> maps each of the five automation units.
/// An endpoint or unit absent from the registry falls back to
/// <see cref="OperationClass.ZmianaStanu"/>.
/// </summary>
public static class OperationClassRegistry
{
    /// <summary>
    /// A route's class follows what the route does, not its HTTP verb. Several POST routes that
    /// only preview, resolve or reveal are Odczyt: 'POST /api/export/rekordbox/reveal' maps to
    /// Odczyt, while 'POST /api/export/rekordbox' maps to DaneWlasne. A route with no entry
    /// here is not an error, because ForEndpoint returns ZmianaStanu with Known false for it.
    /// Entries use the indexer form, so a duplicated key keeps the later value and does not throw
    /// during type initialisation. A template with a constraint, such as
    /// '/api/templates/{id:long}', matches only when the caller passes that constraint text too.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, OperationClass> Endpoints =
        new Dictionary<string, OperationClass>(StringComparer.Ordinal)
        {
            // Shell, read-only status and diagnostics.
            ["GET /"] = OperationClass.Odczyt,
            ["GET /index.html"] = OperationClass.Odczyt,
            ["GET /api/status"] = OperationClass.Odczyt,
            ["GET /api/footer-status"] = OperationClass.Odczyt,
            ["GET /api/diagnostics/operation-classes"] = OperationClass.Odczyt,
            ["GET /api/diagnostics/queue-wiring"] = OperationClass.Odczyt,

            // Own-credential surface.
            ["GET /api/license/status"] = OperationClass.Odczyt,
            ["POST /api/license/activate"] = OperationClass.Licencja,
            ["POST /api/license/refresh"] = OperationClass.Licencja,
            ["POST /api/license/deactivate"] = OperationClass.Licencja,
            ["POST /api/license/first-run-seen"] = OperationClass.Licencja,
            ["GET /api/accounts"] = OperationClass.Odczyt,
            ["GET /api/services/health"] = OperationClass.Odczyt,
            ["GET /api/app/state"] = OperationClass.Odczyt,
            ["POST /api/accounts"] = OperationClass.Ustawienia,
            ["POST /api/accounts/clear"] = OperationClass.Ustawienia,
            ["POST /api/accounts/test/{service}"] = OperationClass.Ustawienia,

            // Settings, exemptions, template library.
            ["GET /api/settings"] = OperationClass.Odczyt,
            ["GET /api/third-party-licences"] = OperationClass.Odczyt,
            ["GET /api/settings/definition-usage"] = OperationClass.Odczyt,
            ["PUT /api/settings"] = OperationClass.Ustawienia,
            ["PUT /api/settings/export/reimport-mode"] = OperationClass.Ustawienia,
            ["PUT /api/settings/language"] = OperationClass.Ustawienia,
            ["PUT /api/settings/kreacje-pinned/{id}"] = OperationClass.Ustawienia,
            ["POST /api/settings/definitions/{kind}"] = OperationClass.Ustawienia,
            ["PATCH /api/settings/definitions/{kind}/{id}"] = OperationClass.Ustawienia,
            ["DELETE /api/settings/definitions/{kind}/{id}"] = OperationClass.Ustawienia,
            ["PUT /api/settings/definitions/{kind}/order"] = OperationClass.Ustawienia,
            ["POST /api/export/validate-folder"] = OperationClass.Ustawienia,
            ["GET /api/export/tribase-folder"] = OperationClass.Odczyt,
            ["POST /api/export/acknowledge-same-folder"] = OperationClass.Ustawienia,
            ["POST /api/export/shared-tag-consent"] = OperationClass.Ustawienia,
            ["GET /api/analysis"] = OperationClass.Odczyt,
            ["POST /api/analysis/install"] = OperationClass.Ustawienia,
            ["PUT /api/queue/settings"] = OperationClass.Ustawienia,

            // Review surface.
            ["GET /api/sessions/{name}/peaks"] = OperationClass.Odczyt,

            // Cosine — read routes and downloads.
            ["GET /api/cosine/status"] = OperationClass.Odczyt,
            ["GET /api/cosine/search"] = OperationClass.Odczyt,
            ["GET /api/cosine/tracks/{id}/similar"] = OperationClass.Odczyt,
            ["GET /api/cosine/tracks/{id}"] = OperationClass.Odczyt,
            ["GET /api/cosine/lookup"] = OperationClass.Odczyt,
            ["GET /api/cosine/playlists"] = OperationClass.Odczyt,
            ["GET /api/cosine/playlists/{id}"] = OperationClass.Odczyt,
            ["POST /api/cosine/playlists"] = OperationClass.ZmianaStanu,
            ["DELETE /api/cosine/playlists/{id}"] = OperationClass.ZmianaStanu,
            ["POST /api/cosine/playlists/{id}/tracks"] = OperationClass.ZmianaStanu,
            ["DELETE /api/cosine/playlists/{id}/tracks/{trackId}"] = OperationClass.ZmianaStanu,
            ["POST /api/cosine/downloads"] = OperationClass.ZmianaStanu,
            ["POST /api/cosine/downloads/{id}/cancel"] = OperationClass.Porzadkowanie,
            ["POST /api/cosine/downloads/clear-finished"] = OperationClass.Porzadkowanie,

            // Session product reads and metadata prefill.
            ["GET /api/sessions/{name}/metadata"] = OperationClass.Odczyt,
            ["POST /api/sessions/{name}/metadata"] = OperationClass.ZmianaStanu,
            ["PUT /api/sessions/{name}/metadata"] = OperationClass.ZmianaStanu,
            ["PATCH /api/sessions/{name}/metadata"] = OperationClass.ZmianaStanu,
            ["POST /api/sessions/{name}/metadata/queue"] = OperationClass.ZmianaStanu,
            ["POST /api/sessions/{name}/metadata/bulk"] = OperationClass.ZmianaStanu,
            ["POST /api/sessions/{name}/dj-profile/bulk"] = OperationClass.ZmianaStanu,
            ["POST /api/sessions/{name}/prefix/bulk"] = OperationClass.ZmianaStanu,
            ["POST /api/sessions/{name}/prefix"] = OperationClass.ZmianaStanu,

            // Rekordbox export dialogs.
            ["POST /api/export/rekordbox"] = OperationClass.DaneWlasne,
            ["POST /api/export/rekordbox/preview"] = OperationClass.DaneWlasne,
            ["POST /api/export/rekordbox/xml"] = OperationClass.DaneWlasne,
            ["POST /api/export/rekordbox/reveal"] = OperationClass.Odczyt,
            ["POST /api/sessions/{name}/export-to-manager"] = OperationClass.DaneWlasne,

            // Product lifecycle.
            ["GET /api/sessions"] = OperationClass.Odczyt,
            ["GET /api/sessions/{name}"] = OperationClass.Odczyt,
            ["GET /api/sessions/{name}/file-info"] = OperationClass.Odczyt,
            ["GET /api/sessions/{name}/file-facts"] = OperationClass.Odczyt,
            ["GET /api/sessions/{name}/archive-plan"] = OperationClass.Odczyt,
            ["GET /api/sessions/{name}/archive-trace"] = OperationClass.Odczyt,
            ["POST /api/sessions/{name}/archive"] = OperationClass.ZmianaStanu,
            ["POST /api/sessions/{name}/update"] = OperationClass.ZmianaStanu,
            ["POST /api/sessions/{name}/phantom"] = OperationClass.ZmianaStanu,
            ["POST /api/sessions/{name}/make-phantom"] = OperationClass.ZmianaStanu,
            ["POST /api/sessions/{name}/alternative/take"] = OperationClass.ZmianaStanu,
            ["POST /api/sessions/{name}/alternative/drop"] = OperationClass.ZmianaStanu,
            ["POST /api/sessions/{name}/lock"] = OperationClass.Porzadkowanie,
            ["POST /api/sessions/{name}/restore"] = OperationClass.Porzadkowanie,

            // Prefix mutation.
            ["GET /api/prefix-migration"] = OperationClass.Odczyt,
            ["POST /api/prefix-migration/start"] = OperationClass.ZmianaStanu,
            ["POST /api/prefix-migration/cancel"] = OperationClass.Porzadkowanie,

            // Per-session settings, queue starting, template library.
            ["POST /api/sessions/{name}/redownload"] = OperationClass.ZmianaStanu,
            ["GET /api/sessions/{name}/settings"] = OperationClass.Odczyt,
            ["PUT /api/sessions/{name}/settings"] = OperationClass.Ustawienia,
            ["GET /api/templates"] = OperationClass.Odczyt,
            ["POST /api/templates"] = OperationClass.Ustawienia,
            ["PUT /api/templates/{id:long}"] = OperationClass.Ustawienia,
            ["DELETE /api/templates/{id:long}"] = OperationClass.Ustawienia,
            ["POST /api/playlist/resolve"] = OperationClass.Odczyt,
            ["POST /api/templates/{id:long}/run"] = OperationClass.ZmianaStanu,
            ["POST /api/sessions/run"] = OperationClass.ZmianaStanu,
            ["POST /api/sessions/{id:long}/edit"] = OperationClass.ZmianaStanu,
            ["GET /api/tracks"] = OperationClass.Odczyt,
            ["POST /api/tracks/{id:long}/attach"] = OperationClass.ZmianaStanu,

            // DJ test-layer routes.
            ["GET /api/sessions/{name}/pool"] = OperationClass.Odczyt,
            ["GET /api/sessions/{name}/audio"] = OperationClass.Odczyt,
            ["POST /api/sessions/{name}/reveal"] = OperationClass.Odczyt,
            ["GET /api/queue"] = OperationClass.Odczyt,
            ["GET /api/queue/events"] = OperationClass.Odczyt,
            ["POST /api/queue/playlist"] = OperationClass.ZmianaStanu,
            ["POST /api/sessions/from-csv/preview"] = OperationClass.Odczyt,
            ["POST /api/sessions/from-csv"] = OperationClass.ZmianaStanu,

            // Pool mutation.
            ["GET /api/sessions/{name}/pool/entries"] = OperationClass.Odczyt,
            ["POST /api/sessions/{name}/pool/seed"] = OperationClass.ZmianaStanu,
            ["POST /api/sessions/{name}/pool/import/preview"] = OperationClass.Odczyt,
            ["POST /api/sessions/{name}/pool/import"] = OperationClass.ZmianaStanu,
            ["POST /api/sessions/{name}/pool/entries/{id}/disable"] = OperationClass.ZmianaStanu,
            ["POST /api/sessions/{name}/pool/entries/{id}/restore"] = OperationClass.ZmianaStanu,
            ["POST /api/sessions/{name}/pool/entries"] = OperationClass.ZmianaStanu,
            ["POST /api/sessions/{name}/pool/entries/{id}/edit"] = OperationClass.ZmianaStanu,
            ["POST /api/sessions/{name}/pool/entries/{id}/undo"] = OperationClass.ZmianaStanu,
            ["POST /api/sessions/{name}/definition"] = OperationClass.ZmianaStanu,
            ["POST /api/sessions/{name}/pool/entries/{id}/duplicate"] = OperationClass.ZmianaStanu,

            // Aliases and dictionary bootstrap.
            ["GET /api/i18n/{lang}"] = OperationClass.Odczyt,
            ["GET /api/sessions/{name}/pool/alias-prompts"] = OperationClass.Odczyt,
            ["GET /api/sessions/{name}/pool/aliases/options"] = OperationClass.Odczyt,
            ["GET /api/sessions/{name}/pool/entries/{id}/aliases"] = OperationClass.Odczyt,
            ["POST /api/sessions/{name}/pool/entries/{id}/aliases"] = OperationClass.ZmianaStanu,
            ["POST /api/sessions/{name}/pool/aliases/{aliasId}/edit"] = OperationClass.ZmianaStanu,
            ["POST /api/sessions/{name}/pool/aliases/{aliasId}/enable"] = OperationClass.ZmianaStanu,
            ["POST /api/sessions/{name}/pool/aliases/{aliasId}/disable"] = OperationClass.ZmianaStanu,
            ["POST /api/sessions/{name}/pool/aliases/{aliasId}/delete"] = OperationClass.ZmianaStanu,
            ["POST /api/sessions/{name}/pool/entries/{id}/alias-prompt/{action}"] = OperationClass.ZmianaStanu,
            ["GET /api/sessions/{name}/pool/export"] = OperationClass.Odczyt,

            // Queue workflow.
            ["POST /api/queue/{id}/cancel"] = OperationClass.Porzadkowanie,
            ["POST /api/queue/{id}/top"] = OperationClass.ZmianaStanu,
            ["POST /api/queue/{id}/move"] = OperationClass.ZmianaStanu,
            ["POST /api/queue/{id}/remove"] = OperationClass.Porzadkowanie,
            ["POST /api/queue/cancel-all"] = OperationClass.Porzadkowanie,
            ["POST /api/queue/resume"] = OperationClass.ZmianaStanu,
            ["POST /api/queue/clear-finished"] = OperationClass.Porzadkowanie,

            // Error handling and support, log, app lifecycle.
            ["POST /api/wiadomosc-do-tworcy"] = OperationClass.Zgloszenia,
            ["GET /api/errors"] = OperationClass.Odczyt,
            ["POST /api/errors/{id}/user-input"] = OperationClass.Zgloszenia,
            ["POST /api/errors/{id}/dismiss"] = OperationClass.Zgloszenia,
            ["POST /api/errors/{id}/report"] = OperationClass.Zgloszenia,
            ["POST /api/errors/{id}/report/mail"] = OperationClass.Zgloszenia,
            ["POST /api/errors/{id}/report/reveal"] = OperationClass.Zgloszenia,
            ["GET /api/log-file"] = OperationClass.Odczyt,
            ["POST /api/log-file/reveal"] = OperationClass.Zgloszenia,
            ["POST /api/open-external"] = OperationClass.Licencja,
            ["POST /api/app/restart"] = OperationClass.Ustawienia,
        };

    /// <summary>
    /// Maps a route key, in the same 'METHOD template' form as Endpoints, to a Polish description
    /// of what a read persists. Its single entry is the peaks route, which Endpoints still classes
    /// as Odczyt. The text says the route writes a derived waveform cache beside the audio
    /// file and that the cache can be rebuilt from that file. The two records are tied together
    /// only by an identical key string, so renaming the route in one table and not the other
    /// separates them. ForEndpoint would then fall back to ZmianaStanu for the new name.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> GetSideEffects =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["GET /api/sessions/{name}/peaks"] =
                "zapisuje cache pochodny przebiegu (peaks) obok pliku audio; odtwarzalny z pliku",
        };

    /// <summary>
    /// Each key is the project-relative source path, a pipe, and a site descriptor. The descriptor
    /// is 'Task.Run:' plus the method started on a task, 'class:' plus a class name, or
    /// 'PeriodicTimer'. One file can hold several sites, each with its own key; the watchdog has
    /// both a class entry and a timer entry. Most sites are ZmianaStanu, but the watchdog is
    /// Zgloszenia, the shutdown host and the supervised base service are Ustawienia, and
    /// license refresh is Licencja. Moving or renaming a listed file or method changes the
    /// text that its key must match.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, OperationClass> LoopSites =
        new Dictionary<string, OperationClass>(StringComparer.Ordinal)
        {
            ["EvdaVo.HydraTION/Services/DownloadQueueEngine.cs|Task.Run:LoopAsync"] = OperationClass.ZmianaStanu,
            ["EvdaVo.HydraTION/Services/DownloadQueueEngine.cs|Task.Run:MetadataLoopAsync"] = OperationClass.ZmianaStanu,
            ["EvdaVo.HydraTION/Services/DownloadQueueEngine.cs|Task.Run:WishlistLoopAsync"] = OperationClass.ZmianaStanu,
            ["EvdaVo.HydraTION/Services/DownloadQueueEngine.cs|Task.Run:SearchAsync"] = OperationClass.ZmianaStanu,
            ["EvdaVo.HydraTION/Services/DownloadQueueEngine.cs|Task.Run:DownloadAsync"] = OperationClass.ZmianaStanu,
            ["EvdaVo.HydraTION/Metadata/MetadataService.cs|Task.Run:FetchAsync"] = OperationClass.ZmianaStanu,
            ["EvdaVo.HydraTION.Dashboard/Services/CosineDownloadHost.cs|Task.Run:RunAsync"] = OperationClass.ZmianaStanu,
            ["EvdaVo.HydraTION.Dashboard/Services/PrefixMigrationHost.cs|Task.Run:RunAsync"] = OperationClass.ZmianaStanu,
            ["EvdaVo.HydraTION.Dashboard/Services/PlaylistCheckScheduler.cs|class:PlaylistCheckScheduler"] = OperationClass.ZmianaStanu,
            ["EvdaVo.HydraTION.Dashboard/Services/FileDescriptorWatchdog.cs|class:FileDescriptorWatchdog"] = OperationClass.Zgloszenia,
            ["EvdaVo.HydraTION.Dashboard/Services/FileDescriptorWatchdog.cs|PeriodicTimer"] = OperationClass.Zgloszenia,
            ["EvdaVo.HydraTION.Dashboard/Services/EngineShutdownHost.cs|class:EngineShutdownHost"] = OperationClass.Ustawienia,
            ["EvdaVo.HydraTION.Dashboard/Licensing/LicenseRefreshService.cs|class:LicenseRefreshService"] = OperationClass.Licencja,
            ["EvdaVo.HydraTION.Dashboard/Services/SupervisedBackgroundService.cs|class:SupervisedBackgroundService"] = OperationClass.Ustawienia,
        };

    /// <summary>
    /// Keys are unit names in 'Type.Step' form: the four DownloadQueueEngine stages and the
    /// playlist check. All five map to ZmianaStanu, which is also the ForUnit fallback. These
    /// entries therefore change no result today; they record that each unit has been classified.
    /// Giving a unit another class takes only an edit to its value here.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, OperationClass> Units =
        new Dictionary<string, OperationClass>(StringComparer.Ordinal)
        {
            ["DownloadQueueEngine.Search"] = OperationClass.ZmianaStanu,
            ["DownloadQueueEngine.Download"] = OperationClass.ZmianaStanu,
            ["DownloadQueueEngine.Metadata"] = OperationClass.ZmianaStanu,
            ["DownloadQueueEngine.Wishlist"] = OperationClass.ZmianaStanu,
            ["PlaylistCheckScheduler.Check"] = OperationClass.ZmianaStanu,
        };

    /// <summary>
    /// Expects the route template text, not the concrete request path. ForEndpoint("POST",
    /// "/api/queue/{id}/cancel") returns (Porzadkowanie, true), while passing '/api/queue/42/cancel'
    /// misses and returns (ZmianaStanu, false). The Known flag lets a caller tell a registered
    /// ZmianaStanu route apart from an unregistered one; 'POST /api/sessions/run' gives
    /// (ZmianaStanu, true). The method is not upper-cased before lookup, so 'post' also misses.
    /// </summary>
    public static (OperationClass Class, bool Known) ForEndpoint(string method, string? pattern)
    {
        // The null check short-circuits, so a null pattern never reaches the lookup and never
        // builds a key such as 'GET ' that no entry holds. Method and pattern are joined with
        // exactly one space to match the format of the Endpoints keys.
        if (pattern != null && Endpoints.TryGetValue(method + " " + pattern, out var cls))
            return (cls, true);
        // Reached for a null pattern and for any key absent from Endpoints. It returns the same
        // default class that ForUnit uses, with Known false so callers can tell it from a real
        // match.
        return (OperationClass.ZmianaStanu, false);
    }

    /// <summary>
    /// Does an exact ordinal lookup by unit name, defaulting to ZmianaStanu.
    /// ForUnit("DownloadQueueEngine.Search") and the misspelt "DownloadQueueEngine.search"
    /// therefore both return ZmianaStanu. Unlike ForEndpoint, it reports no found flag, so the
    /// result cannot reveal a misspelt unit. A null unit makes Dictionary.TryGetValue throw
    /// ArgumentNullException instead of falling back.
    /// </summary>
    public static OperationClass ForUnit(string unit) =>
        Units.TryGetValue(unit, out var cls) ? cls : OperationClass.ZmianaStanu;
}
