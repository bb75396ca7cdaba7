/*
 * Gives the dashboard's handler classes their state. ExportRoutes, EndpointHandlers, RouteHandlers
 * and QueueJournalHandlers keep the objects and helper functions of Main that their handlers use;
 * Main creates one instance of each and maps the handler methods to their routes. The session catalog and the
 * database factory sit in two static fields of Program, which Main sets once before the host runs;
 * the handler classes and the static pool helpers all read them there. WriteUnderPoolHoldAsync is the one place a pool entry
 * is written: it finds the session's seeded pool and runs the write while the queue holds that pool.
 */
using System.Text.Json;
using EvdaVo.HydraTION.Dashboard.Services;
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.Export;
using EvdaVo.HydraTION.I18n;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;

public partial class Program
{
    // Read by the handler classes and the pool helpers (ResolveSeededPoolAsync, IsRetryable, the pool edits).
    private static SessionCatalog catalog = null!;
    /// <summary>
    /// Main sets this to a function that builds a new, configured context on every call, so each
    /// caller owns the context it gets and must dispose it.
    /// </summary>
    private static Func<DownloaderDbContext> OpenDb = null!;

    private sealed partial class ExportRoutes
    {
        /// <summary>
        /// ExportAsync logs each file's outcome, each runner exception and each failed
        /// export-marker write here, prefixed with the session name.
        /// </summary>
        private readonly QueueHost queue;
        private readonly ExportRunner exportRunner;
        /// <summary>
        /// RegenerateXmlAsync calls RunAsync with a zero wait, and ExportAsync calls
        /// RunAfterExportAsync with exportXmlLockWait.
        /// </summary>
        private readonly RekordboxXmlRegeneration rekordboxXml;
        /// <summary>
        /// When false, RegenerateXmlAsync answers 503 without touching rekordboxXml.
        /// </summary>
        private readonly bool exportAvailable;
        /// <summary>
        /// Main computes this with exportAvailable as one of its conditions, so it is never true
        /// while exportAvailable is false.
        /// </summary>
        private readonly bool exportXmlAvailable;
        /// <summary>
        /// Main passes five seconds. It is the lock wait for regeneration after an export, unlike
        /// the zero wait of the standalone route.
        /// </summary>
        private readonly TimeSpan exportXmlLockWait;
        private readonly Func<DownloaderDbContext> dbFactory;
        /// <summary>
        /// Main's Settings reloads the settings file under the settings lock on every call, so each
        /// preview sees the current reimport mode.
        /// </summary>
        private readonly Func<AppSettings> loadSettings;
        /// <summary>
        /// Returns either an error result or a request. Both handlers return the error unchanged
        /// when it is non-null and use Request only otherwise.
        /// </summary>
        private readonly Func<string, CancellationToken, Task<(IResult? Error, ExportRequest Request)>> ResolveExportRequest;
        /// <summary>
        /// Called once per request with the session name. The result becomes the folder of every
        /// preview input and the owner session of every export item.
        /// </summary>
        private readonly Func<string, string?> onLoanExportFolder;

        /// <summary>
        /// Only stores its arguments. Main creates a single instance and maps its three handlers to
        /// the export routes.
        /// </summary>
        internal ExportRoutes(QueueHost queue, ExportRunner exportRunner,
            RekordboxXmlRegeneration rekordboxXml, bool exportAvailable, bool exportXmlAvailable, TimeSpan exportXmlLockWait,
            Func<DownloaderDbContext> dbFactory, Func<AppSettings> loadSettings,
            Func<string, CancellationToken, Task<(IResult? Error, ExportRequest Request)>> resolveExportRequest,
            Func<string, string?> onLoanExportFolder)
        {
            this.queue = queue;
            this.exportRunner = exportRunner;
            this.rekordboxXml = rekordboxXml;
            this.exportAvailable = exportAvailable;
            this.exportXmlAvailable = exportXmlAvailable;
            this.exportXmlLockWait = exportXmlLockWait;
            this.dbFactory = dbFactory;
            this.loadSettings = loadSettings;
            ResolveExportRequest = resolveExportRequest;
            this.onLoanExportFolder = onLoanExportFolder;
        }
    }

