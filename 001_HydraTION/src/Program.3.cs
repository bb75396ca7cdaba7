/*
 * Builds the whole dashboard in one Main: it creates the metadata, licence, queue, export and
 * admin-report services, then configures the ASP.NET Core host and maps HTTP routes whose lambdas
 * capture those objects directly. Construction order matters, because later objects take earlier
 * ones (the queue feeds the catalog, playlist updater, archiver and report service). Environment
 * variables supply numeric limits and can switch export features off. Any exception escaping
 * startup or the running host is caught, written to a separate journal and turned into the process
 * exit code; a stop request uses exit code 3 when it asks for a restart.
 */
using EvdaVo.License.Client;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using EvdaVo.HydraTION;
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.Dashboard.Licensing;
using EvdaVo.HydraTION.Dashboard.Services;
using EvdaVo.HydraTION.Export;
using EvdaVo.HydraTION.I18n;
using EvdaVo.HydraTION.Manager;
using EvdaVo.HydraTION.Metadata;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;

/// <summary>
/// Starts the dashboard, wires the queue engine, and serves the dashboard
/// plus its JSON API.
/// </summary>
public partial class Program
{
    /// <summary>
    /// Everything runs inside one try block, so a failure anywhere in service construction,
    /// definition loading or app.RunAsync ends in the catch below, which sets Environment.ExitCode
    /// instead of letting the exception escape.
    /// </summary>
    public static async Task Main(string[] args)
    {
        // Set to true only by the ApplicationStarted callback; the catch block reads it to tell a
        // failure before the host was listening from one after.
        var hostStarted = false;
        // Declared outside the try so the catch can still write to it; errorJournal below is
        // scoped inside the try and cannot be reached there.
        var startJournal = new ErrorJournal();
        try
        {
        var errorJournal = new ErrorJournal();
        var downloaderDbPath = Path.Combine(EvdaVo.HydraTION.Export.AnalyzerEnvironment.DevelopmentLocalDataRoot(), "downloader.sqlite");
        // Passed to ExportRunner in both of its construction branches, so the export paths lock on
        // one shared object.
        var settingsLock = new object();

        // Go up from the build output folder to the project root.
        var repoRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));
        // NullLogger.Instance drops everything, so the warnings sent through definitionsLog and
        // metadataLog go nowhere; definition load failures instead reach serviceHealth through
        // onLoadFailure.
        ILogger definitionsLog = NullLogger.Instance;

        var definitionIndex = new DefinitionIndexSource(definitionsLog);
        ILogger metadataLog = NullLogger.Instance;
        // Maps each unreadable analysis file path to the UTC time it was first reported.
        var unreadableMetadataSeen = new ConcurrentDictionary<string, DateTime>();

        var serviceHealth = new ServiceHealth();

        var credentialsStore = new CredentialsStore(
            Path.Combine(EvdaVo.HydraTION.Export.AnalyzerEnvironment.DefaultRoot(), "credentials.env"));

        // Local analyzer track metadata.
        var localAnalysis = new LocalAnalysisMetadataProvider(
            Path.Combine(EvdaVo.HydraTION.Export.AnalyzerEnvironment.DefaultMetadataRoot(), "analysis_results"),
            detailLog: met => metadataLog.LogWarning("Analysis source for {File}: {Message}", met.File, met.Message),
            onUnreadableFile: u =>
            {
                // TryAdd is atomic and returns false for a path already present, so each
                // unreadable file reaches the journal once per process run, even if reported
                // repeatedly or from two threads at once.
                if (unreadableMetadataSeen.TryAdd(u.Path, DateTime.UtcNow))
                    serviceHealth.ReportToJournal(Severity.Warning, "analysis-source", u.Path + " (" + u.Reason + ")");
                // The callback does its work synchronously and returns an already completed
                // ValueTask.
                return ValueTask.CompletedTask;
            });

        var metadataGate = new SemaphoreSlim(1, 1);

        var config = new ConfigurationManager();
        // AddUserSecrets<Spotify> reads the user-secrets store tied to the assembly that contains
        // Spotify; this configuration is merged into the web host below.
        config.AddUserSecrets<Spotify>();
        ILogger spotifyLog = NullLogger.Instance;

        QueueHost? queueRef = null;
        SearchTelemetry searchTelemetryRef = new();
        ILogger searchLog = NullLogger.Instance;

