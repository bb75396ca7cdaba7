/*
 * Keeps three static tables that assign a licensing operation class to web routes, background-loop
 * sites and automation units, plus a fourth table that records the persistent side effect of a
 * read route. Route keys are the HTTP method, one space and the route template. ForEndpoint builds
 * that same key from its two arguments before looking it up, and ForUnit looks up unit names
 * directly. Every table compares keys ordinally, so case, spacing and constraint text such as
 * {id:long} must match exactly. Both lookups fall back to UcmFoundational, and only ForEndpoint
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
/// <see cref="OperationClass.UcmFoundational"/>.
/// </summary>
public static class OperationClassRegistry
{
    /// <summary>
    /// A route's class follows what the route does, not its HTTP verb. Several POST routes that
    /// only preview, resolve or reveal are UcmReadOnly: 'POST /api/export/rekordbox/reveal' maps to
    /// UcmReadOnly, while 'POST /api/export/rekordbox' maps to UcmExport. A route with no entry
    /// here is not an error, because ForEndpoint returns UcmFoundational with Known false for it.
    /// Entries use the indexer form, so a duplicated key keeps the later value and does not throw
    /// during type initialisation. A template with a constraint, such as
    /// '/api/templates/{id:long}', matches only when the caller passes that constraint text too.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, OperationClass> Endpoints =
        new Dictionary<string, OperationClass>(StringComparer.Ordinal)
        {
            // Shell, read-only status and diagnostics.
            ["GET /"] = OperationClass.UcmReadOnly,
            ["GET /index.html"] = OperationClass.UcmReadOnly,
            ["GET /api/status"] = OperationClass.UcmReadOnly,
            ["GET /api/diagnostics/operation-classes"] = OperationClass.UcmReadOnly,
            ["GET /api/diagnostics/queue-wiring"] = OperationClass.UcmReadOnly,

            // Own-credential surface.
            ["GET /api/license/status"] = OperationClass.UcmReadOnly,
            ["POST /api/license/activate"] = OperationClass.UcmOwnCredential,
            ["POST /api/license/refresh"] = OperationClass.UcmOwnCredential,
            ["POST /api/license/deactivate"] = OperationClass.UcmOwnCredential,
            ["POST /api/license/first-run-seen"] = OperationClass.UcmOwnCredential,
            ["GET /api/accounts"] = OperationClass.UcmReadOnly,
            ["GET /api/services/health"] = OperationClass.UcmReadOnly,
            ["GET /api/app/state"] = OperationClass.UcmReadOnly,
            ["POST /api/accounts"] = OperationClass.UcmSettings,
            ["POST /api/accounts/clear"] = OperationClass.UcmSettings,
            ["POST /api/accounts/test/{service}"] = OperationClass.UcmSettings,

            // Settings, exemptions, template library.
            ["GET /api/settings"] = OperationClass.UcmReadOnly,
            ["GET /api/third-party-licences"] = OperationClass.UcmReadOnly,
            ["GET /api/settings/definition-usage"] = OperationClass.UcmReadOnly,
            ["PUT /api/settings"] = OperationClass.UcmSettings,
            ["PUT /api/settings/export/reimport-mode"] = OperationClass.UcmSettings,
            ["PUT /api/settings/language"] = OperationClass.UcmSettings,
            ["PUT /api/settings/kreacje-pinned/{id}"] = OperationClass.UcmSettings,
            ["POST /api/settings/definitions/{kind}"] = OperationClass.UcmSettings,
            ["PATCH /api/settings/definitions/{kind}/{id}"] = OperationClass.UcmSettings,
            ["DELETE /api/settings/definitions/{kind}/{id}"] = OperationClass.UcmSettings,
            ["PUT /api/settings/definitions/{kind}/order"] = OperationClass.UcmSettings,
            ["POST /api/export/validate-folder"] = OperationClass.UcmSettings,
            ["GET /api/export/tribase-folder"] = OperationClass.UcmReadOnly,
            ["POST /api/export/acknowledge-same-folder"] = OperationClass.UcmSettings,
            ["POST /api/export/shared-tag-consent"] = OperationClass.UcmSettings,
            ["GET /api/analysis"] = OperationClass.UcmReadOnly,
            ["POST /api/analysis/install"] = OperationClass.UcmSettings,
            ["PUT /api/queue/settings"] = OperationClass.UcmSettings,

            // Review surface.
            ["GET /api/sessions/{name}/peaks"] = OperationClass.UcmReadOnly,

            // Cosine — read routes and downloads.
            ["GET /api/cosine/status"] = OperationClass.UcmReadOnly,
            ["GET /api/cosine/search"] = OperationClass.UcmReadOnly,
            ["GET /api/cosine/tracks/{id}/similar"] = OperationClass.UcmReadOnly,
            ["GET /api/cosine/tracks/{id}"] = OperationClass.UcmReadOnly,
            ["GET /api/cosine/lookup"] = OperationClass.UcmReadOnly,
            ["GET /api/cosine/playlists"] = OperationClass.UcmReadOnly,
            ["GET /api/cosine/playlists/{id}"] = OperationClass.UcmReadOnly,
            ["POST /api/cosine/playlists"] = OperationClass.UcmFoundational,
            ["DELETE /api/cosine/playlists/{id}"] = OperationClass.UcmFoundational,
            ["POST /api/cosine/playlists/{id}/tracks"] = OperationClass.UcmFoundational,
            ["DELETE /api/cosine/playlists/{id}/tracks/{trackId}"] = OperationClass.UcmFoundational,
            ["POST /api/cosine/downloads"] = OperationClass.UcmFoundational,
            ["POST /api/cosine/downloads/{id}/cancel"] = OperationClass.UcmLifecycle,
            ["POST /api/cosine/downloads/clear-finished"] = OperationClass.UcmLifecycle,

            // Session product reads and metadata prefill.
            ["GET /api/sessions/{name}/metadata"] = OperationClass.UcmReadOnly,
            ["POST /api/sessions/{name}/metadata"] = OperationClass.UcmFoundational,
            ["PUT /api/sessions/{name}/metadata"] = OperationClass.UcmFoundational,
            ["PATCH /api/sessions/{name}/metadata"] = OperationClass.UcmFoundational,
            ["POST /api/sessions/{name}/metadata/queue"] = OperationClass.UcmFoundational,
            ["POST /api/sessions/{name}/metadata/bulk"] = OperationClass.UcmFoundational,
            ["POST /api/sessions/{name}/dj-profile/bulk"] = OperationClass.UcmFoundational,
            ["POST /api/sessions/{name}/prefix/bulk"] = OperationClass.UcmFoundational,
            ["POST /api/sessions/{name}/prefix"] = OperationClass.UcmFoundational,

            // Rekordbox export dialogs.
            ["POST /api/export/rekordbox"] = OperationClass.UcmExport,
            ["POST /api/export/rekordbox/preview"] = OperationClass.UcmExport,
            ["POST /api/export/rekordbox/xml"] = OperationClass.UcmExport,
            ["POST /api/export/rekordbox/reveal"] = OperationClass.UcmReadOnly,
            ["POST /api/sessions/{name}/export-to-manager"] = OperationClass.UcmExport,

            // Product lifecycle.
            ["GET /api/sessions"] = OperationClass.UcmReadOnly,
            ["GET /api/sessions/{name}"] = OperationClass.UcmReadOnly,
            ["GET /api/sessions/{name}/file-info"] = OperationClass.UcmReadOnly,
            ["GET /api/sessions/{name}/file-facts"] = OperationClass.UcmReadOnly,
            ["GET /api/sessions/{name}/archive-plan"] = OperationClass.UcmReadOnly,
            ["GET /api/sessions/{name}/archive-trace"] = OperationClass.UcmReadOnly,
            ["POST /api/sessions/{name}/archive"] = OperationClass.UcmFoundational,
            ["POST /api/sessions/{name}/update"] = OperationClass.UcmFoundational,
            ["POST /api/sessions/{name}/phantom"] = OperationClass.UcmFoundational,
            ["POST /api/sessions/{name}/make-phantom"] = OperationClass.UcmFoundational,
            ["POST /api/sessions/{name}/alternative/take"] = OperationClass.UcmFoundational,
            ["POST /api/sessions/{name}/alternative/drop"] = OperationClass.UcmFoundational,
            ["POST /api/sessions/{name}/lock"] = OperationClass.UcmLifecycle,
            ["POST /api/sessions/{name}/restore"] = OperationClass.UcmLifecycle,

            // Prefix mutation.
            ["GET /api/prefix-migration"] = OperationClass.UcmReadOnly,
            ["POST /api/prefix-migration/start"] = OperationClass.UcmFoundational,
            ["POST /api/prefix-migration/cancel"] = OperationClass.UcmLifecycle,

            // Per-session settings, queue starting, template library.
            ["POST /api/sessions/{name}/redownload"] = OperationClass.UcmFoundational,
            ["GET /api/sessions/{name}/settings"] = OperationClass.UcmReadOnly,
            ["PUT /api/sessions/{name}/settings"] = OperationClass.UcmSettings,
            ["GET /api/templates"] = OperationClass.UcmReadOnly,
            ["POST /api/templates"] = OperationClass.UcmSettings,
            ["PUT /api/templates/{id:long}"] = OperationClass.UcmSettings,
            ["DELETE /api/templates/{id:long}"] = OperationClass.UcmSettings,
            ["POST /api/playlist/resolve"] = OperationClass.UcmReadOnly,
            ["POST /api/templates/{id:long}/run"] = OperationClass.UcmFoundational,
            ["POST /api/sessions/run"] = OperationClass.UcmFoundational,
            ["POST /api/sessions/{id:long}/edit"] = OperationClass.UcmFoundational,
            ["GET /api/tracks"] = OperationClass.UcmReadOnly,
            ["POST /api/tracks/{id:long}/attach"] = OperationClass.UcmFoundational,

            // DJ test-layer routes.
            ["GET /api/sessions/{name}/pool"] = OperationClass.UcmReadOnly,
            ["GET /api/sessions/{name}/audio"] = OperationClass.UcmReadOnly,
            ["POST /api/sessions/{name}/reveal"] = OperationClass.UcmReadOnly,
            ["GET /api/queue"] = OperationClass.UcmReadOnly,
            ["GET /api/queue/events"] = OperationClass.UcmReadOnly,
            ["POST /api/queue/playlist"] = OperationClass.UcmFoundational,
            ["POST /api/sessions/from-csv/preview"] = OperationClass.UcmReadOnly,
            ["POST /api/sessions/from-csv"] = OperationClass.UcmFoundational,

            // Pool mutation.
            ["GET /api/sessions/{name}/pool/entries"] = OperationClass.UcmReadOnly,
            ["POST /api/sessions/{name}/pool/seed"] = OperationClass.UcmFoundational,
            ["POST /api/sessions/{name}/pool/import/preview"] = OperationClass.UcmReadOnly,
            ["POST /api/sessions/{name}/pool/import"] = OperationClass.UcmFoundational,
            ["POST /api/sessions/{name}/pool/entries/{id}/disable"] = OperationClass.UcmFoundational,
            ["POST /api/sessions/{name}/pool/entries/{id}/restore"] = OperationClass.UcmFoundational,
            ["POST /api/sessions/{name}/pool/entries"] = OperationClass.UcmFoundational,
            ["POST /api/sessions/{name}/pool/entries/{id}/edit"] = OperationClass.UcmFoundational,
            ["POST /api/sessions/{name}/pool/entries/{id}/undo"] = OperationClass.UcmFoundational,
            ["POST /api/sessions/{name}/definition"] = OperationClass.UcmFoundational,
            ["POST /api/sessions/{name}/pool/entries/{id}/duplicate"] = OperationClass.UcmFoundational,

            // Aliases and dictionary bootstrap.
            ["GET /api/i18n/{lang}"] = OperationClass.UcmReadOnly,
            ["GET /api/sessions/{name}/pool/alias-prompts"] = OperationClass.UcmReadOnly,
            ["GET /api/sessions/{name}/pool/aliases/options"] = OperationClass.UcmReadOnly,
            ["GET /api/sessions/{name}/pool/entries/{id}/aliases"] = OperationClass.UcmReadOnly,
            ["POST /api/sessions/{name}/pool/entries/{id}/aliases"] = OperationClass.UcmFoundational,
            ["POST /api/sessions/{name}/pool/aliases/{aliasId}/edit"] = OperationClass.UcmFoundational,
            ["POST /api/sessions/{name}/pool/aliases/{aliasId}/enable"] = OperationClass.UcmFoundational,
            ["POST /api/sessions/{name}/pool/aliases/{aliasId}/disable"] = OperationClass.UcmFoundational,
            ["POST /api/sessions/{name}/pool/aliases/{aliasId}/delete"] = OperationClass.UcmFoundational,
            ["POST /api/sessions/{name}/pool/entries/{id}/alias-prompt/{action}"] = OperationClass.UcmFoundational,
            ["GET /api/sessions/{name}/pool/export"] = OperationClass.UcmReadOnly,

            // Queue workflow.
            ["POST /api/queue/{id}/cancel"] = OperationClass.UcmLifecycle,
            ["POST /api/queue/{id}/top"] = OperationClass.UcmFoundational,
            ["POST /api/queue/{id}/move"] = OperationClass.UcmFoundational,
            ["POST /api/queue/{id}/remove"] = OperationClass.UcmLifecycle,
            ["POST /api/queue/cancel-all"] = OperationClass.UcmLifecycle,
            ["POST /api/queue/resume"] = OperationClass.UcmFoundational,
            ["POST /api/queue/clear-finished"] = OperationClass.UcmLifecycle,

            // Error handling and support, log, app lifecycle.
            ["POST /api/wiadomosc-do-tworcy"] = OperationClass.UcmErrorRemediation,
            ["GET /api/errors"] = OperationClass.UcmReadOnly,
            ["POST /api/errors/{id}/user-input"] = OperationClass.UcmErrorRemediation,
            ["POST /api/errors/{id}/dismiss"] = OperationClass.UcmErrorRemediation,
            ["POST /api/errors/{id}/report"] = OperationClass.UcmErrorRemediation,
            ["POST /api/errors/{id}/report/mail"] = OperationClass.UcmErrorRemediation,
            ["POST /api/errors/{id}/report/reveal"] = OperationClass.UcmErrorRemediation,
            ["GET /api/log-file"] = OperationClass.UcmReadOnly,
            ["POST /api/log-file/reveal"] = OperationClass.UcmErrorRemediation,
            ["POST /api/open-external"] = OperationClass.UcmOwnCredential,
            ["POST /api/app/restart"] = OperationClass.UcmSettings,
        };

    /// <summary>
    /// Maps a route key, in the same 'METHOD template' form as Endpoints, to a Polish description
    /// of what a read persists. Its single entry is the peaks route, which Endpoints still classes
    /// as UcmReadOnly. The text says the route writes a derived waveform cache beside the audio
    /// file and that the cache can be rebuilt from that file. The two records are tied together
    /// only by an identical key string, so renaming the route in one table and not the other
    /// separates them. ForEndpoint would then fall back to UcmFoundational for the new name.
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
    /// both a class entry and a timer entry. Most sites are UcmFoundational, but the watchdog is
    /// UcmErrorRemediation, the shutdown host and the supervised base service are UcmSettings, and
    /// license refresh is UcmOwnCredential. Moving or renaming a listed file or method changes the
    /// text that its key must match.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, OperationClass> LoopSites =
        new Dictionary<string, OperationClass>(StringComparer.Ordinal)
        {
            ["EvdaVo.HydraTION/Services/DownloadQueueEngine.cs|Task.Run:LoopAsync"] = OperationClass.UcmFoundational,
            ["EvdaVo.HydraTION/Services/DownloadQueueEngine.cs|Task.Run:MetadataLoopAsync"] = OperationClass.UcmFoundational,
            ["EvdaVo.HydraTION/Services/DownloadQueueEngine.cs|Task.Run:WishlistLoopAsync"] = OperationClass.UcmFoundational,
            ["EvdaVo.HydraTION/Services/DownloadQueueEngine.cs|Task.Run:SearchAsync"] = OperationClass.UcmFoundational,
            ["EvdaVo.HydraTION/Services/DownloadQueueEngine.cs|Task.Run:DownloadAsync"] = OperationClass.UcmFoundational,
            ["EvdaVo.HydraTION/Metadata/MetadataService.cs|Task.Run:FetchAsync"] = OperationClass.UcmFoundational,
            ["EvdaVo.HydraTION.Dashboard/Services/CosineDownloadHost.cs|Task.Run:RunAsync"] = OperationClass.UcmFoundational,
            ["EvdaVo.HydraTION.Dashboard/Services/PrefixMigrationHost.cs|Task.Run:RunAsync"] = OperationClass.UcmFoundational,
            ["EvdaVo.HydraTION.Dashboard/Services/PlaylistCheckScheduler.cs|class:PlaylistCheckScheduler"] = OperationClass.UcmFoundational,
            ["EvdaVo.HydraTION.Dashboard/Services/FileDescriptorWatchdog.cs|class:FileDescriptorWatchdog"] = OperationClass.UcmErrorRemediation,
            ["EvdaVo.HydraTION.Dashboard/Services/FileDescriptorWatchdog.cs|PeriodicTimer"] = OperationClass.UcmErrorRemediation,
            ["EvdaVo.HydraTION.Dashboard/Services/EngineShutdownHost.cs|class:EngineShutdownHost"] = OperationClass.UcmSettings,
            ["EvdaVo.HydraTION.Dashboard/Licensing/LicenseRefreshService.cs|class:LicenseRefreshService"] = OperationClass.UcmOwnCredential,
            ["EvdaVo.HydraTION.Dashboard/Services/SupervisedBackgroundService.cs|class:SupervisedBackgroundService"] = OperationClass.UcmSettings,
        };

    /// <summary>
    /// Keys are unit names in 'Type.Step' form: the four DownloadQueueEngine stages and the
    /// playlist check. All five map to UcmFoundational, which is also the ForUnit fallback. These
    /// entries therefore change no result today; they record that each unit has been classified.
    /// Giving a unit another class takes only an edit to its value here.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, OperationClass> Units =
        new Dictionary<string, OperationClass>(StringComparer.Ordinal)
        {
            ["DownloadQueueEngine.Search"] = OperationClass.UcmFoundational,
            ["DownloadQueueEngine.Download"] = OperationClass.UcmFoundational,
            ["DownloadQueueEngine.Metadata"] = OperationClass.UcmFoundational,
            ["DownloadQueueEngine.Wishlist"] = OperationClass.UcmFoundational,
            ["PlaylistCheckScheduler.Check"] = OperationClass.UcmFoundational,
        };

    /// <summary>
    /// Expects the route template text, not the concrete request path. ForEndpoint("POST",
    /// "/api/queue/{id}/cancel") returns (UcmLifecycle, true), while passing '/api/queue/42/cancel'
    /// misses and returns (UcmFoundational, false). The Known flag lets a caller tell a registered
    /// UcmFoundational route apart from an unregistered one; 'POST /api/sessions/run' gives
    /// (UcmFoundational, true). The method is not upper-cased before lookup, so 'post' also misses.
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
        return (OperationClass.UcmFoundational, false);
    }

    /// <summary>
    /// Does an exact ordinal lookup by unit name, defaulting to UcmFoundational.
    /// ForUnit("DownloadQueueEngine.Search") and the misspelt "DownloadQueueEngine.search"
    /// therefore both return UcmFoundational. Unlike ForEndpoint, it reports no found flag, so the
    /// result cannot reveal a misspelt unit. A null unit makes Dictionary.TryGetValue throw
    /// ArgumentNullException instead of falling back.
    /// </summary>
    public static OperationClass ForUnit(string unit) =>
        Units.TryGetValue(unit, out var cls) ? cls : OperationClass.UcmFoundational;
}