    private sealed partial class EndpointHandlers
    {
        private readonly QueueHost queue;
        private readonly AudioRemoval audioRemoval;
        private readonly SessionArchive sessionArchive;
        private readonly SessionArchiver sessionArchiver;
        private readonly PrefixMigrationHost prefixMigrationHost;
        private readonly ExportRunner exportRunner;
        private readonly ErrorJournal errorJournal;
        private readonly CredentialsStore credentialsStore;
        private readonly SpotifyDiagnostics spotifyDiag;
        private readonly ServiceHealth serviceHealth;
        private readonly JsonSerializerOptions webJson;
        /// <summary>
        /// True only when MELDALIX_MANAGER_LEGACY is exactly "on".
        /// </summary>
        private readonly bool managerLegacyAvailable;
        /// <summary>
        /// Reloads settings from disk on every call instead of holding a snapshot.
        /// </summary>
        private readonly Func<AppSettings> Settings;
        /// <summary>
        /// Main passes observeError, which records the exception under the current request's method
        /// and route template.
        /// </summary>
        private readonly Func<Exception, ErrorOccurrence?> RecordError;
        private readonly Func<I18nPack> CurrentLanguage;
        /// <summary>
        /// Main's lambda forwards through handlersRef to QueueJournalHandlers, which is created
        /// after this object. A call is resolved only once handlersRef has been set, before any
        /// route is mapped.
        /// </summary>
        private readonly Action<AudioRemovalFailedException> RecordAudioRemovalFailure;
        /// <summary>
        /// Main passes KreacjeIdsOf. A null list stays null, ids without a live Kreacje entry are
        /// dropped, and duplicates are removed in first-seen order.
        /// </summary>
        private readonly Func<List<string>?, List<string>?> NormalizeKreacje;

        internal EndpointHandlers(QueueHost queue, AudioRemoval audioRemoval,
            SessionArchive sessionArchive, SessionArchiver sessionArchiver, PrefixMigrationHost prefixMigrationHost,
            ExportRunner exportRunner, ErrorJournal errorJournal, CredentialsStore credentialsStore,
            SpotifyDiagnostics spotifyDiag, ServiceHealth serviceHealth, JsonSerializerOptions webJson,
            bool managerLegacyAvailable, Func<AppSettings> settings,
            Func<Exception, ErrorOccurrence?> recordError, Func<I18nPack> currentLanguage,
            Action<AudioRemovalFailedException> recordAudioRemovalFailure, Func<List<string>?, List<string>?> normalizeKreacje)
        {
            this.queue = queue;
            this.audioRemoval = audioRemoval;
            this.sessionArchive = sessionArchive;
            this.sessionArchiver = sessionArchiver;
            this.prefixMigrationHost = prefixMigrationHost;
            this.exportRunner = exportRunner;
            this.errorJournal = errorJournal;
            this.credentialsStore = credentialsStore;
            this.spotifyDiag = spotifyDiag;
            this.serviceHealth = serviceHealth;
            this.webJson = webJson;
            this.managerLegacyAvailable = managerLegacyAvailable;
            Settings = settings;
            RecordError = recordError;
            CurrentLanguage = currentLanguage;
            RecordAudioRemovalFailure = recordAudioRemovalFailure;
            NormalizeKreacje = normalizeKreacje;
        }
    }

    private sealed partial class RouteHandlers
    {
        private readonly QueueHost queue;
        private readonly AudioRemoval audioRemoval;
        private readonly PreviewTranscoder transcoder;
        private readonly JsonSerializerOptions webJson;
        private readonly string quarantineRoot;
        /// <summary>
        /// This is the same OpenDb function stored in the static field, so every call yields a
        /// fresh context to dispose.
        /// </summary>
        private readonly Func<DownloaderDbContext> OpenDashboardDb;
        /// <summary>
        /// Main passes endpointHandlers.ResolveTargetAsync here and to QueueJournalHandlers, so
        /// both classes resolve targets the same way.
        /// </summary>
        private readonly Func<string, JsonElement, CancellationToken, Task<(List<SelectionItem> items, string? error, ErrorOccurrence? occurrence)>> ResolveTargetAsync;
        private readonly Func<List<string>?, List<string>?> KreacjeList;
        /// <summary>
        /// Main passes QueueJournalHandlers.LogAudioRemovalFailed, the same sink that
        /// EndpointHandlers reaches through handlersRef.
        /// </summary>
        private readonly Action<AudioRemovalFailedException> ReportError;

        internal RouteHandlers(QueueHost queue, AudioRemoval audioRemoval,
            PreviewTranscoder transcoder, JsonSerializerOptions webJson, string quarantineRoot,
            Func<DownloaderDbContext> openDashboardDb,
            Func<string, JsonElement, CancellationToken, Task<(List<SelectionItem> items, string? error, ErrorOccurrence? occurrence)>> resolveTargetAsync,
            Func<List<string>?, List<string>?> kreacjeList, Action<AudioRemovalFailedException> reportError)
        {
            this.queue = queue;
            this.audioRemoval = audioRemoval;
            this.transcoder = transcoder;
            this.webJson = webJson;
            this.quarantineRoot = quarantineRoot;
            OpenDashboardDb = openDashboardDb;
            ResolveTargetAsync = resolveTargetAsync;
            KreacjeList = kreacjeList;
            ReportError = reportError;
        }
    }