        // Every rejection reason the peer gate produces is forwarded to the search telemetry with
        // the peer name and the reason line.
        var peerGate = new PeerAdmissionGate(onReason: (name, line) =>
            searchTelemetryRef.Reject(name, line));

        // Licence audit lines are recorded twice: as a "licence" entry in errorJournal and,
        // indented by two spaces, on standard error.
        var license = LicenseSetup.Create(credentialsStore, localAnalysis.LatestFingerprint, auditSink: line =>
        {
            errorJournal.Append(new { category = "licence", message = line });
            Console.Error.WriteLine("  " + line);
        });
        ILicenseGate licenseGate = license.Gate;

        // Only a positive integer is accepted: "50" gives 50, while "0", "-3", "abc" or an unset
        // variable all give 20.
        var successSharePercentMinN = int.TryParse(Environment.GetEnvironmentVariable("MELDALIX_SUCCESS_MIN_N"), out var pn) && pn > 0 ? pn : 20;
        // The queue receives the licence gate and the peer admission gate, so both sit in its
        // path.
        var queue = new QueueHost(config, spotifyLog, peerGate, licenseGate, successSharePercentMinN: successSharePercentMinN);
        queueRef = queue;
        var catalog = new SessionCatalog(queue);
        // isConnected is a lambda, so each call reads the queue's current connection state rather
        // than a value fixed at startup.
        var playlistUpdater = new PlaylistUpdater(catalog, isConnected: () => queue.IsConnected);
        var quarantineRoot = EvdaVo.HydraTION.Export.AnalyzerEnvironment.DefaultQuarantineRoot();
        var sessionArchive = new SessionArchive(quarantineRoot);
        // Quarantine is configured on the queue after construction but before the web host runs,
        // so requests never see an unconfigured queue.
        queue.ConfigureQuarantine(quarantineRoot, sessionArchive);
        // ContentRootPath is the build output folder, not the working directory, so content
        // lookups do not depend on where the process was launched.
        var webBuilder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        // Merging makes the user secrets loaded above visible through the web app's own
        // configuration.
        webBuilder.Configuration.AddConfiguration(config);
        webBuilder.WebHost.ConfigureKestrel(k =>
        {
            // Null minimum data rates turn off Kestrel's slow-client cutoff, so long or slowly
            // read requests and responses are not aborted.
            k.Limits.MinResponseDataRate = null;
            k.Limits.MinRequestBodyDataRate = null;
        });
        // Enums serialise as their names.
        webBuilder.Services.ConfigureHttpJsonOptions(o =>
        {
            // Minimal API results use camelCase; anonymous property names that already start
            // lower-case, such as queue_enabled, are written unchanged.
            o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
            o.SerializerOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());
        });
        // With Ignore, an exception from a hosted background service is not allowed to stop the
        // whole host.
        webBuilder.Services.Configure<Microsoft.Extensions.Hosting.HostOptions>(o =>
            o.BackgroundServiceExceptionBehavior = Microsoft.Extensions.Hosting.BackgroundServiceExceptionBehavior.Ignore);
        var app = webBuilder.Build();

        // Awaited before the host runs, so the definition index is loaded before the first
        // request; a null base URL from BuildBaseUrl becomes an empty string.
        await definitionIndex.EnsureLoadedAsync(
            baseUrl: EvdaVo.HydraTION.Export.TribaseFeed.BuildBaseUrl() ?? "",
            analyzer: new EvdaVo.HydraTION.Export.FileAnalyzerCatalogue(localAnalysis.AnalysisDir),
            onLoadFailure: message => serviceHealth.ReportToJournal(
                Severity.Warning, "definitions", message));

        static Task<TribaseFolderState> readTribaseFolder(string baseUrl, CancellationToken ct) =>
            TribaseFolderReader.ReadAsync(baseUrl, ct, null);
        static string? analyzerToken() => Environment.GetEnvironmentVariable("MELDALIX_ANALYZER_TOKEN");

        // Provider results that succeeded, and the failed ones with their error.
        static IEnumerable<string> okProviders(IEnumerable<KeyValuePair<string, ProviderResult>> results) =>
            results.Where(p => p.Value.Status == "Ok").Select(p => p.Key);
        // A provider keyed "x" with error "timeout" is listed as "x (timeout)"; results with any
        // status other than "Ok" or "Error" appear in neither list.
        static IEnumerable<string> failedProviders(IEnumerable<KeyValuePair<string, ProviderResult>> results) =>
            results.Where(p => p.Value.Status == "Error").Select(p => p.Key + " (" + p.Value.Error + ")");

        // Export stays on unless the variable is exactly "off" (case-sensitive comparison), and is
        // also off when the catalog has no data root.
        var exportAvailable = Environment.GetEnvironmentVariable("MELDALIX_EXPORT") != "off" && catalog.DataRoot != null;
        var exportFolders = ExportFoldersService.BuildFromEnv();
        // Both flags record what existed at startup and are not refreshed later.
        var settingsFileExistedAtStart = TribaseApi.TryReadAccessKey(out _);
        var databaseExistedAtStart = File.Exists(EvdaVo.HydraTION.Export.ExportPaths.DefaultPath());
        // macOS uses setup.command; every other system gets setup.bat.
        var setupScript = Path.Combine(repoRoot, "HydraT-ION.App", "Install",
            OperatingSystem.IsMacOS() ? "setup.command" : "setup.bat");
        var analysisRoot = localAnalysis.AnalysisDir;
        var analyzer = new EvdaVo.HydraTION.Metadata.MeldalixAnalyzer(analysisRoot);
        var analysisDecoder = new EvdaVo.HydraTION.Metadata.AnalysisDecoder();
        var cosineDownloads = new CosineDownloadHost();
        // Same parsing rule as above: a positive integer or the default, 4096 here and 1024 for
        // the comment budget.
        var exportBlockMaxBytesUtf8 = int.TryParse(Environment.GetEnvironmentVariable("MELDALIX_EXPORT_BLOCK_MAX"), out var bm) && bm > 0 ? bm : 4096;
        var exportCommentsBudgetChars = int.TryParse(Environment.GetEnvironmentVariable("MELDALIX_EXPORT_COMMENTS_MAX"), out var cb) && cb > 0 ? cb : 1024;

        // "off" serves read-only.
        var exportXmlAvailable = Environment.GetEnvironmentVariable("MELDALIX_REKORDBOX_XML") != "off" && exportAvailable;
        // With XML disabled a ReadOnly instance is used, and the standalone runner's full-library
        // callback still calls Trigger on it with reason "library-write".
        var rekordboxXml = exportXmlAvailable
            ? new RekordboxXmlRegeneration(Path.Combine(repoRoot, ".promotion-state", "rekordbox-feed.json"), appLog: definitionsLog)
            : RekordboxXmlRegeneration.ReadOnly();
        // When XML is available, the runner enqueues its output directly into the regeneration
        // object through sink.
        var exportRunner = exportXmlAvailable
            ? new ExportRunner(new ExportService(), sink: rekordboxXml.Enqueue, health: serviceHealth,
                settingsLock: settingsLock, log: definitionsLog)
            : ExportRunner.Standalone(settingsLock, full: library =>
                rekordboxXml.Trigger(reason: "library-write", ensureFull: true));

        var exportXmlLockWait = TimeSpan.FromSeconds(5);
        var managerLegacyAvailable = Environment.GetEnvironmentVariable("MELDALIX_MANAGER_LEGACY") == "on";

        // The store gets a lambda, so it reads the queue's downloads root at each use and follows
        // later folder changes.
        var audioRemoval = new AudioRemoval(new EvdaVo.HydraTION.Export.AudioFileStore(() => queue.DownloadsRoot));

        // A null downloads root reaches the archiver as an empty string.
        var sessionArchiver = new SessionArchiver(() => queue.DownloadsRoot ?? "", serviceHealth, catalog, localAnalysis.AnalysisDir, licenseGate, license.BakeExportPath);

        var prefixMigrationHost = new PrefixMigrationHost(new EvdaVo.HydraTION.Export.ArtifactPrefixMigration());

        // Indented output with the default JavaScript encoder; converters are added before any
        // use, because System.Text.Json options become read-only once used.
        var webJson = new JsonSerializerOptions
        {
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Default,
            WriteIndented = true,
        };
        webJson.Converters.Add(new ErrorJournal.IndexConverter());
        webJson.Converters.Add(new DailyPlan.RowConverter());
        webJson.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());

        var transcoder = new PreviewTranscoder();

        // A positive value is capped at PlaylistAlias.MaxRows, so a value above it becomes
        // MaxRows; an invalid or missing value gives 10.
        var aliasMaxPerTrack = int.TryParse(Environment.GetEnvironmentVariable("MELDALIX_ALIAS_MAX_PER_TRACK"), out var am) && am > 0 ? Math.Min(am, PlaylistAlias.MaxRows) : 10;
        var creatorMessages = new CreatorMessageInbox();
        // The limits lambda returns the locals parsed above, so the report always shows the values
        // chosen at startup.
        var adminReportService = new AdminReportService(
            new AdminReportConfiguration(
                AppVersion.Current,
                repoRoot,
                localAnalysis.AnalysisDir,
                queue.DownloadsRoot,
                quarantineRoot),
            queue,
            catalog,
            () => (successSharePercentMinN, aliasMaxPerTrack, exportBlockMaxBytesUtf8, exportCommentsBudgetChars),
            errorJournal,
            serviceHealth,
            licenseGate,
            credentialsStore,
            license.ClientIdPath,
            localAnalysis.LatestFingerprint,
            creatorMessages,
            definitionIndex);
        // When a new report is needed, each creator message pending now is logged as usage events
        // with the queue's current analyzer ids, then messages up to the given cutoff are
        // submitted.
        var adminReports = new AdminReportWriter(
            adminReportService,
            new AdminReportWriterConfiguration(
                Path.Combine(EvdaVo.HydraTION.Export.AnalyzerEnvironment.DefaultAdminReportRoot(), AdminReportWriter.Directory)),
            onNewReportRequired: creatorMessageCutoff =>
            {
                var ids = queue.AnalyzerIds();
                var now = DateTimeOffset.UtcNow;
                foreach (var creator in creatorMessages.Pending(now))
                    AnalyzerUsageTelemetry.AddCreatorEvents(creator, ids, now);
                return creatorMessages.SubmitThroughDrain(creatorMessageCutoff);
            })
        {
            Sink = errorJournal,
        };
        // The service and writer refer to each other; the writer needs the service in its
        // constructor, so the service only gets its writer once both exist.
        adminReportService.AttachWriter(adminReports);

        var openRateLimiter = new OpenRateLimiter();
        var fdLimit = FileLimitProbe.Query();
        var info = AppVersion.Current.FullInformationalVersion();
        // Prints the informational version once at startup.
        Console.WriteLine("MELDALIX landaLor HydraTION v" + info + ".");

        // Unknown languages answer 404.
        app.MapGet("/api/i18n/{lang}", (string lang, Microsoft.AspNetCore.Http.HttpContext ctx) =>
        {
            // pack is null both for unsupported languages and when Served returns null; both cases
            // answer 404.
            var pack = I18nPacks.IsSupported(lang)
                ? I18nPacks.Served(lang, warn: msg => Console.WriteLine("  UWAGA: " + msg))
                : null;
            if (pack == null)
            {
                // no-store keeps clients from caching the miss, so a pack added later is fetched.
                ctx.Response.Headers.CacheControl = "no-store";
                return Results.NotFound(new { code = "unknown_language" });
            }
            // no-cache lets clients keep the pack but revalidate it with the ETag each time.
            ctx.Response.Headers.CacheControl = "no-cache";
            ctx.Response.Headers.ETag = "\"" + pack.Version + "\"";
            // An exact string comparison: a header with several tags or a weak W/ tag never
            // matches and gets the full body.
            if (ctx.Request.Headers.IfNoneMatch.ToString() == "\"" + pack.Version + "\"")
                return Results.StatusCode(304);
            return Results.Content(I18nInjection.Body(pack), "application/json");
        });

        var dashboardToken = Environment.GetEnvironmentVariable("HYDRA_DASHBOARD_TOKEN");
        var allowedDashboardHosts = OriginGuard.FormWindow();
        // Rendered once at startup, so the nonce and token in the page stay the same for the life
        // of the process.
        var indexHtml = DashboardHtml.Render(new DashboardHtml.Config
        {
            Version = AppVersion.Current.FullInformationalVersion(),
            Nonce = DashboardHtml.NewNonce(),
            DashboardToken = dashboardToken,
        });
        var licenseWindow = new LicenseWindowService(licenseGate, license);
        var licenseFirstRunFlag = Path.Combine(EvdaVo.HydraTION.Export.AnalyzerEnvironment.DefaultRoot(), "license-first-run.flag");
        var spotifyDiag = new SpotifyDiagnostics(spotifyLog);

        queue.ConfigureMissReason(catalog, definitionIndex);

        LandaLorLog.Attach(app.Lifetime.ApplicationStopping);

        app.MapGet("/", () => Results.Content(indexHtml, "text/html; charset=utf-8"));
        // Unlike the other routes, this handler takes ErrorJournal and QueueHost as handler
        // parameters instead of capturing the local variables.
        app.MapGet("/api/diagnostics/setup", (ErrorJournal journal, QueueHost host) =>
            Results.Ok(new
            {
                journalAttachedToQueue = journal.Queue != null,
                diskWriteHook = host.HasDiskWriteHook,
            }));

        // The registered routes (method + pattern) and the operation class each
        // one resolves to.
        var BuildEndpointMap = (Microsoft.AspNetCore.Routing.EndpointDataSource endpoints) =>
            endpoints.Endpoints
                .OfType<Microsoft.AspNetCore.Routing.RouteEndpoint>()
                .SelectMany(e => (e.Metadata.GetMetadata<Microsoft.AspNetCore.Routing.IHttpMethodMetadata>()?.HttpMethods
                                  ?? new[] { "*" }).Select(m => (method: m, pattern: e.RoutePattern.RawText)))
                .Select(x => (x.method, x.pattern,
                    cls: EvdaVo.HydraTION.Dashboard.Licensing.OperationClassRegistry.ForEndpoint(x.method, x.pattern)))
                .Select(x => new { method = x.method, pattern = x.pattern, operationClass = x.cls.Item1.ToString(), @explicit = x.cls.Item2 })
                .OrderBy(x => x.pattern, StringComparer.Ordinal).ThenBy(x => x.method, StringComparer.Ordinal)
                .ToList();

        bool knownExportField(string f) => ExportSettings.AllFields.Contains(f);
        bool knownProvider(string p) => AppSettings.AllProviders.Contains(p);
        bool knownBlockField(string f) => ExportSettings.AllFields.Contains(f);
        bool knownCommentPart(string f) => ExportSettings.AllCommentParts.Contains(f);
        // An imported seed becomes a selection item directly, with its exact duration.
        static SelectionItem seedBornPoolItem(PoolReader.Entry e) =>
            new(null, e.Title, e.Artist, null, e.DurationMs);

        // Per pool entry: the furthest state any of its session tracks reached.
        static Dictionary<string, string> sessionEntryStates(IEnumerable<SessionTrack> tracks) =>
            tracks.GroupBy(t => PoolCsv.EntryKey(t.Title, t.Artist))
                  .ToDictionary(g => g.Key, g =>
                      g.Any(t => t.FileName != null) ? "downloaded"
                      : g.Any(t => t.ExportedPath != null) ? "exported"
                      : g.Any(t => t.Status == "NotFound") ? "notFound"
                      : "waiting");
        // Per pool entry: the file name of its first downloaded track.
        static Dictionary<string, string?> downloadedFiles(IEnumerable<SessionTrack> tracks) =>
            tracks.Where(t => t.FileName != null)
                  .GroupBy(t => PoolCsv.EntryKey(t.Title, t.Artist))
                  .ToDictionary(g => g.Key, g => g.First().FileName);

        // can_change_folder is true whenever the queue has a data root.
        app.MapGet("/api/status", () => Results.Ok(new
        {
            version = AppVersion.Current.FullInformationalVersion(),
            queue_enabled = true,
            downloads_root = queue.DownloadsRoot,
            can_change_folder = queue.DataRoot != null,
            transport_available = queue.HasTransport,
        })).WithName("Status");

        app.MapGet("/api/spotify/diagnostics", () => Results.Ok(spotifyDiag.Result()));

        // The stopping token lets the boot-state call give up when the host is shutting down.
        app.MapGet("/api/license/boot", () => Results.Ok(EvdaVo.HydraTION.Dashboard.Licensing.LicenseWindowService.BootState(licenseGate, app.Lifetime.ApplicationStopping)));
        app.MapGet("/api/license/status", () => Results.Ok(licenseGate.Snapshot()));
        // Only a valid verdict is persisted.
        app.MapPost("/api/settings/license", async (ExportSettingsBody body) =>
        {
            // A non-null result from ActivateAsync means success and is returned as is.
            if (await licenseWindow.ActivateAsync(body) is { } current)
                return Results.Ok(current);
            var reason = licenseGate.Snapshot().Verdict?.Reason;
            // These three verdict reasons mean the licence was refused (422); any other reason,
            // including no verdict at all, is answered with 503.
            if (reason is "license_invalid" or "hydra_tion_binding_mismatch" or "product_not_allowed")
                return Results.Json(new { error = "license_rejected" }, statusCode: 422);
            return Results.Problem(title: "license_server_unreachable", statusCode: 503);
        });
        app.MapPost("/api/license/dashboard-seen", () =>
        {
            EvdaVo.HydraTION.Dashboard.Licensing.LicenseWindowService.MarkDashboardUsable();
            return Results.Ok();
        });
        app.MapGet("/api/license/required", () => Results.Ok(new { required = LicenseWindowService.Required(licenseFirstRunFlag) }));
        app.MapPost("/api/license/required", (SnoozeBody? body) =>
        {
            // A missing body or minutes value means 60; the result is clamped to 1..1440, so 0
            // becomes 1 and 5000 becomes 1440.
            var minutes = Math.Clamp(body?.minutes ?? 60, 1, 24 * 60);
            // The flag receives an absolute UTC time, now plus the clamped minutes.
            LicenseWindowService.MarkRequired(licenseFirstRunFlag, DateTimeOffset.UtcNow + TimeSpan.FromMinutes(minutes));
            return Results.Ok();
        });

        // The application log file, and revealing it on disk.
        app.MapGet("/api/app-logs/file-info",
            () => Results.Ok(LogFileLocator.Resolve(Environment.GetEnvironmentVariable,
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), OperatingSystem.IsMacOS())));
        app.MapPost("/api/app-logs/file-reveal", () =>
        {
            var info = LogFileLocator.Resolve(Environment.GetEnvironmentVariable,
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), OperatingSystem.IsMacOS());
            // Reveal needs both CanReveal and a known path; a missing file is checked after that
            // and gets its own error code.
            if (!info.CanReveal || info.Path is not { } path)
                return Results.NotFound(new { code = "reveal_unavailable" });
            if (!info.Exists)
                return Results.NotFound(new { code = "log_file_missing" });
            // ArgumentList passes the path as a single argument without shell quoting; disposing
            // the Process releases only the local handle, not the launched program.
            using var proc = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("/usr/bin/open")
            {
                UseShellExecute = false, ArgumentList = { "-R", path },
            });
            return Results.Ok(new { ok = true });
        });
        app.MapPost("/api/app/stop", (IHostApplicationLifetime lifetime, AppStopBody? body) =>
        {
            // A restart requires SystemSnapshot.CanRestart; when it is allowed, a missing body or
            // Restart value means restart.
            var restart = SystemSnapshot.CanRestart && (body?.Restart ?? true);
            // Exit code 3 marks a requested restart and 0 a plain stop; StopApplication only
            // signals shutdown, so this response is still sent.
            Environment.ExitCode = restart ? 3 : 0;
            lifetime.StopApplication();
            return Results.Ok(new { restarting = restart });
        });

        // Registered before RunAsync so the flag flips as soon as the host has started.
        app.Lifetime.ApplicationStarted.Register(() => hostStarted = true);
        await app.RunAsync();
    }
    catch (Exception startupEx)
    {
        EvdaVo.License.Core.ErrorTelemetry.NoteCaughtException("Program", startupEx);
        var message = BuildInfo.MethodFailureMessage("Program.Main", startupEx);
        Console.Error.WriteLine(message);
        // The failure is printed to standard error and also recorded under the startup-failure
        // category in the journal created before the try.
        startJournal.Append(new EvdaVo.HydraTION.Dashboard.Services.JournalRecord(
            EvdaVo.HydraTION.Dashboard.Services.ErrorJournal.StartupFailureCategory, message));
        // A failure after the host started exits with the crash status.
        Environment.ExitCode = hostStarted ? EvdaVo.License.Client.ExitPolicy.CrashStatus : 1;
    }
}
}