    private sealed partial class QueueJournalHandlers
    {
        /// <summary>
        /// WriteUnderPoolHoldAsync logs its failures through app.Logger.
        /// </summary>
        private readonly WebApplication app;
        private readonly string[] args;
        private readonly QueueHost queue;
        private readonly ErrorJournal errorJournal;
        private readonly CredentialsStore credentialsStore;
        private readonly OpenRateLimiter openRateLimiter;
        private readonly AdminReportWriter adminReports;
        private readonly AdminReportService adminReportService;
        private readonly CreatorMessageInbox creatorMessages;
        private readonly JsonSerializerOptions webJson;
        private readonly string quarantineRoot;
        /// <summary>
        /// Main always passes null, because only the soft descriptor limit can be read.
        /// </summary>
        private readonly (ulong soft, ulong hard)? fdLimit;
        /// <summary>
        /// Main takes a positive MELDALIX_ALIAS_MAX_PER_TRACK capped at PoolAliases.DefaultMax, and
        /// 10 otherwise.
        /// </summary>
        private readonly int aliasMaxPerTrack;
        private readonly Func<string, JsonElement, CancellationToken, Task<(List<SelectionItem> items, string? error, ErrorOccurrence? occurrence)>> ResolveTargetAsync;
        private readonly Func<List<string>?, List<string>?> KreacjeIdsOf;
        /// <summary>
        /// Returns the pack of the served language, which falls back to pl when the stored language
        /// is unsupported.
        /// </summary>
        private readonly Func<I18nPack> I18n;

        internal QueueJournalHandlers(WebApplication app, string[] args, QueueHost queue, ErrorJournal errorJournal,
            CredentialsStore credentialsStore, OpenRateLimiter openRateLimiter, AdminReportWriter adminReports,
            AdminReportService adminReportService, CreatorMessageInbox creatorMessages, JsonSerializerOptions webJson,
            string quarantineRoot, (ulong soft, ulong hard)? fdLimit, int aliasMaxPerTrack,
            Func<string, JsonElement, CancellationToken, Task<(List<SelectionItem> items, string? error, ErrorOccurrence? occurrence)>> resolveTargetAsync,
            Func<List<string>?, List<string>?> kreacjeIdsOf, Func<I18nPack> i18n)
        {
            this.app = app;
            this.args = args;
            this.queue = queue;
            this.errorJournal = errorJournal;
            this.credentialsStore = credentialsStore;
            this.openRateLimiter = openRateLimiter;
            this.adminReports = adminReports;
            this.adminReportService = adminReportService;
            this.creatorMessages = creatorMessages;
            this.webJson = webJson;
            this.quarantineRoot = quarantineRoot;
            this.fdLimit = fdLimit;
            this.aliasMaxPerTrack = aliasMaxPerTrack;
            ResolveTargetAsync = resolveTargetAsync;
            KreacjeIdsOf = kreacjeIdsOf;
            I18n = i18n;
        }

        /// <summary>
        /// An unknown session or an unseeded pool is answered as ResolveSeededPoolAsync answers it.
        /// The write gets the directory, its folder key, the hold and an options factory; every
        /// option it takes is kept, so a failed write that already committed answers changed with
        /// refresh, and one that committed nothing answers 500 with nothingSaved.
        /// </summary>
        internal async Task<IResult> WriteUnderPoolHoldAsync(string name, string operation, CancellationToken ct,
            Func<string, string, DownloadQueueEngine.PoolHold, Func<Action<PoolEntry, PoolEdit.Snapshot>?, PoolEdit.WriteOptions>, Task<IResult>> write)
        {
            // Assigned only after ResolveSeededPoolAsync succeeds, so the hold below always
            // targets a resolved directory.
            string directory;
            // The context is used only to resolve the pool and is disposed when this block ends,
            // so it stays closed while the write runs under the hold.
            using (var db = OpenDb())
            {
                // On success err is null and found carries the directory, which the next lines
                // rely on when they take it with the null-forgiving operator.
                var (found, _, err) = await ResolveSeededPoolAsync(name, db, ct);
                if (err != null) return err;
                directory = found!;
            }
            // Collects the write options issued during the write, so the catch can see whether any
            // of them committed before the failure.
            var issued = new List<PoolEdit.WriteOptions>();
            try
            {
                // The write runs inside the queue's hold on this directory's pool, and its result
                // is returned as the response.
                return await queue.WithPoolHoldAsync(directory, hold => WritePoolEntry(directory, hold, issued, write));
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // Cancellation passes this filter only when the request's token was not cancelled.
                // A client abort therefore propagates, while any other failure is logged with the
                // operation and session and then answered.
                app.Logger.LogWarning(ex, "pool {Operation} failed for session {Session}", operation, name);
                // For example, an edit that commits one write and then throws gives 200 with
                // changed and refresh, while a throw before any commit gives 500 with
                // pool_write_failed.
                return issued.Any(o => o.Committed)
                    ? Results.Ok(new { changed = true, refresh = true })
                    : Results.Json(new { code = "pool_write_failed", nothingSaved = true }, statusCode: StatusCodes.Status500InternalServerError);
            }
        }
    }
}
