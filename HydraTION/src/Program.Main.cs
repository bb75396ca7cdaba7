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
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using EvdaVo.HydraTION.Cosine;
using EvdaVo.HydraTION.Dashboard;
using EvdaVo.HydraTION.Dashboard.Models;
using EvdaVo.HydraTION.KnownErrors;
using EvdaVo.HydraTION.Tags;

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
        // Go up from the build output folder to the project root, unless HYDRATION_ROOT names the
        // install root. Settings, the database and the error journal live under it (.music).
        var repoRoot = Environment.GetEnvironmentVariable("HYDRATION_ROOT") is { Length: > 0 } installRoot
            ? Path.GetFullPath(installRoot)
            : Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));
        // Declared outside the try so the catch can still write to it. One journal per data root:
        // a second one would not get the directory lock, so errorJournal below is this same one.
        var startJournal = new ErrorJournal(repoRoot);
        try
        {
        var errorJournal = startJournal;
        var downloaderDbPath = Path.Combine(repoRoot, ".music", DownloaderPaths.DatabaseFileName);
        // Taken before anything opens (and so creates) the database; read by /api/settings.
        var databaseExistedAtStart = File.Exists(downloaderDbPath);
        // Passed to ExportRunner in both of its construction branches, so the export paths lock on
        // one shared object.
        var settingsLock = new object();

        // NullLogger.Instance drops everything, so the warnings sent through definitionsLog and
        // metadataLog go nowhere; definition load failures instead reach serviceHealth through
        // onLoadFailure.
        ILogger definitionsLog = NullLogger.Instance;

        var definitionIndex = new DefinitionIndexSource(AppSettings.PathFor(repoRoot), Settings, LogDuplicates);
        ILogger metadataLog = NullLogger.Instance;
        // Maps each unreadable analysis file path to the UTC time it was first reported.
        var unreadableMetadataSeen = new ConcurrentDictionary<string, DateTime>();

        var serviceHealth = new ServiceHealth();

        var credentialsStore = new CredentialsStore(
            System.Reflection.CustomAttributeExtensions.GetCustomAttribute<Microsoft.Extensions.Configuration.UserSecrets.UserSecretsIdAttribute>(typeof(Program).Assembly)!.UserSecretsId);

        // Local analyzer track metadata.
        var analysisRoot = Environment.GetEnvironmentVariable("MELDALIX_HYDRATION_ANALYSIS_ROOT") is { Length: > 0 } analysisRootSet
            ? analysisRootSet
            : Path.Combine(repoRoot, "..", "EvdaVo.Analyzer");
        var analysisDecoder = new EvdaVo.HydraTION.Metadata.AnalysisDecoder(EvdaVo.HydraTION.Metadata.AnalysisDecoder.DefaultTempDirectory());
        var analyzer = new EvdaVo.HydraTION.Metadata.MeldalixAnalyzer(analysisRoot, AnalyzerOf, analyzerToken, decoder: analysisDecoder);
        // Every local or cloud analysis outcome feeds the analysis health.
        analyzer.RouteResult = serviceHealth.ReportAnalysis;
        var localAnalysis = new LocalAnalysisMetadataProvider(analysisRoot, analyzer);

        var metadataGate = new SemaphoreSlim(1, 1);

        var config = new ConfigurationManager();
        // AddUserSecrets<Program> reads the user-secrets store tied to the assembly that contains
        // Program; this configuration is merged into the web host below. Environment variables
        // and the command line come after it, so License:ServerUrl can be given either way.
        config.AddUserSecrets<Program>();
        config.AddEnvironmentVariables();
        config.AddCommandLine(args);
        ILogger spotifyLog = NullLogger.Instance;

        QueueHost? queueRef = null;
        SearchTelemetry? searchTelemetryRef = null;
        ILogger searchLog = NullLogger.Instance;

        // The peer gate and the search telemetry count the same peer connections; the file
        // descriptor share the gate allows comes from the search limits.
        var searchLimits = SearchLimitsConfig.Load(Config, SearchLimitsConfig.FilePath(repoRoot)).Limits;
        var peerProbes = new PeerConnectionCounter(lastKnownFd: ProcessFd);
        var peerGate = new PeerAdmissionGate(searchLimits.PeerAdmissionFdPercent, peerProbes, ProcessFd,
            FileDescriptorLimit.SoftLimit, log: SearchLog, windowBudget: searchLimits.PeerAttemptsPerTwoMinutes);
        searchTelemetryRef = new SearchTelemetry(SearchLog, FileDescriptorLimit.OpenCount, FileDescriptorLimit.SoftLimit,
            PeerNoiseTotal, FileDescriptorWatchdog.SnapshotAsync, peerProbes: peerProbes, noiseTimeouts: PeerNoiseTimeouts,
            peerGate: peerGate, localShortages: LocalSocketShortages);

        // The licence server address and the gate mode come from configuration.
        var license = LicenseSetup.Create(Config);
        ILicenseGate licenseGate = license.Gate;

        // Only a positive integer is accepted: "50" gives 50, while "0", "-3", "abc" or an unset
        // variable all give 20.
        var successSharePercentMinN = int.TryParse(Environment.GetEnvironmentVariable("MELDALIX_SUCCESS_MIN_N"), out var pn) && pn > 0 ? pn : 20;
        // A positive value is capped at PoolAliases.DefaultMax, so a value above it becomes
        // DefaultMax; an invalid or missing value gives 10.
        var aliasMaxPerTrack = int.TryParse(Environment.GetEnvironmentVariable("MELDALIX_ALIAS_MAX_PER_TRACK"), out var am) && am > 0 ? Math.Min(am, PoolAliases.DefaultMax) : 10;
        var spotifyDiag = new SpotifyDiagnostics(Log);
        var quarantineRoot = Path.Combine(repoRoot, ".music", "quarantine");
        var sessionArchive = new SessionArchive(OpenDb);
        // The queue receives the licence gate (through LicenseAllowsUnit) and the peer admission
        // gate (through the search telemetry), so both sit in its path.
        var queue = new QueueHost(credentialsStore, quarantineRoot, SummarizeMetadataAsync, downloaderDbPath, null,
            searchLimits, searchTelemetryRef, LicenseAllowsUnit, spotifyDiag, null, sessionArchive.IsArchived, serviceHealth,
            aliasMaxPerTrack: aliasMaxPerTrack);
        queueRef = queue;
        var audioRemoval = new AudioRemoval(OpenDb);
        var catalog = new SessionCatalog(quarantineRoot, audioRemoval, sessionArchive, SystemTrash.ForCurrentPlatform());
        var playlistUpdater = new PlaylistUpdater(catalog, credentialsStore, spotifyDiag, serviceHealth);
        // The journal is attached to the queue, which also hooks disk write failures into it.
        errorJournal.Queue = queue;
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
// The Volatile read pairs with the Volatile.Write in markHostStarted, so a crash on any thread
// sees whether the host had already started.
AppDomain.CurrentDomain.UnhandledException += (_, e) =>
	StartFailure.Handle(e.ExceptionObject as Exception, Volatile.Read(ref hostStarted), Volatile.Read(ref startJournal), Console.Error, Environment.Exit);

TaskScheduler.UnobservedTaskException += (_, e) =>
{
	// Peer network noise is only counted and is not journaled. Everything else is recorded, and
	// SetObserved runs in both cases.
	if (!errorJournal.CountPeerNoise(e.Exception))
	{
		errorJournal.Record(e.Exception, "zadanie w tle bez oczekiwania", "wyjatek", null, null, true, PeerNetworkNoise.IsPeerRefusal(e.Exception));
	}
	e.SetObserved();
};

// Each caller gets its own context and must dispose it, as the using statements below do.
DownloaderDbContext OpenDb()
{
	var d = new DownloaderDbContext(downloaderDbPath);
	d.ConfigureConnection();
	return d;
}
// Settings are reloaded from disk on every call, and the lock keeps a load from overlapping a save
// in RewriteDefinitions.
AppSettings Settings() { lock (settingsLock) return AppSettings.Load(repoRoot); }
void LogDuplicates(IReadOnlyList<string> duplicates)
{
	foreach (var dup in duplicates)
	{
		if (definitionsLog is not null)
		{
			definitionsLog.LogWarning("definition name duplicate {Duplicate}", dup);
		}
		else
		{
			Console.WriteLine($"  UWAGA: {dup}");
		}
	}
}
var categorization = () => CategorizationDictionary.From(Settings());
// Zapis definicji: blokada + przeładunek indeksu.
AppSettings RewriteDefinitions(AppSettings settings, bool definitionsWriter = false)
{
	// Unless the caller is the definitions writer, the definitions already on disk replace those
	// in the passed settings. A general settings save therefore keeps the stored definitions.
	// Invalidating the index afterwards makes its next use reflect the persisted result.
	lock (settingsLock)
	{
		if (!definitionsWriter && File.Exists(AppSettings.PathFor(repoRoot)))
		{
			settings = settings.WithDefinitionsFrom(AppSettings.Load(repoRoot));
		}
		var persisted = settings.SaveKeepingStoredPins(repoRoot);
		definitionIndex.Invalidate();
		return persisted;
	}
}
// Falls back to pl when the stored language is missing or unsupported.
string ServedLanguage() => I18nPacks.IsSupported(Settings().Language) ? Settings().Language! : "pl";
I18nPack I18n() => I18nPacks.Served(ServedLanguage(), w => Console.WriteLine($"  UWAGA: {w}"));
Action<AppSettings> saveAll = s => RewriteDefinitions(s);
Func<string, string?> djingName = id => Settings().DjingStyles.FirstOrDefault(d => d.Id == id)?.Name;
// Warns once per path and modification stamp. A file seen at stamp T1 warns once, repeat reports
// at T1 stay silent, and a rewrite to T2 warns again.
Action<string, string> reportUnreadable = (path, reason) =>
{
	var seenStamp = File.GetLastWriteTimeUtc(path);
	if (metadataLog is null)
	{
		return;
	}
	if (unreadableMetadataSeen.TryGetValue(path, out var known) && known == seenStamp)
	{
		return;
	}
	unreadableMetadataSeen[path] = seenStamp;
	metadataLog.LogWarning("metadata file unreadable, skipped (session still opens) path={Path} reason={Reason}", path, reason);
};
Action<string, string> reportUnreadableQuarantined = (from, to) =>
{
	if (metadataLog is null)
	{
		return;
	}
	metadataLog.LogWarning("unreadable metadata file set aside before write, nothing deleted from={From} to={To}", from, to);
};
var setsDjingName = (string id) => Settings().SetTimes?.FirstOrDefault(d => d.Id == id)?.Name;
Action<ReviewNotice> reportReview = n =>
{
	if (metadataLog is null)
	{
		return;
	}
	metadataLog.LogWarning("track review kind={Kind} session={Session} file={File} detail={Detail}",
		n.Kind, n.SessionName, n.FileName, n.Detail);
};
void PersistSettings() => RewriteDefinitions(Settings());
AnalyzerSettings AnalyzerOf() => Settings().Analyzer ?? AnalyzerSettings.Default();
// A null input returns null rather than an empty list. Ids without a live Kreacje entry are
// dropped and duplicates are removed in first-seen order. For example, [a, x, a] with only a alive
// gives [a].
List<string>? KreacjeIdsOf(List<string>? ids)
{
	if (ids is null) return null;
	var alive = Settings().Kreacje.Select(k => k.Id).ToHashSet();
	return ids.Where(alive.Contains).Distinct().ToList();
}
Action<Exception> analysisFailure = failure => serviceHealth.ReportAnalysis("local", failure);
// Provider order is Spotify (only with stored credentials), then MusicBrainz (always), Discogs
// (with a non-empty token), Beatport (with a stored login), and local analysis last. The list goes
// to MetadataService together with the configured field priorities.
MetadataService BuildMetadataService()
{
	var providers = new List<IMetadataProvider>();
	var creds = credentialsStore.Current;
	if (creds is not null)
	{
		providers.Add(new SpotifyMetadataProvider(creds.SpotifyClientId, creds.SpotifyClientSecret));
	}
	providers.Add(new MusicBrainzMetadataProvider(config["Metadata:MusicBrainzBaseUrl"]));
	var discogsToken = credentialsStore.DiscogsToken;
	if (!string.IsNullOrEmpty(discogsToken))
	{
		providers.Add(new DiscogsMetadataProvider(discogsToken, config["Metadata:DiscogsBaseUrl"]));
	}
	if (credentialsStore.Beatport is var beatport && beatport is not null)
	{
		providers.Add(new BeatportMetadataProvider(beatport.Value.User, beatport.Value.Pass, config["Metadata:BeatportBaseUrl"]));
	}
	providers.Add(localAnalysis);
	return new MetadataService(providers, Settings().FieldPriorities);
}
void Log(string line)
{
	// Either sink may be null, and the line goes to whichever ones exist.
	spotifyLog?.LogInformation("{Line}", line);
	queueRef?.Log(line);
}
int? ProcessFd() => searchTelemetryRef?.LastKnownFd;
void SearchLog(string line)
{
	if (searchLog is null)
	{
		return;
	}
	// Each line is prefixed with a UTC timestamp at millisecond precision.
	searchLog.LogWarning("{Line}", $"at={DateTimeOffset.UtcNow:yyyy-MM-ddTHH:mm:ss.fffZ} {line}");
}
long PeerSocketsRejected() => peerGate.Rejected;
void LogInformational(string line)
{
	if (searchLog is null) return;
	searchLog.LogInformation("{Line}", line);
}
long PeerNoiseTotal() => errorJournal.PeerNoiseTotal;
long PeerNoiseTimeouts() => errorJournal.PeerNoiseTimeouts;
long LocalSocketShortages() => errorJournal.LocalSocketShortages;
string? Config(string key) => config[key];
bool LicenseAllowsUnit(string unit) => licenseGate.Allow(OperationClassRegistry.ForUnit(unit));
IReadOnlyDictionary<string, PoolReader.CsvPool> CatalogPool(string key)
{
	using var db = OpenDb();
	return PoolReader.LoadSeededPools(db, key);
}
IReadOnlyDictionary<string, SuccessShare> SuccessShareMap(string folderKey)
{
	using var db = OpenDb();
	// A folder key with no pool session yields an empty map. Otherwise the async share query is
	// waited on synchronously so the method stays synchronous.
	var sessionId = db.Set<PoolSession>().AsNoTracking()
		.Where(x => x.FolderKey == folderKey).Select(x => (long?)x.Id).FirstOrDefault();
	return sessionId is { } realized ? SuccessShares.ForPoolAsync(db, realized, successSharePercentMinN).GetAwaiter().GetResult()
		: new Dictionary<string, SuccessShare>();
}
EvdaVo.HydraTION.Data.FolderNumbers LoadFolderNumbers(string folderKey)
{
	using var db = OpenDb();
	return FolderNumbers.Load(db, folderKey);
}
void MergePool(string directory, IReadOnlyList<PlaylistTrack> tracks)
{
	// A failed merge is only printed, with the exception type name, and never propagates to the
	// caller.
	try
	{
		using var db = OpenDb();
		PoolSeeder.SeedOrMergeAsync(db, directory, tracks, 10).GetAwaiter().GetResult();
	}
	catch (Exception ex)
	{
		Console.WriteLine($"pool merge failed for session {Path.GetFileName(directory)}: {ex.GetType().Name}");
	}
}
string? ErrorJournalId(Exception ex, string location)
	=> errorJournal.Record(ex, location)?.Id;
// With no engine, nothing is in flight. Otherwise a directory, compared case-insensitively, is
// busy while any of its items is not in a final state or its metadata step is pending or running.
bool QueueInFlight(string directory)
	=> queue.HasEngine && queue.Snapshot().Items.Any(i =>
		string.Equals(i.SessionDirectory, directory, StringComparison.OrdinalIgnoreCase) && (!i.State.IsFinal() || i.Metadata is MetadataState.Pending or MetadataState.Running));
MediaDownloader MediaDownloader() =>
	new MediaDownloader(Settings().Cosine?.YtDlpPath);
Func<IServiceProvider, PlaylistCheckScheduler> playlistCheckScheduler = sp => new PlaylistCheckScheduler(
	catalog,
	playlistUpdater.UpdateAsync,
	queue.Log,
	() => Settings().AutoCheckIntervalHours,
	sp.GetRequiredService<ILogger<PlaylistCheckScheduler>>(),
	null,
	errorJournal,
	LicenseAllowsUnit,
	queue.LogLinked);
Func<IServiceProvider, LicenseRefreshService> licenseRefresh = sp =>
	new LicenseRefreshService(license.Client, sp.GetRequiredService<ILogger<LicenseRefreshService>>(), errorJournal);
Func<SessionSummary, int> unnumberedTrackCount = s =>
{
	// Unknown sessions count as zero unnumbered tracks.
	var detail = catalog.GetSession(s.Name);
	if (detail is null)
	{
		return 0;
	}
	return detail.Tracks.Count(t => !t.Number.HasValue);
};
IReadOnlyList<string> QuarantinedSessionDirectories()
{
	// A missing quarantine root gives an empty list. Dot-prefixed directories and archived
	// sessions are skipped.
	if (!Directory.Exists(quarantineRoot))
	{
		return new List<string>();
	}
	return Directory.EnumerateDirectories(quarantineRoot)
		.Where(d => !Path.GetFileName(d).StartsWith('.') && !sessionArchive.IsArchived(Path.GetFileName(d)))
		.ToList();
}
Action migrateCredentials = () =>
{
	// Any exception from starting the migration is swallowed so it never reaches the caller.
	try
	{
		credentialsStore.MigrateInBackground();
	}
	catch
	{
	}
};

        // The callbacks the queue, the catalog and the analysis take once the helpers above exist.
        queue.UiPack = I18n;
        queue.OnUnexpectedError = ErrorJournalId;
        catalog.CsvPools = CatalogPool;
        catalog.SuccessShares = SuccessShareMap;
        catalog.Numbers = LoadFolderNumbers;
        catalog.MergePool = MergePool;
        catalog.Dictionaries = categorization;
        localAnalysis.LegacyResult = analysisFailure;
        SessionReview.Notice = reportReview;
        errorJournal.PeerRejectedTotal = PeerSocketsRejected;

        // The hosted services: the playlist check and the licence refresh from the factories above,
        // the open-file watchdog and the engine shutdown. The journal, the queue and the playlist
        // updater are also registered so handlers can take them as parameters.
        webBuilder.Services.AddSingleton(errorJournal);
        webBuilder.Services.AddSingleton(queue);
        webBuilder.Services.AddSingleton(playlistUpdater);
        // observeError reads the current request through the accessor.
        webBuilder.Services.AddHttpContextAccessor();
        webBuilder.Services.AddHostedService(playlistCheckScheduler);
        webBuilder.Services.AddHostedService(licenseRefresh);
        webBuilder.Services.AddHostedService(sp => new FileDescriptorWatchdog(queue, sp.GetRequiredService<ILogger<FileDescriptorWatchdog>>(), errorJournal));
        webBuilder.Services.AddHostedService(_ => new EngineShutdownHost(queue));
        var app = webBuilder.Build();
Action<Exception> reportCategorizationFailure = ex =>
	app.Logger.LogWarning("session_categorization_dictionary_failed: {Message} — licznik kategoryzacji pominięty w tej liście", ex.Message);
Action onServicesStopped = () =>
{
	ShutdownDeadline.Reached("services_stopped");
	errorJournal.MarkStopped();
	errorJournal.Dispose();
};
Action startLauncherWatch = () =>
	LauncherWatch.Start(Environment.GetEnvironmentVariable("HYDRATION_LAUNCHER_PID"), app.Lifetime.StopApplication, app.Lifetime.ApplicationStopping);
Action startStdinStop = () =>
	StdinStop.Start(Environment.GetEnvironmentVariable("HYDRATION_STOP_ON_STDIN_EOF"), Console.OpenStandardInput, app.Lifetime.StopApplication);
Action markHostStarted = () => Volatile.Write(ref hostStarted, true);

        catalog.DictionaryFailed = reportCategorizationFailure;
        // Done before the host runs, so the database schema is current before the first request.
        using (var migrationDb = OpenDb())
            DownloaderDatabase.Migrate(migrationDb);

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
        var exportAvailable = Environment.GetEnvironmentVariable("MELDALIX_EXPORT") != "off" && catalog.QuarantineRoot != null;
        var exportFolders = new ExportFoldersService(Settings, saveAll, readTribaseFolder, quarantineRoot,
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), EvdaVo.HydraTION.Paths.SystemFolderList.Current());
        // Both flags record what existed at startup and are not refreshed later.
        var settingsFileExistedAtStart = File.Exists(AppSettings.PathFor(repoRoot));
        // MELDALIX_HYDRATION_SETUP_SCRIPT names the setup script; without it macOS uses
        // setup.command and every other system gets setup.bat.
        var setupScript = Environment.GetEnvironmentVariable("MELDALIX_HYDRATION_SETUP_SCRIPT") is { Length: > 0 } setupScriptSet
            ? setupScriptSet
            : Path.Combine(repoRoot, "HydraT-ION.App", "Install",
                OperatingSystem.IsMacOS() ? "setup.command" : "setup.bat");
        var cosineDownloads = new CosineDownloadHost(quarantineRoot, MediaDownloader, new SessionReview(downloaderDbPath), downloaderDbPath);
        // Same parsing rule as above: a positive integer or the default, 4096 here and 1024 for
        // the comment budget.
        var exportBlockMaxBytesUtf8 = int.TryParse(Environment.GetEnvironmentVariable("MELDALIX_EXPORT_BLOCK_MAX"), out var bm) && bm > 0 ? bm : 4096;
        var exportCommentsBudgetChars = int.TryParse(Environment.GetEnvironmentVariable("MELDALIX_EXPORT_COMMENTS_MAX"), out var cb) && cb > 0 ? cb : 1024;

        // "off" serves read-only.
        var exportXmlAvailable = Environment.GetEnvironmentVariable("MELDALIX_REKORDBOX_XML") != "off" && exportAvailable;
        var rekordboxXml = new RekordboxXmlRegeneration(OpenDb, Settings, exportFolders, Log);
        var exportRunner = new ExportRunner(OpenDb);

        var exportXmlLockWait = TimeSpan.FromSeconds(5);
        var managerLegacyAvailable = Environment.GetEnvironmentVariable("MELDALIX_MANAGER_LEGACY") == "on";

        // A session still downloading is not archived.
        var sessionArchiver = new SessionArchiver(catalog, audioRemoval, sessionArchive, SystemTrash.ForCurrentPlatform(), QueueInFlight);

        var prefixMigrationHost = new PrefixMigrationHost(new PrefixMigration(audioRemoval, downloaderDbPath),
            QuarantinedSessionDirectories, app.Services.GetRequiredService<ILogger<PrefixMigrationHost>>(), errorJournal);

        // Indented output with the default JavaScript encoder; converters are added before any
        // use, because System.Text.Json options become read-only once used.
        var webJson = new JsonSerializerOptions
        {
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Default,
            WriteIndented = true,
        };
        webJson.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());

        var transcoder = new PreviewTranscoder(Path.Combine(repoRoot, ".music", "previews"));

        // The handler object that sends creator signals is made further down, with the inbox and
        // the report service; until then the inbox and the service reach it through this reference.
        QueueJournalHandlers? handlersRef = null;
        var creatorMessages = new CreatorMessageInbox(Path.Combine(repoRoot, ".music", "creator-messages.jsonl"),
            () => handlersRef?.GetCreatorMessageTarget());
        var adminReports = new AdminReportWriter(Path.Combine(repoRoot, ".music", "reports"));
        var adminReportService = new AdminReportService(adminReports,
            (signal, ct) => handlersRef!.SendCreatorSignalAsync(signal, ct), () => handlersRef!.GetPeerNoiseStats());

        var openRateLimiter = new OpenRateLimiter(TimeSpan.FromSeconds(1));
        // Only the soft descriptor limit can be read (FileDescriptorLimit); the banner's
        // soft → hard line needs both, so none is given.
        (ulong soft, ulong hard)? fdLimit = null;
        var info = BotVersion.Current;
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
        var allowedDashboardHosts = AllowedDashboardHosts(config["urls"]);
        // Rendered once at startup, so the nonce and token in the page stay the same for the life
        // of the process.
        var indexHtml = DashboardHtml.Render(new DashboardHtml.Config
        {
            Version = BotVersion.Current,
            Nonce = DashboardHtml.NewNonce(),
            DashboardToken = dashboardToken,
        });
        var licenseWindow = new LicenseWindowService(license.Client, app.Services.GetRequiredService<ILogger<LicenseWindowService>>(), I18n);
        var licenseFirstRunFlag = Path.Combine(repoRoot, ".music", "license-first-run.flag");

        // The dashboard answers only to the loopback names and to the host it is bound to.
        static HashSet<string> AllowedDashboardHosts(string? bindUrl)
        {
            // The IPv6 loopback is listed in brackets because that is how it appears in a Host header; a
            // bare "::1" would never match.
            var set = new HashSet<string>(["localhost", "127.0.0.1", "[::1]"]);
            if (Uri.TryCreate(bindUrl, UriKind.Absolute, out var boundOrigin) && !string.IsNullOrWhiteSpace(boundOrigin.Host))
                set.Add(boundOrigin.Host);
            return set;
        }


// Tylko dozwolone nazwy hosta dashboardu.
app.Use(async (ctx, next) =>
{
	// A Host not in the allowed set gets 400 before any later middleware runs.
	if (!allowedDashboardHosts.Contains(ctx.Request.Host.Host))
	{
		ctx.Response.StatusCode = 400;
		return;
	}
	await next();
});

// Po udanym zapisie w sesji: dopilnuj numeracji utworow w jej katalogu.
app.Use(async (ctx, next) =>
{
	// Runs after the rest of the pipeline so it sees the final status. Only successful (below 300)
	// non-GET/HEAD requests under /api/sessions, with a name route value that resolves to a
	// directory, trigger numbering. A 401 from the token check below therefore never triggers it.
	await next();
	if (!HttpMethods.IsGet(ctx.Request.Method) && !HttpMethods.IsHead(ctx.Request.Method) && ctx.Response.StatusCode < 300
		&& ctx.Request.Path.StartsWithSegments("/api/sessions")
		&& ctx.Request.RouteValues["name"] is string name
		&& catalog.ResolveDirectory(name) is { } directory)
	{
		await TrackNumbers.TryEnsureFolderAsync(downloaderDbPath, directory);
	}
});

// API wymaga tokenu dashboardu (naglowek albo parametr zapytania).
app.Use(async (ctx, next) =>
{
	// Only /api paths are checked. The header wins over the query parameter, and the comparison is
	// exact and ordinal.
	if (ctx.Request.Path.StartsWithSegments("/api"))
	{
		var token = ctx.Request.Headers["X-Dashboard-Token"].FirstOrDefault() ?? ctx.Request.Query["token"].FirstOrDefault();
		if (!string.Equals(token, dashboardToken, StringComparison.Ordinal))
		{
			ctx.Response.StatusCode = 401;
			return;
		}
	}
	await next();
});

app.Use(async (ctx, next) =>
{
	// Only requests matched to a route endpoint are classified. The method and raw route pattern
	// map to an operation class, the first tuple item, and a denied class gets 403 with code
	// license_required.
	if (ctx.GetEndpoint() is RouteEndpoint endpoint
		&& !licenseGate.Allow(OperationClassRegistry.ForEndpoint(ctx.Request.Method, endpoint.RoutePattern.RawText).Item1))
	{
		ctx.Response.StatusCode = 403;
		await ctx.Response.WriteAsJsonAsync(new { code = "license_required" });
		return;
	}
	await next();
});

// Zarchiwizowana sesja jest tylko do odczytu.
app.Use(async (ctx, next) =>
{
	// Writes to routes the guard applies to return 409 when the named session is archived, while
	// GET and HEAD still pass.
	if (!HttpMethods.IsGet(ctx.Request.Method) && !HttpMethods.IsHead(ctx.Request.Method)
		&& ctx.GetEndpoint() is RouteEndpoint endpoint
		&& SessionArchiveGuard.Applies(endpoint.RoutePattern.RawText)
		&& ctx.Request.RouteValues["name"] is string name
		&& sessionArchive.IsArchived(name))
	{
		ctx.Response.StatusCode = 409;
		await ctx.Response.WriteAsJsonAsync(new
		{
			error = ApiText.Pl("msg.api.session_archived"),
			textCode = "session_archived",
			code = "session_archived",
			session = name
		});
		return;
	}
	await next();
});

IResult ServeIndex(HttpContext ctx)
{
	// Page text is injected from the current language on every request, and no-cache makes the
	// browser revalidate instead of reusing an older language.
	ctx.Response.Headers.CacheControl = "no-cache";
	return Results.Content(I18nInjection.Apply(indexHtml, I18n()), "text/html");
}
Func<HttpContext, IResult> serveIndexRoot = ctx => ServeIndex(ctx);
Func<HttpContext, IResult> serveIndexFallback = ctx => ServeIndex(ctx);
// readOnly is true only in enforce mode without a valid lease. firstRunSeen only checks whether
// the flag file exists.
Func<IResult> licenseStatus = () => Results.Ok(new
{
	view = licenseWindow.Status(),
	readOnly = license.Gate.Mode == Enforcement.Enforce && !license.Gate.LeaseIsValid(),
	firstRunSeen = File.Exists(licenseFirstRunFlag),
	texts = new
	{
		deactivateConfirm = LicenseWindowTexts.DeactivateConfirmIn(I18n()),
		supportAddress = "admin@vendor.example"
	}
});
Func<IResult> markLicenseFirstRunSeen = () =>
{
	// Creates the flag's directory first. The UTC time written in round-trip format is not read by
	// the status check, which only tests for existence.
	Directory.CreateDirectory(Path.GetDirectoryName(licenseFirstRunFlag)!);
	File.WriteAllText(licenseFirstRunFlag, DateTimeOffset.UtcNow.ToString("O"));
	return Results.Ok();
};
// A missing body passes a null key on to ActivateAsync.
Func<LicenseKeyBody?, CancellationToken, Task<IResult>> activateLicense = async (body, ct) =>
	Results.Ok(await licenseWindow.ActivateAsync(body?.Key, ct));
Func<CancellationToken, Task<IResult>> refreshLicense = async ct =>
	Results.Ok(await licenseWindow.RefreshAsync(ct));
Func<CancellationToken, Task<IResult>> deactivateLicense = async ct =>
	Results.Ok(await licenseWindow.DeactivateAsync(ct));

        app.MapGet("/index.html", serveIndexFallback);
        app.MapGet("/api/license/status", licenseStatus);
        app.MapPost("/api/license/activate", activateLicense);
        app.MapPost("/api/license/refresh", refreshLicense);
        app.MapPost("/api/license/deactivate", deactivateLicense);
        app.MapPost("/api/license/first-run-seen", markLicenseFirstRunSeen);

        app.MapGet("/", serveIndexRoot);
        // Unlike the other routes, this handler takes ErrorJournal and QueueHost as handler
        // parameters instead of capturing the local variables.
        app.MapGet("/api/diagnostics/queue-wiring", (ErrorJournal journal, QueueHost host) =>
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
        app.MapGet("/api/diagnostics/operation-classes", (Microsoft.AspNetCore.Routing.EndpointDataSource endpoints) =>
            Results.Ok(BuildEndpointMap(endpoints)));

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
            version = BotVersion.Current,
            queue_enabled = true,
            downloads_root = catalog.QuarantineRoot,
            can_change_folder = catalog.QuarantineRoot != null,
            transport_available = queue.HasEngine,
        })).WithName("Status");



        // The application log file, and revealing it on disk.
        app.MapGet("/api/log-file",
            () => Results.Ok(LogFileLocator.Resolve(Environment.GetEnvironmentVariable,
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), OperatingSystem.IsMacOS())));
        app.MapPost("/api/log-file/reveal", () =>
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
        app.MapPost("/api/app/restart", (IHostApplicationLifetime lifetime, AppStopBody? body) =>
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

// Reads the current request from the accessor instead of taking it as a parameter, so any handler
// can call it. It labels the occurrence with the method and the raw route template (for example
// "GET /api/cosine/tracks/{id}"), so failures on one endpoint share a label whatever the id. With
// no request the method part is empty, and with no route endpoint a fixed fallback label is used.
ErrorOccurrence observeError(Exception ex)
{
    var context = app.Services.GetRequiredService<IHttpContextAccessor>().HttpContext;
    string route = (context?.GetEndpoint() as RouteEndpoint)?.RoutePattern.RawText ?? "nieznana trasa";
    return errorJournal.Observe(ex, $"{context?.Request.Method} {route}");
}
// Maps the exception type to a status code: an auth failure gives 401 JSON, a rejection gives 400
// JSON, unavailability gives 503 problem details, and anything else gives 500 with the base
// exception's message. The occurrence can be null, so each field is null-conditional and "shown"
// defaults to false.
IResult errorProblem(Exception ex)
{
    var occurrence = observeError(ex);
    return ex switch
    {
        CosineAuthException e => Results.Json(new
        {
            error = e.Message,
            code = occurrence?.Code,
            catalogTitle = occurrence?.Title,
            shown = occurrence?.Modal ?? false,
            errorId = occurrence?.Id
        }, statusCode: StatusCodes.Status401Unauthorized),
        CosineRejectedException e => Results.BadRequest(new
        {
            error = e.Message,
            code = occurrence?.Code,
            catalogTitle = occurrence?.Title,
            shown = occurrence?.Modal ?? false,
            errorId = occurrence?.Id
        }),
        CosineUnavailableException e => Results.Problem(e.Message, statusCode: StatusCodes.Status503ServiceUnavailable,
            extensions: WithErrorText(OccurrenceFields(occurrence), e)),
        _ => Results.Problem(ex.GetBaseException().Message, statusCode: StatusCodes.Status500InternalServerError,
            extensions: WithErrorText(OccurrenceFields(occurrence), ex))
    };
}
// Builds a new client on every call, so a changed API key applies from the next request on. The
// health epoch is captured before the client exists and passed with every outcome; a null failure
// is reported as success.
CosineClubClient cosineClient()
{
    long epoch = serviceHealth.Epoch("cosine");
    var client = CosineClubClient.Create(credentialsStore.CosineClubApiKey, config["Cosine:BaseUrl"]);
    client.Outcome = f => serviceHealth.Report("cosine", "search", f is null, f?.Message, epoch);
    return client;
}

// canInstall is false on Windows, which matches the install endpoint returning 404 there.
app.MapGet("/api/analysis", () =>
{
    return Results.Ok(new
    {
        installed = localAnalysis.IsInstalled,
        pythonPath = localAnalysis.PythonPath,
        setupScript,
        canInstall = !OperatingSystem.IsWindows(),
        filesProblem = EvdaVo.HydraTION.Services.DownloaderPaths.AnalysisFilesProblem(analysisRoot),
        analyzer = analyzer.Availability(),
    });
});

// A successful save still returns saveError as "code"; a failed save returns 409 with a localised
// message.
app.MapPost("/api/export/shared-tag-consent", async (SharedTagConsentBody body, CancellationToken ct) =>
{
    var (saved, saveError) = await exportFolders.SetSharedTagConsentAsync(body.Granted, ct);
    return saved ? Results.Ok(new { code = saveError })
        : Results.Conflict(new { error = EvdaVo.HydraTION.I18n.ApiText.Pl("msg.api.consent_save_failed"), textCode = "consent_save_failed", code = saveError });
});

app.MapGet("/api/sessions/{name}/peaks", async (string name, [FromQuery] string? file, int? count, CancellationToken ct) =>
{
    string? audioPath = catalog.ResolveAudioPath(name, file);
    // The resolved path must also exist on disk; a stale entry gets the same 404 as an unknown
    // file.
    if (audioPath is null || !System.IO.File.Exists(audioPath))
        return Results.NotFound(new { error = EvdaVo.HydraTION.I18n.ApiText.Pl("msg.api.file_not_in_session"), textCode = "file_not_in_session" });
    // The peak count defaults to 2000 and is clamped to 200–8000; count=50 becomes 200 and
    // count=10000 becomes 8000.
    int wanted = Math.Clamp(count ?? 2000, 200, 8000);
    // The cache entry sits in the audio file's own folder, keyed by the file's base name.
    string cachePath = AnalysisCache.PathFor(Path.GetDirectoryName(audioPath), EvdaVo.HydraTION.Services.StatePrefix.BaseNameOf(audioPath));
    // A lookup also takes the audio path, the requested peak count and the decoder fingerprint;
    // null means a miss, which falls through to fresh analysis.
    var cached = AnalysisCache.Read(cachePath, audioPath, wanted, analysisDecoder.Fingerprint());
    if (cached is not null)
        return Results.Ok(Waveform.Payload(cached.Analysis, true, cached.PeaksCount));
    try
    {
        using var analysis = await analyzer.AnalyzeAsync(audioPath, ct, wanted);
        // Transiently empty results are not written, so the next request analyses again instead of
        // serving an empty cache.
        if (!Waveform.TransientEmpty(analysis.RootElement))
            AnalysisCache.Write(cachePath, analysis.RootElement, audioPath, wanted);
        return Results.Ok(Waveform.Payload(analysis.RootElement, false, wanted));
    }
    catch (Exception ex)
    {
        // Every analysis failure, cancellation included, becomes 503 with the base exception's
        // message.
        return Results.Problem(ex.GetBaseException().Message, statusCode: StatusCodes.Status503ServiceUnavailable);
    }
});

app.MapPost("/api/analysis/install", async (CancellationToken ct) =>
{
    if (OperatingSystem.IsWindows()) return Results.NotFound();
    // A problem with the analysis files is reported before any process starts, with an empty log.
    string? preflight = EvdaVo.HydraTION.Services.DownloaderPaths.AnalysisFilesProblem(analysisRoot);
    if (preflight is not null) return Results.BadRequest(new { error = preflight, log = "" });
    // The setup script runs under /bin/sh; UseToolPath then adjusts the start info before it is
    // launched.
    var psi = new System.Diagnostics.ProcessStartInfo("/bin/sh", [setupScript]);
    EvdaVo.HydraTION.Metadata.AnalysisProcess.UseToolPath(psi);
    var process = await EvdaVo.HydraTION.Services.ExternalProcess.RunAsync(psi, ct);
    // Stdout and stderr are joined into one trimmed log, which is returned on both success and
    // failure.
    string output = $"{process.Stdout}\n{process.Stderr}".Trim();
    if (process.ExitCode != 0)
    {
        // The same args feed both the localised message and the "params" field, so a client can
        // rebuild the text from textCode.
        var args = ConsoleText.Args(("exit_code", process.ExitCode));
        return Results.BadRequest(new
        {
            error = ApiText.Pl("msg.api.analysis_install_failed", args),
            textCode = "analysis_install_failed",
            @params = args,
            log = output
        });
    }
    // installed is read again after the script finishes, so it reflects what the script did.
    return Results.Ok(new { ok = true, installed = localAnalysis.IsInstalled, log = output });
});

app.MapGet("/api/cosine/status", () =>
{
    var s = Settings();
    // hasKey checks only that a key is stored, not that it is valid.
    return Results.Ok(new
    {
        hasKey = credentialsStore.CosineClubApiKey is not null,
        ytDlp = EvdaVo.HydraTION.Cosine.MediaDownloader.DetectYtDlp(s.Cosine?.YtDlpPath),
        ytDlpConfigured = s.Cosine?.YtDlpPath,
        hasFfmpeg = EvdaVo.HydraTION.Cosine.MediaDownloader.HasFfmpeg(),
        tools = EvdaVo.HydraTION.Cosine.MediaDownloader.DescribeTools(s.Cosine?.YtDlpPath),
        downloads = cosineDownloads.Snapshot()
    });
});

// The defaults are an empty query, 25 results and page 1; all catalogue failures go through
// errorProblem.
app.MapGet("/api/cosine/search", async (string? q, int? limit, int? page, CancellationToken ct) =>
{
    try
    {
        return Results.Ok(await cosineClient().SearchAsync(q ?? "", limit ?? 25, page ?? 1, ct));
    }
    catch (Exception ex) { return errorProblem(ex); }
});

app.MapGet("/api/cosine/tracks/{id}/similar", async (string id, int? limit, int? page, CancellationToken ct) =>
{
    try
    {
        return Results.Ok(await cosineClient().GetSimilarAsync(id, limit ?? 25, page ?? 1, ct));
    }
    catch (Exception ex) { return errorProblem(ex); }
});

app.MapGet("/api/cosine/tracks/{id}", async (string id, CancellationToken ct) =>
{
    try
    {
        var track = await cosineClient().GetTrackAsync(id, ct);
        // The client returns null for an unknown id, which becomes 404 instead of an error.
        return track is null
            ? Results.NotFound(new { error = EvdaVo.HydraTION.I18n.ApiText.Pl("msg.api.cosine_unknown_track"), textCode = "cosine_unknown_track" })
            : Results.Ok(track);
    }
    catch (Exception ex) { return errorProblem(ex); }
});

app.MapGet("/api/cosine/lookup", async (string? url, CancellationToken ct) =>
{
    try
    {
        return Results.Ok(await cosineClient().LookupAsync(url ?? "", ct));
    }
    catch (Exception ex) { return errorProblem(ex); }
});

// Playlist listing defaults to 50 per page, unlike search's 25.
app.MapGet("/api/cosine/playlists", async (int? limit, int? page, CancellationToken ct) =>
{
    try
    {
        return Results.Ok(await cosineClient().ListPlaylistsAsync(limit ?? 50, page ?? 1, ct));
    }
    catch (Exception ex) { return errorProblem(ex); }
});

app.MapPost("/api/cosine/playlists", async (CosinePlaylistBody body, CancellationToken ct) =>
{
    try
    {
        return Results.Ok(await cosineClient().CreatePlaylistAsync(body.Name, body.IsPublic, ct));
    }
    catch (Exception ex) { return errorProblem(ex); }
});

app.MapGet("/api/cosine/playlists/{id}", async (string id, CancellationToken ct) =>
{
    try
    {
        return Results.Ok(await cosineClient().GetPlaylistAsync(id, ct));
    }
    catch (Exception ex) { return errorProblem(ex); }
});

app.MapDelete("/api/cosine/playlists/{id}", async (string id, CancellationToken ct) =>
{
    try
    {
        await cosineClient().DeletePlaylistAsync(id, ct);
        return Results.Ok(new { ok = true });
    }
    catch (Exception ex) { return errorProblem(ex); }
});

app.MapPost("/api/cosine/playlists/{id}/tracks", async (string id, CosineTrackBody body, CancellationToken ct) =>
{
    try
    {
        await cosineClient().AddTrackAsync(id, body.TrackId, ct);
        return Results.Ok(new { ok = true });
    }
    catch (Exception ex) { return errorProblem(ex); }
});

app.MapDelete("/api/cosine/playlists/{id}/tracks/{trackId}", async (string id, string trackId, CancellationToken ct) =>
{
    try
    {
        await cosineClient().RemoveTrackAsync(id, trackId, ct);
        return Results.Ok(new { ok = true });
    }
    catch (Exception ex) { return errorProblem(ex); }
});

app.MapPost("/api/cosine/downloads", async (CosineDownloadBody body, CancellationToken ct) =>
{
    try
    {
        string? videoUri = body.VideoUri;

        // The catalogue record already names its source, so resolution only runs
        // when no link came along.
        if (string.IsNullOrWhiteSpace(videoUri) && !string.IsNullOrWhiteSpace(body.TrackId))
        {
            try
            {
                var track = await cosineClient().GetTrackAsync(body.TrackId, ct);
                // The track's VideoUri is preferred; otherwise a non-empty VideoId is turned into
                // a watch URL; otherwise the link stays null.
                videoUri = track?.VideoUri ?? (track?.VideoId is { Length: > 0 } vid
                    ? $"https://www.youtube.com/watch?v={vid}"
                    : null);
            }
            catch (Exception ex) when (ex is CosineUnavailableException or CosineRejectedException) { }
        }

        // Missing artist or title become empty strings; Enqueue's result is returned as the
        // response body.
        return Results.Ok(cosineDownloads.Enqueue(new CosineDownloadRequest(
            body.Artist ?? "", body.Title ?? "", videoUri,
            SessionLabel: body.SessionLabel)));
    }
    catch (Exception ex) { return Results.BadRequest(ApiError.Body(ex.GetBaseException().Message, ex, "cosine_downloads")); }
});

// Cancel returns false for an unknown id, which becomes 404.
app.MapPost("/api/cosine/downloads/{id}/cancel", (string id) =>
    cosineDownloads.Cancel(id)
        ? Results.Ok(new { ok = true })
        : Results.NotFound(new { error = EvdaVo.HydraTION.I18n.ApiText.Pl("msg.api.download_not_found"), textCode = "download_not_found" }));

app.MapPost("/api/cosine/downloads/clear-finished", () =>
{
    cosineDownloads.ClearFinished();
    return Results.Ok(new { ok = true });
});

// ----- Metadata ------------------------------------------------------------
app.MapGet("/api/sessions/{name}/metadata", (string name, [FromQuery] string? file) =>
{
    var query = catalog.BuildMetadataQuery(name, file);
    if (query is null) return Results.NotFound(new { error = EvdaVo.HydraTION.I18n.ApiText.Pl("msg.api.file_not_in_session"), textCode = "file_not_in_session" });
    var (q, audioPath) = query.Value;
    var meta = TrackMetadata.Read(audioPath);
    // A sidecar that carries only review state is treated as missing metadata.
    return meta is not null && !meta.CarriesOnlyReviewState
        ? Results.Ok(meta)
        : Results.NotFound(new { error = EvdaVo.HydraTION.I18n.ApiText.Pl("msg.api.metadata_missing"), textCode = "metadata_missing" });
});

app.MapPost("/api/sessions/{name}/metadata", async (string name, [FromQuery] string? file, CancellationToken ct) =>
{
    var query = catalog.BuildMetadataQuery(name, file);
    if (query is null) return Results.NotFound(new { error = EvdaVo.HydraTION.I18n.ApiText.Pl("msg.api.file_not_in_session"), textCode = "file_not_in_session" });
    var (q, audioPath) = query.Value;
    // The wait comes before try, so Release runs only after a slot was taken; a cancelled wait
    // throws without releasing.
    await metadataGate.WaitAsync(ct);
    try
    {
        queue.LogKey("msg.log.metadata.manual_start", ("session", name), ("artist", q.Artist), ("title", q.Title));
        // Epochs are captured before the fetch, so provider results are reported against the state
        // that was current when the refresh began.
        var epochsManually = serviceHealth.Epochs();
        var meta = await BuildMetadataService().FetchIntoSidecarAsync(q, audioPath, ct);
        serviceHealth.ReportMetadata(meta.Providers, epochsManually);
        // Example: providers A Ok and B Error "timeout" give ok "A" and errors "B (timeout)", so
        // the done_with_errors message is logged.
        string ok = string.Join(", ", meta.Providers.Where(p => p.Value.Status == "Ok").Select(p => p.Key));
        string errors = string.Join(", ", meta.Providers.Where(p => p.Value.Status == "Error")
            .Select(p => $"{p.Key} ({p.Value.Error})"));
        queue.LogKey(errors.Length > 0 ? "msg.log.metadata.manual_done_with_errors" : "msg.log.metadata.manual_done",
            ("session", name), ("artist", q.Artist), ("title", q.Title), ("ok", ok), ("errors", errors));
        return Results.Ok(meta);
    }
    finally
    {
        metadataGate.Release();
    }
});

// PUT applies a full edit. Only tags absent from the file and from the settings tag list are
// validated; the first invalid one is rejected before anything is written.
app.MapMethods("/api/sessions/{name}/metadata", new[] { "PUT" }, (string name, [FromQuery] string? file, MetadataEdit edit, HttpResponse response) =>
{
    var query = catalog.BuildMetadataQuery(name, file);
    if (query is null) return Results.NotFound(new { error = EvdaVo.HydraTION.I18n.ApiText.Pl("msg.api.file_not_in_session"), textCode = "file_not_in_session" });
    var (q, audioPath) = query.Value;
    var existing = TrackMetadata.ReadOrEmpty(audioPath, q.Artist, q.Title, q.SpotifyTrackId);
    if (TagNameValidation.FirstInvalidNew(edit.Tags, [.. existing.Tags ?? Array.Empty<string>(), .. Settings().Tags]) is { } badEdit)
        return TagNameRejected(badEdit);
    IReadOnlyList<ScaleWarning> scaleWarnings;
    // WithEdits returns the updated metadata and fills scaleWarnings; the file is written before
    // the warnings are attached to the response.
    var updated = existing.WithEdits(edit, out scaleWarnings);
    updated.Write(audioPath);
    AddScaleWarnings(response, scaleWarnings);
    return Results.Ok(updated);
});

// PATCH validates only the tags it adds, against the same combined list as PUT, and then writes
// and publishes warnings in the same order.
app.MapPatch("/api/sessions/{name}/metadata", (string name, [FromQuery] string? file, MetadataPatch patch, HttpResponse response) =>
{
    var query = catalog.BuildMetadataQuery(name, file);
    if (query is null) return Results.NotFound(new { error = EvdaVo.HydraTION.I18n.ApiText.Pl("msg.api.file_not_in_session"), textCode = "file_not_in_session" });
    var (q, audioPath) = query.Value;
    var existing = TrackMetadata.ReadOrEmpty(audioPath, q.Artist, q.Title, q.SpotifyTrackId);
    if (TagNameValidation.FirstInvalidNew(patch.AddTags, [.. existing.Tags ?? Array.Empty<string>(), .. Settings().Tags]) is { } badPatch)
        return TagNameRejected(badPatch);
    IReadOnlyList<ScaleWarning> scaleWarnings;
    var updated = existing.ApplyPatch(patch, out scaleWarnings);
    updated.Write(audioPath);
    AddScaleWarnings(response, scaleWarnings);
    return Results.Ok(updated);
});

        // The quality defaults are flattened to comma-joined strings, and the quality rules go
        // through QualityRuleText. spotifyTestPlaylistConfigured is false when the key is missing
        // or only whitespace.
        app.MapGet("/api/app/state", () =>
        {
            return Results.Ok(new
            {
                quarantineRoot,
                hasCredentials = credentialsStore.Current is not null,
                spotifyTestPlaylistConfigured = !string.IsNullOrWhiteSpace(config["Spotify:TestPlaylistId"]),
                botVersion = EvdaVo.HydraTION.Data.BotVersion.Current,
                appVersion = AppReleaseVersion.Current,
                canOpenExternal = IsMacDesktopApp(),
                defaults = new
                {
                    preferPhrases = string.Join(",", QualityFilter.Default.PreferPhrases),
                    rejectPhrases = string.Join(",", QualityFilter.Default.RejectPhrases),
                    preferQuality = string.Join(",", QualityFilter.Default.PreferQualityRules.Select(FormatQualityRule)),
                    rejectQuality = string.Join(",", QualityFilter.Default.RejectQualityRules.Select(FormatQualityRule)),
                },
            });
        });

        app.MapGet("/api/accounts", () => Results.Ok(credentialsStore.View()));
        // Credentials are stored first, so if Update throws, health and the queue are left as they
        // were. Then health is forgotten only for the services this body carries new credentials
        // for, and the queue is told. The reply is the fresh account view.
        app.MapPost("/api/accounts", (AccountsUpdate body) =>
        {
            try
            {
                credentialsStore.Update(
                    body.SpotifyClientId, body.SpotifyClientSecret,
                    body.SoulseekUsername, body.SoulseekPassword, body.DiscogsToken,
                    body.BeatportUsername, body.BeatportPassword, body.CosineClubApiKey);
                foreach (var service in ServiceHealth.ServicesWithNewCredentials(
                             body.SpotifyClientId, body.SpotifyClientSecret,
                             body.SoulseekUsername, body.SoulseekPassword, body.DiscogsToken,
                             body.BeatportUsername, body.BeatportPassword, body.CosineClubApiKey))
                    serviceHealth.Forget(service);
                queue.NotifyCredentialsChanged();
            }
            catch (KnownErrorException ex)
            {
                return AccountsConflict(ex);
            }
            catch (SecretStoreRefusedException ex)
            {
                return KeychainRefused(ex);
            }
            return Results.Ok(credentialsStore.View());
        });
        // Each flag both clears that service's credentials and forgets its health. Note that
        // Cosine Club's health key is "cosine", the same name the test route uses.
        app.MapPost("/api/accounts/clear", (AccountsClear body) =>
        {
            try
            {
                credentialsStore.Clear(body.Spotify, body.Soulseek, body.Discogs, body.Beatport, body.CosineClub);
                if (body.Spotify) serviceHealth.Forget("spotify");
                if (body.Soulseek) serviceHealth.Forget("soulseek");
                if (body.Discogs) serviceHealth.Forget("discogs");
                if (body.Beatport) serviceHealth.Forget("beatport");
                if (body.CosineClub) serviceHealth.Forget("cosine");
                queue.NotifyCredentialsChanged();
            }
            catch (KnownErrorException ex)
            {
                return AccountsConflict(ex);
            }
            catch (SecretStoreRefusedException ex)
            {
                return KeychainRefused(ex);
            }
            return Results.Ok(credentialsStore.View());
        });

        // Builds the 409 body from the catalogue entry for the exception, if there is one. With no
        // catalogue entry, the key is msg.err.accounts_not_saved with a detail parameter set to
        // ex.Message; code, catalogTitle and errorId are null and shown is false. With an entry
        // titled T, the key is msg.err.accounts_not_saved_catalog with title=T, and code, id and
        // the Modal flag come from that entry.
        IResult AccountsConflict(KnownErrorException ex)
        {
            var catalog = observeError(ex);
            var title = catalog?.Title;
            var textKey = title is null
                ? "msg.err.accounts_not_saved"
                : "msg.err.accounts_not_saved_catalog";
            var textParams = title is null
                ? ConsoleText.Args(("detail", ex.Message))
                : ConsoleText.Args(("title", title));
            return Results.Json(new
            {
                error = ApiText.Pl(textKey, textParams),
                textKey,
                @params = textParams,
                code = catalog?.Code,
                catalogTitle = catalog?.Title,
                shown = catalog?.Modal ?? false,
                errorId = catalog?.Id,
            }, statusCode: StatusCodes.Status409Conflict);
        }

        // The health epoch is read before the test is awaited and passed with every report from
        // this request. It is null for a service name that ServiceHealth.Services does not list.
        app.MapPost("/api/accounts/test/{service}", async (string service) =>
        {
            long? epoch = ServiceHealth.Services.Contains(service) ? serviceHealth.Epoch(service) : null;
            try
            {
                switch (service)
                {
                    case "spotify":
                        {
                            // If TestSpotifyAsync returns, the token check always counts as
                            // passed. A playlist failure is reported on its own. playlist and
                            // playlist_items are marked passed only when the playlist was tested
                            // without failure; with no test playlist, only the token is reported.
                            var result = await credentialsStore.TestSpotifyAsync(
                                spotifyDiag, config["Spotify:TestPlaylistId"]);
                            serviceHealth.Report("spotify", "token", true, epoch: epoch);
                            if (result.PlaylistFailure is { } playlistFailure)
                                serviceHealth.ReportSpotifyFailure(playlistFailure, epoch);
                            else if (result.PlaylistTested)
                            {
                                serviceHealth.Report("spotify", "playlist", true, epoch: epoch);
                                serviceHealth.Report("spotify", "playlist_items", true, epoch: epoch);
                            }
                            // The HTTP status comes from the result itself, so a Spotify test can
                            // return a non-200 reply without throwing.
                            var (code, payload) = result.ToApiResponse(I18n());
                            return Results.Json(payload, statusCode: code);
                        }
                    case "discogs":
                        {
                            var msg = await credentialsStore.TestDiscogsAsync(config["Metadata:DiscogsBaseUrl"]);
                            serviceHealth.Report("discogs", "connection_test", true, epoch: epoch);
                            return Results.Ok(new { ok = true, username = msg });
                        }
                    case "beatport":
                        {
                            var msg = await credentialsStore.TestBeatportAsync(config["Metadata:BeatportBaseUrl"]);
                            serviceHealth.Report("beatport", "connection_test", true, epoch: epoch);
                            return Results.Ok(new { ok = true, username = msg });
                        }
                    case "cosine":
                        {
                            var msg = await credentialsStore.TestCosineClubAsync(config["Cosine:BaseUrl"]);
                            serviceHealth.Report("cosine", "connection_test", true, epoch: epoch);
                            return Results.Ok(new { ok = true, username = msg });
                        }
                    case "soulseek":
                        // While the queue is active, the Soulseek test is not run and no health is
                        // reported; the client gets a 409 with a text code.
                        if (queue.IsActive)
                            return Results.Conflict(new
                            {
                                error = ApiText.Pl("msg.api.soulseek_busy_downloading"),
                                textCode = "soulseek_busy_downloading",
                            });
                        await credentialsStore.TestSoulseekAsync();
                        serviceHealth.Report("soulseek", "connection_test", true, epoch: epoch);
                        return Results.Ok(new { ok = true });
                    // An unknown service name gives a 404 and never reaches the failure report
                    // below.
                    default:
                        return Results.NotFound();
                }
            }
            catch (Exception ex)
            {
                serviceHealth.ReportConnectionTestFailure(service, ex, epoch);
                return Results.BadRequest(ApiError.Localized(
                    ApiError.Body(ex.GetBaseException().Message, ex, "test_connection"), ex, I18n()));
            }
        });

        app.MapGet("/api/services/health", () =>
        {
            var accounts = credentialsStore.View();
            // A service counts as configured only when it has all of its parts. For example,
            // Spotify needs a non-empty client id and a stored secret, while Discogs and Cosine
            // Club need only a token or key. For analysis, "configured" means the local analysis
            // tool is installed.
            var configured = new Dictionary<string, bool>
            {
                ["spotify"] = accounts.SpotifyClientId.Length > 0 && accounts.SpotifyHasSecret,
                ["soulseek"] = accounts.SoulseekUsername.Length > 0 && accounts.SoulseekHasPassword,
                ["discogs"] = accounts.DiscogsHasToken,
                ["beatport"] = accounts.BeatportUsername.Length > 0 && accounts.BeatportHasPassword,
                ["cosine"] = accounts.CosineClubHasKey,
                ["analysis"] = localAnalysis.IsInstalled,
            };
            return Results.Ok(new
            {
                freshnessThresholdMinutes = (int)ServiceHealth.FreshnessThreshold.TotalMinutes,
                services = ServiceHealth.Services.Select(name => serviceHealth.Of(name, configured[name])),
            });
        });

        // The media stage comes from the accounts view. The export stage is "unavailable" when
        // export was unavailable at start-up, "off" when no collection folder is set, and
        // otherwise "ok" or "invalid" from a Rekordbox-role validation with no write probe. Only
        // the codes of error-severity findings are sent.
        app.MapGet("/api/footer-status", async (CancellationToken ct) =>
        {
            var critical = errorJournal.Critical;
            var accounts = credentialsStore.View();
            var media = MediaStage.State(accounts);
            IEnumerable<string> exportFindings = Array.Empty<string>();
            string export;
            try
            {
                // When the settings have no Export section, the default section supplies the
                // collection folder.
                var collection = (Settings().Export ?? ExportSettings.Default()).CollectionDirectory;
                if (!exportAvailable) export = "unavailable";
                else if (string.IsNullOrWhiteSpace(collection)) export = "off";
                else
                {
                    var validation = await exportFolders.ValidateAsync(collection, FolderRole.Rekordbox, false, null, ct);
                    export = validation.HasError ? "invalid" : "ok";
                    exportFindings = validation.Findings.Where(f => f.Severity == "error").Select(f => f.Code).ToList();
                }
            }
            catch (Exception) when (!ct.IsCancellationRequested) { export = "unknown"; }
            return Results.Ok(new
            {
                critical = critical is null ? null : new
                {
                    code = critical.Code,
                    title = critical.Title,
                    atUtc = critical.AtUtc,
                    occurrenceId = critical.Id,
                },
                stages = new { media, export, exportFindings },
            });
        });

        // Licence files are read from the build output folder and from ThirdParty under the
        // content root.
        app.MapGet("/api/third-party-licences", () => Results.Ok(new
        {
            files = ThirdPartyLicences.Read(AppContext.BaseDirectory, Path.Combine(app.Environment.ContentRootPath, "ThirdParty")),
        }));

        // fresh is true only when no language is set and neither the settings file nor the
        // database existed at start-up. languageSwitchAvailable is always true.
        app.MapGet("/api/settings", () => Results.Ok(new
        {
            language = Settings().Language,
            fresh = Settings().Language is null && !settingsFileExistedAtStart && !databaseExistedAtStart,
            settings = Settings(),
            providers = AppSettings.AllProviders,
            fields = AppSettings.Fields,
            defaults = AppSettings.DefaultPriorities(),
            exportFields = ExportSettings.AllFields,
            exportCommentParts = ExportSettings.AllCommentParts,
            exportAvailable,
            languageSwitchAvailable = true,
        }));

        // Checks run in order: an unknown kind, then a blank id, each gives a 400. When no
        // definition index is available, the reply is a zero-count result rather than an error.
        IResult DefinitionUsageResponse(string kind, string id)
        {
            if (!DefinitionUsage.TryParseKind(kind, out var parsedKind))
                return Results.BadRequest(new { code = "unknown_definition_kind" });
            if (string.IsNullOrWhiteSpace(id))
                return Results.BadRequest(new { code = "definition_id_required" });
            var index = definitionIndex.Current();
            if (index is null)
                return Results.Ok(new DefinitionUsageResult(DefinitionUsage.KindName(parsedKind), id, null, 0, false));
            return Results.Ok(DefinitionUsage.Count(quarantineRoot, parsedKind, id, index));
        }
        app.MapGet("/api/settings/definition-usage", DefinitionUsageResponse);

        // Pinning runs under the settings lock. Both rejections, unknown item (404) and limit
        // reached (409, reporting 15), still return the stored pinned list so the interface can
        // show the real state.
        app.MapPut("/api/settings/kreacje-pinned/{id}", (string id, KreacjaPinnedBody body) =>
        {
            (AppSettings.PinOutcome Outcome, List<string> Pinned) pin;
            lock (settingsLock)
                pin = AppSettings.SetKreacjaPinned(repoRoot, id, body.Pinned);
            switch (pin.Outcome)
            {
                case AppSettings.PinOutcome.UnknownKreacja:
                    return Results.NotFound(new
                    {
                        error = ApiText.Pl("msg.api.unknown_kreacja"),
                        textCode = "unknown_kreacja",
                        code = "unknown_kreacja",
                        kreacjePinned = pin.Pinned,
                    });
                case AppSettings.PinOutcome.LimitReached:
                    return Results.Conflict(new
                    {
                        error = ApiText.Pl("msg.api.pin_limit"),
                        textCode = "pin_limit",
                        code = "pin_limit",
                        limit = 15,
                        kreacjePinned = pin.Pinned,
                    });
                default:
                    return Results.Ok(new { kreacjePinned = pin.Pinned });
            }
        });

        // Settings are loaded from the repo inside the lock and handed to the operation. They are
        // saved through PersistStorageDefaults only when the status is Ok; otherwise the
        // operation's own settings are used for the reply, so the definition list is sent either
        // way.
        IResult DefinitionMutation(string kind, Func<AppSettings, DefinitionList, DefinitionWriteResult> operation)
        {
            if (!DefinitionWrites.TryParse(kind, out var list))
                return Results.BadRequest(new { code = "unknown_definition_kind" });
            DefinitionWriteResult result;
            AppSettings? written = null;
            lock (settingsLock)
            {
                result = operation(AppSettings.Load(repoRoot), list);
                if (result.Status == DefinitionWriteStatus.Saved) written = RewriteDefinitions(result.Settings, true);
                else written = result.Settings;
            }
            // Any status other than NotFound or Conflict falls to the default 200, and saved is
            // true only for Ok. Within Conflict, a tag rejection is checked first, then the two
            // named codes; any other conflict code comes back as a plain 400 with its code and
            // name.
            switch (result.Status)
            {
                case DefinitionWriteStatus.NotFound:
                    return Results.NotFound(new { code = "definition_not_found" });
                case DefinitionWriteStatus.Invalid:
                    if (result.TagRejection is { } rejection)
                        return TagNameRejected(rejection);
                    if (result.Code == "duplicate_definition_name")
                    {
                        var nameArgs = ConsoleText.Args(("name", result.Name ?? ""));
                        return Results.BadRequest(new
                        {
                            error = ApiText.Pl("msg.api.duplicate_definition_name", nameArgs),
                            textCode = "duplicate_definition_name",
                            code = "duplicate_definition_name",
                            @params = nameArgs,
                        });
                    }
                    // formerNameOf comes straight from the write result and is passed to the
                    // client.
                    if (result.Code == "tag_name_exists")
                    {
                        var nameArgs = ConsoleText.Args(("name", result.Name ?? ""));
                        return Results.BadRequest(new
                        {
                            error = ApiText.Pl("msg.api.tag_name_exists", nameArgs),
                            textCode = "tag_name_exists",
                            code = "tag_name_exists",
                            @params = nameArgs,
                            formerNameOf = result.FormerNameOf,
                        });
                    }
                    return Results.BadRequest(new { code = result.Code, name = result.Name });
                default:
                    return Results.Ok(new
                    {
                        kind = DefinitionWrites.Name(list),
                        saved = result.Status == DefinitionWriteStatus.Saved,
                        definition = result.Definition,
                        renamedFrom = result.RenamedFrom,
                        definitions = DefinitionWrites.Of(written, list),
                    });
            }
        }

        // All four routes share DefinitionMutation. Each lambda gets the settings freshly loaded
        // under the lock and the parsed list kind.
        app.MapPost("/api/settings/definitions/{kind}", (string kind, DefinitionInput body) =>
            DefinitionMutation(kind, (stored, list) => DefinitionWrites.Create(stored, list, body)));
        app.MapPatch("/api/settings/definitions/{kind}/{id}", (string kind, string id, DefinitionInput body) =>
            DefinitionMutation(kind, (stored, list) => DefinitionWrites.Update(stored, list, id, body)));
        app.MapDelete("/api/settings/definitions/{kind}/{id}", (string kind, string id) =>
            DefinitionMutation(kind, (stored, list) => DefinitionWrites.Delete(stored, list, id)));
        app.MapPut("/api/settings/definitions/{kind}/order", (string kind, DefinitionOrderInput body) =>
            DefinitionMutation(kind, (stored, list) => DefinitionWrites.Order(stored, list, body.Ids)));

        app.MapPut("/api/settings/language", (LanguageBody body) =>
        {
            // A missing or unsupported language code is rejected before the lock is taken, so
            // nothing is written.
            if (body.Language is null || !I18nPacks.IsSupported(body.Language))
                return Results.BadRequest(new
                {
                    error = ApiText.Pl("msg.api.invalid_language"),
                    textCode = "invalid_language",
                    code = "invalid_language",
                });
            AppSettings saved;
            // Only Language changes on a copy of the current settings, and SaveKeepingStoredPins
            // writes it. The reply echoes the language as saved.
            lock (settingsLock)
                saved = (Settings() with { Language = body.Language }).SaveKeepingStoredPins(repoRoot);
            return Results.Ok(new { language = saved.Language });
        });

        app.MapPut("/api/settings/export/reimport-mode", (ReimportModeBody body) =>
        {
            if (!ExportSettings.IsValidReimportMode(body.Mode))
                return Results.BadRequest(new { code = "invalid_reimport_mode" });
            AppSettings saved;
            lock (settingsLock)
            {
                var current = Settings();
                // A settings file with no Export section first gets the default section, then the
                // new mode. The reply falls back to "overwrite" if the saved settings still have
                // no Export section.
                var export = current.Export ?? ExportSettings.Default();
                saved = (current with { Export = export with { ReimportMode = body.Mode } }).SaveKeepingStoredPins(repoRoot);
            }
            return Results.Ok(new { mode = saved.Export?.EffectiveReimportMode ?? "overwrite" });
        });

        app.MapPost("/api/export/validate-folder", async (ValidateFolderBody body, CancellationToken ct) =>
        {
            // The role is matched without regard to case, so "Rekordbox" and "TRIBASE" both match.
            // A missing role becomes null through ?. and is rejected like any unknown role.
            FolderRole? role = body.Role?.ToLowerInvariant() switch
            {
                "rekordbox" => FolderRole.Rekordbox,
                "tribase" => FolderRole.Tribase,
                _ => null,
            };
            if (role is null)
                return Results.BadRequest(new
                {
                    error = ApiText.Pl("msg.api.unknown_role"),
                    textCode = "unknown_role",
                    code = "unknown_role",
                });
            // The write probe and the second path are passed on exactly as the client sent them.
            var validation = await exportFolders.ValidateAsync(body.Path, role.Value, body.ProbeWrite, body.OtherPath, ct);
            return Results.Ok(new
            {
                findings = validation.Findings,
                realPath = validation.RealPath,
                caseSensitive = validation.CaseSensitive,
            });
        });
        app.MapGet("/api/export/tribase-folder", async (CancellationToken ct) =>
            Results.Ok(await exportFolders.InfoAsync(ct)));
        app.MapPost("/api/export/acknowledge-same-folder", async (CancellationToken ct) =>
        {
            // message is returned as the code both when the shared folder is acknowledged and when
            // it is not; only an unconfirmed folder gives a 409 with a text.
            var (acknowledged, message) = await exportFolders.AcknowledgeSameFolderAsync(ct);
            return acknowledged
                ? Results.Ok(new { code = message })
                : Results.Conflict(new
                {
                    error = ApiText.Pl("msg.api.shared_folder_unconfirmed"),
                    textCode = "shared_folder_unconfirmed",
                    code = message,
                });
        });

app.MapGet("/api/tracks", async (string? state, CancellationToken ct) =>
{
    // Unknown states are rejected before the database is opened; a null state lists every track.
    if (state != null && !TrackState.All.Contains(state))
    {
        var stateArg = EvdaVo.HydraTION.I18n.ConsoleText.Args(("state", state ?? ""), ("allowed", string.Join(", ", TrackState.All)));
        return Results.BadRequest(new {
            error = EvdaVo.HydraTION.I18n.ApiText.Pl("msg.api.unknown_track_state",
                (IReadOnlyDictionary<string, object?>?)stateArg),
            textCode = "unknown_track_state",
            @params = stateArg });
    }
    // The context is disposed when the handler returns, which is after ToListAsync has
    // materialized the rows.
    using var db = OpenDb();
    IQueryable<Track> q = db.Tracks;
    if (state != null)
        q = q.Where(t => t.State == state);
    // Only these five columns are projected, so only they are read from the database.
    var rows = await q.OrderBy(t => t.Title)
        .Select(t => new { t.Id, t.Title, t.Artist, t.SpotifyId, t.State })
        .ToListAsync(ct);
    return Results.Ok(rows);
});

app.MapPut("/api/settings", async (AppSettings body, CancellationToken ct, bool? confirmWarnings) =>
{
    if (!AppSettings.IsValidAutoCheckInterval(body.AutoCheckIntervalHours))
    {
        // The message is always given 1000 as its max argument; the real bound is decided by
        // IsValidAutoCheckInterval.
        var maxArg = EvdaVo.HydraTION.I18n.ConsoleText.Args(("max", 1000));
        return Results.BadRequest(new {
            error = EvdaVo.HydraTION.I18n.ApiText.Pl("msg.api.invalid_auto_check_interval", maxArg),
            textCode = "invalid_auto_check_interval",
            @params = maxArg });
    }
    // A null language passes here and later keeps the stored language.
    if (body.Language != null && !EvdaVo.HydraTION.I18n.I18nPacks.IsSupported(body.Language))
    {
        return Results.BadRequest(new {
            error = EvdaVo.HydraTION.I18n.ApiText.Pl("msg.api.invalid_language"),
            textCode = "invalid_language",
            code = "invalid_language" });
    }
    // A field list is rejected when it is empty or has no known entry: ["x"] fails, while ["x", a
    // known field] passes and "x" is dropped below. A null Export or null Fields skips this check.
    if (body.Export?.Fields is { Count: 0 }
        || (body.Export?.Fields is { } requestedFields
            && !requestedFields.Any(f => ExportSettings.AllFields.Contains(f))))
    {
        return Results.BadRequest(new {
            error = EvdaVo.HydraTION.I18n.ApiText.Pl("msg.api.no_fields"),
            textCode = "no_fields",
            code = "no_fields" });
    }

    var current = Settings();
    var currentExport = current.Export ?? ExportSettings.Default();
    var wantedExport = body.Export ?? ExportSettings.Default();
    // Folder errors give 400 and warnings give 409, so consents are reconciled only for a change
    // that passed both checks.
    var check = await exportFolders.CheckChangeAsync(currentExport, wantedExport, ct);
    if (check.Errors.Count > 0)
    {
        return Results.BadRequest(new {
            error = EvdaVo.HydraTION.I18n.ApiText.Pl("msg.api.folder_validation_failed"),
            textCode = "folder_validation_failed",
            code = "folder_validation_failed",
            errors = check.Errors });
    }
    // A null or false confirmWarnings both count as unconfirmed.
    if (check.Warnings.Count > 0 && confirmWarnings != true)
    {
        return Results.Conflict(new {
            error = EvdaVo.HydraTION.I18n.ApiText.Pl("msg.api.warnings_need_confirmation"),
            textCode = "warnings_need_confirmation",
            code = "warnings_need_confirmation",
            warnings = check.Warnings });
    }
    var exportSettings = await exportFolders.ReconcileConsentsAsync(currentExport, wantedExport, ct);

    // Priorities start from the defaults, and only keys already present there are taken from the
    // request. Each list keeps only known providers, without duplicates and in first-seen order,
    // so ["a","a","zzz"] becomes ["a"] when only "a" is known.
    var priorities = AppSettings.DefaultPriorities();
    foreach (var (k, v) in body.FieldPriorities ?? new())
        if (priorities.ContainsKey(k))
            priorities[k] = v.Where(p => Array.IndexOf(
                AppSettings.AllProviders, p) >= 0).Distinct().ToList();

    // Any key format other than "camelot" becomes "classic", and a null list keeps the current
    // value.
    var export = body.Export is null ? exportSettings : exportSettings with
    {
        KeyFormat = body.Export.KeyFormat is "camelot" ? "camelot" : "classic",
        Fields = body.Export.Fields is null ? currentExport.Fields
            : body.Export.Fields.Where(f => Array.IndexOf(
                ExportSettings.AllFields, f) >= 0).ToList(),
        CommentParts = body.Export.CommentParts is null ? currentExport.CommentParts
            : body.Export.CommentParts.Where(f => Array.IndexOf(
                ExportSettings.AllCommentParts, f) >= 0).ToList()
    };
    // A missing or invalid reimport mode keeps the current one.
    export = export with
    {
        ReimportMode = ExportSettings.IsValidReimportMode(body.Export?.ReimportMode)
            ? body.Export!.ReimportMode
            : currentExport.ReimportMode
    };

    // Tags, Kreacje, DjingStyles, SetTimes and TagDefinitions always come from the stored settings
    // and never from the request.
    var settings = new AppSettings(
        priorities,
        current.Tags,
        current.Kreacje,
        current.DjingStyles,
        current.SetTimes,
        export,
        body.Cosine is null ? new CosineSettings(null) : body.Cosine with
        {
            YtDlpPath = NormalizeOptional(body.Cosine.YtDlpPath)
        },
        (body.Analyzer ?? AnalyzerSettings.Default()).Normalized(),
        body.AutoCheckIntervalHours,
        null,
        body.Language ?? Settings().Language,
        current.TagDefinitions);
    return Results.Ok(RewriteDefinitions(settings, false));
});

async Task<string> SummarizeMetadataAsync(MetadataJob job, CancellationToken ct)
{
    // The wait comes before the try, so a cancelled wait never releases a slot it did not take.
    await metadataGate.WaitAsync(ct);
    try
    {
        var query = new MetadataQuery(job.Track.PrimaryArtist, job.Track.Title,
            job.Track.Duration, job.Track.SpotifyId, null, job.FilePath, null);
        // Epochs are captured before the fetch and passed to ReportMetadata with the provider
        // results.
        var epochs = serviceHealth.Epochs();
        var metadata = await BuildMetadataService().FetchIntoSidecarAsync(query, job.SidecarPath, ct);
        serviceHealth.ReportMetadata(metadata.Providers, epochs);

        // A provider whose status is neither "Ok" nor "Error" appears in neither list.
        var succeeded = metadata.Providers
            .Where(p => p.Value.Status == "Ok")
            .Select(p => p.Key)
            .ToList();
        var failed = metadata.Providers
            .Where(p => p.Value.Status == "Error")
            .Select(p => $"{p.Key} ({p.Value.Error})")
            .ToList();

        // The summary takes at most two genres and two styles, each joined by "/", so a BPM of
        // 124.46 renders as "124.5 BPM" whatever the culture.
        var parts = new List<string>();
        if (metadata.Genres is { Count: > 0 })
            parts.Add(string.Join("/", metadata.Genres.Take(2)));
        if (metadata.Styles is { Count: > 0 })
            parts.Add(string.Join("/", metadata.Styles.Take(2)));
        if (metadata.Bpm is double bpm)
            parts.Add(string.Create(CultureInfo.InvariantCulture, $"{bpm:0.0} BPM"));
        if (metadata.KeyCamelot != null)
            parts.Add(metadata.KeyCamelot);
        if (metadata.Label != null)
            parts.Add(metadata.Label);

        return MetadataSummaryText.Render(I18n(), parts, succeeded, failed);
    }
    finally
    {
        metadataGate.Release();
    }
}

        // The handler classes: one instance each, created with the objects their handlers read.
        // They and the pool helpers of Program read the catalog and the database factory statically.
        Program.catalog = catalog;
        Program.OpenDb = OpenDb;
        var endpointHandlers = new EndpointHandlers(queue, audioRemoval, sessionArchive, sessionArchiver,
            prefixMigrationHost, exportRunner, errorJournal, credentialsStore, spotifyDiag, serviceHealth, webJson,
            managerLegacyAvailable, Settings, observeError, I18n,
            failed => handlersRef!.LogAudioRemovalFailed(failed), KreacjeIdsOf);
        var handlers = new QueueJournalHandlers(app, args, queue, errorJournal, credentialsStore, openRateLimiter, adminReports,
            adminReportService, creatorMessages, webJson, quarantineRoot, fdLimit, aliasMaxPerTrack,
            endpointHandlers.ResolveTargetAsync, KreacjeIdsOf, I18n);
        handlersRef = handlers;
        var routeHandlers = new RouteHandlers(queue, audioRemoval, transcoder, webJson, quarantineRoot, OpenDb,
            endpointHandlers.ResolveTargetAsync, KreacjeIdsOf, handlers.LogAudioRemovalFailed);
        var dashboardRoutes = new EvdaVo.HydraTION.Dashboard.Program.RouteHandlers(catalog, queue, exportFolders,
            exportAvailable, exportBlockMaxBytesUtf8, exportCommentsBudgetChars, Settings);
        var exportRoutes = new ExportRoutes(queue, exportRunner, rekordboxXml, exportAvailable, exportXmlAvailable,
            exportXmlLockWait, OpenDb, Settings, dashboardRoutes.BuildExportRequestAsync, dashboardRoutes.SessionFolderName);

        // Sessions: browse, archive, restore, manager export (routes as in OperationClassRegistry).
        app.MapGet("/api/sessions", endpointHandlers.ListSessions);
        app.MapGet("/api/sessions/{name}", endpointHandlers.GetSession);
        app.MapGet("/api/sessions/{name}/file-info", endpointHandlers.GetFileInfo);
        app.MapGet("/api/sessions/{name}/file-facts", endpointHandlers.ListFileFacts);
        app.MapGet("/api/sessions/{name}/archive-plan", endpointHandlers.PlanArchive);
        app.MapGet("/api/sessions/{name}/archive-trace", endpointHandlers.ArchiveTrace);
        app.MapPost("/api/sessions/{name}/archive", endpointHandlers.ArchiveSession);
        app.MapPost("/api/sessions/{name}/restore", endpointHandlers.RestoreSession);
        app.MapPost("/api/sessions/{name}/export-to-manager", endpointHandlers.ExportToManagerAsync);
        app.MapPost("/api/sessions/{name}/prefix/bulk", endpointHandlers.ChangePrefix);
        app.MapGet("/api/prefix-migration", endpointHandlers.PrefixMigrationStatus);
        app.MapPost("/api/prefix-migration/start", endpointHandlers.StartPrefixMigration);
        app.MapPost("/api/prefix-migration/cancel", endpointHandlers.CancelPrefixMigration);

        // Editing a session; the template library.
        app.MapPost("/api/sessions/{name}/update", endpointHandlers.UpdatePlaylistAsync);
        app.MapPost("/api/sessions/{name}/phantom", endpointHandlers.SetPhantom);
        app.MapPost("/api/sessions/{name}/make-phantom", endpointHandlers.MakePhantom);
        app.MapPost("/api/sessions/{name}/alternative/take", endpointHandlers.TakeAlternativeAsync);
        app.MapPost("/api/sessions/{name}/alternative/drop", endpointHandlers.DropAlternativeAsync);
        app.MapPost("/api/sessions/{name}/lock", endpointHandlers.SetLock);
        app.MapGet("/api/sessions/{name}/settings", endpointHandlers.GetSessionSettings);
        app.MapPut("/api/sessions/{name}/settings", endpointHandlers.SaveSessionSettings);
        app.MapGet("/api/templates", endpointHandlers.ListTemplatesAsync);
        app.MapPost("/api/templates", endpointHandlers.CreateTemplateAsync);
        app.MapPut("/api/templates/{id:long}", endpointHandlers.UpdateTemplateAsync);
        app.MapDelete("/api/templates/{id:long}", endpointHandlers.DeleteTemplateAsync);

        // Creating a session from a playlist, a template or a CSV file; playing and revealing.
        app.MapPost("/api/playlist/resolve", routeHandlers.ResolvePlaylistAsync);
        app.MapPost("/api/templates/{id:long}/run", routeHandlers.RunTemplateAsync);
        app.MapPost("/api/sessions/run", routeHandlers.CreateAdHocSessionAsync);
        app.MapPost("/api/sessions/{id:long}/edit", routeHandlers.EditSessionAsync);
        app.MapPost("/api/tracks/{id:long}/attach", routeHandlers.AttachTrackAudioAsync);
        app.MapGet("/api/sessions/{name}/audio", routeHandlers.PlayAsync);
        app.MapPost("/api/sessions/{name}/prefix", routeHandlers.ChangePrefix);
        app.MapPost("/api/sessions/{name}/reveal", routeHandlers.RevealInFolder);
        app.MapGet("/api/queue", routeHandlers.GetQueue);
        app.MapPost("/api/sessions/from-csv/preview", routeHandlers.PreviewCsvAsync);
        app.MapPost("/api/sessions/from-csv", routeHandlers.ImportCsvAsync);

        // Bulk metadata and the Rekordbox export.
        app.MapPost("/api/sessions/{name}/metadata/queue", dashboardRoutes.QueueMetadata);
        app.MapPost("/api/sessions/{name}/metadata/bulk", dashboardRoutes.BulkPatchMetadata);
        app.MapPost("/api/sessions/{name}/dj-profile/bulk", dashboardRoutes.BulkApplyDjProfile);
        app.MapPost("/api/export/rekordbox/reveal", dashboardRoutes.RevealExportFolder);
        app.MapPost("/api/export/rekordbox/preview", exportRoutes.PreviewExportAsync);
        app.MapPost("/api/export/rekordbox/xml", exportRoutes.RegenerateXmlAsync);
        app.MapPost("/api/export/rekordbox", exportRoutes.ExportAsync);

        // Error reports, external links, re-download.
        app.MapPost("/api/errors/{id}/report/mail", handlers.OpenReportMail);
        app.MapPost("/api/errors/{id}/report/reveal", handlers.RevealReportFile);
        app.MapPost("/api/open-external", handlers.OpenExternalLink);
        app.MapPost("/api/sessions/{name}/redownload", handlers.RedownloadAsync);

        // The session pool and its aliases.
        app.MapGet("/api/sessions/{name}/pool", async (string name, CancellationToken ct) =>
        {
            using var db = OpenDb();
            var (_, pool, err) = await ResolveSeededPoolAsync(name, db, ct);
            if (err != null) return err;
            var tracks = catalog.GetSession(name)?.Tracks ?? Array.Empty<SessionTrack>();
            return Results.Ok(new
            {
                entries = await PoolAppend.EntriesAsync(db, pool!.Id, true, ct),
                states = sessionEntryStates(tracks),
                files = downloadedFiles(tracks),
            });
        });
        app.MapGet("/api/sessions/{name}/pool/entries", async (string name, bool? includeDisabled, CancellationToken ct) =>
        {
            using var db = OpenDb();
            var (_, pool, err) = await ResolveSeededPoolAsync(name, db, ct);
            return err ?? Results.Ok(await PoolAppend.EntriesAsync(db, pool!.Id, includeDisabled ?? false, ct));
        });
        app.MapPost("/api/sessions/{name}/pool/seed", async (string name, CancellationToken ct) =>
        {
            if (catalog.ResolveDirectory(name) is not { } directory)
                return Results.NotFound(new { error = ApiText.Pl("msg.api.unknown_session"), textCode = "unknown_session" });
            using var db = OpenDb();
            return Results.Ok(await PoolSeeder.EnsureSeededAsync(db, directory, ct: ct));
        });
        app.MapPost("/api/sessions/{name}/pool/import/preview", async (string name, EvdaVo.HydraTION.Web.PoolImportUpload body, CancellationToken ct) =>
        {
            var (parsed, refusal) = ParseCsvUpload(body.ContentBase64, body.Encoding, body.Separator, 5000, 5L * 1024 * 1024);
            if (refusal != null) return refusal;
            if (catalog.ResolveDirectory(name) is not { } directory)
                return Results.NotFound(new { error = ApiText.Pl("msg.api.unknown_session"), textCode = "unknown_session" });
            using var db = OpenDb();
            // Rows are added only to a pool seeded from a CSV; a refused file is shown with its refusal.
            if (await PoolAppend.CsvSessionAsync(db, PoolSeeder.FolderKeyOf(directory), ct) is not { } pool)
                return Results.NotFound(new { code = "pool_unavailable" });
            var classified = parsed!.Refused.HasValue
                ? new PoolAppend.Classified([], [], [], [], [])
                : await PoolAppend.ClassifyAsync(db, pool.Id, parsed, ct);
            return Results.Ok(new
            {
                preview = CsvReadJson(parsed, 5000, 5L * 1024 * 1024, classified.NewRows, classified.DuplicateLines),
                disabled = classified.DisabledLines,
            });
        });
        app.MapPost("/api/sessions/{name}/pool/import", async (string name, EvdaVo.HydraTION.Web.PoolImportUpload body, CancellationToken ct) =>
        {
            var (parsed, refusal) = ParseCsvUpload(body.ContentBase64, body.Encoding, body.Separator, 5000, 5L * 1024 * 1024);
            if (refusal != null) return refusal;
            if (parsed!.Refused is { } refused)
                return Results.BadRequest(new { code = CsvRefusalCode(refused), value = parsed.RefusedValue });
            if (catalog.ResolveDirectory(name) is not { } directory)
                return Results.NotFound(new { error = ApiText.Pl("msg.api.unknown_session"), textCode = "unknown_session" });
            var result = await PoolAppend.ImportAsync(OpenDb, PoolSeeder.FolderKeyOf(directory), parsed, body.RestoreDisabled, ct: ct);
            return result.Outcome switch
            {
                PoolAppend.Outcome.NotCsvSession => Results.NotFound(new { code = "pool_unavailable" }),
                PoolAppend.Outcome.NothingToAdd => Results.BadRequest(new { code = "nothing_to_add" }),
                _ => Results.Ok(new { added = result.Added, restored = result.Restored }),
            };
        });
        app.MapPost("/api/sessions/{name}/pool/entries", handlers.AddPoolEntryAsync);
        app.MapPost("/api/sessions/{name}/pool/entries/{id}/restore", handlers.RestorePoolEntryAsync);
        app.MapPost("/api/sessions/{name}/pool/entries/{id}/duplicate", handlers.DuplicatePoolEntryAsync);
        app.MapPost("/api/sessions/{name}/pool/entries/{id}/edit", (string name, long id, EvdaVo.HydraTION.Web.PoolEntryEdit body, CancellationToken ct) =>
            handlers.WriteUnderPoolHoldAsync(name, "edit", ct, (directory, key, hold, options) => EditPoolEntryAsync(name, id, body, key, hold, options, ct)));
        app.MapPost("/api/sessions/{name}/pool/entries/{id}/undo", (string name, long id, EvdaVo.HydraTION.Web.PoolEntryUndo body, CancellationToken ct) =>
            handlers.WriteUnderPoolHoldAsync(name, "undo", ct, (directory, key, hold, options) => UndoPoolEntryAsync(name, id, body, key, hold, options, ct)));
        app.MapPost("/api/sessions/{name}/pool/entries/{id}/disable", (string name, long id, CancellationToken ct) =>
            handlers.WriteUnderPoolHoldAsync(name, "disable", ct, (directory, key, hold, options) => DisablePoolEntryAsync(name, id, key, hold, options, ct)));
        app.MapPost("/api/sessions/{name}/definition", async (string name, EvdaVo.HydraTION.Web.TrackDefinitionEdit body, CancellationToken ct) =>
        {
            if (catalog.ResolveDirectory(name) is not { } directory)
                return Results.NotFound(new { error = ApiText.Pl("msg.api.unknown_session"), textCode = "unknown_session" });
            TrackDefinitions.Definition? found;
            using (var db = OpenDb())
                found = await TrackDefinitions.FindAsync(db, directory, body.SpotifyId, body.Title, body.Artist, ct);
            if (found?.EntryId is not { } id)
                return Results.NotFound(new { code = "definition_not_found" });
            var edit = new EvdaVo.HydraTION.Web.PoolEntryEdit(body.NewTitle, body.NewArtist, body.DurationSeconds, body.SetDuration);
            return await handlers.WriteUnderPoolHoldAsync(name, "definition", ct, (dir, key, hold, options) => EditPoolEntryAsync(name, id, edit, key, hold, options, ct));
        });
        app.MapGet("/api/sessions/{name}/pool/alias-prompts", handlers.ListAliasPromptsAsync);
        app.MapGet("/api/sessions/{name}/pool/aliases/options", handlers.GetAliasOptionsAsync);
        app.MapGet("/api/sessions/{name}/pool/entries/{id}/aliases", handlers.ListAliasesAsync);
        app.MapPost("/api/sessions/{name}/pool/entries/{id}/aliases", handlers.AddAliasAsync);
        app.MapPost("/api/sessions/{name}/pool/aliases/{aliasId}/edit", handlers.EditAliasAsync);
        app.MapPost("/api/sessions/{name}/pool/aliases/{aliasId}/enable", handlers.EnableAliasAsync);
        app.MapPost("/api/sessions/{name}/pool/aliases/{aliasId}/disable", handlers.DisableAliasAsync);
        app.MapPost("/api/sessions/{name}/pool/aliases/{aliasId}/delete", handlers.RemoveAliasAsync);
        app.MapPost("/api/sessions/{name}/pool/entries/{id}/alias-prompt/{action}", handlers.PromptAliasAsync);
        app.MapGet("/api/sessions/{name}/pool/export", handlers.ExportPoolCsvAsync);

        // The queue, its events, the error journal and the message to the creator.
        app.MapPost("/api/queue/playlist", handlers.StartPlaylistAsync);
        app.MapPost("/api/queue/{id}/cancel", handlers.CancelQueueItem);
        app.MapPost("/api/queue/{id}/top", handlers.MoveQueueItemToTop);
        app.MapPost("/api/queue/{id}/move", handlers.MoveQueueItem);
        app.MapPost("/api/queue/{id}/remove", handlers.RemoveQueueItem);
        app.MapPost("/api/queue/cancel-all", handlers.CancelAllQueueItems);
        app.MapPost("/api/queue/resume", handlers.ResumeQueue);
        app.MapPost("/api/queue/clear-finished", handlers.ClearFinishedQueueItems);
        app.MapPut("/api/queue/settings", handlers.UpdateQueueSettings);
        app.MapGet("/api/queue/events", handlers.StreamQueueEventsAsync);
        app.MapGet("/api/errors", handlers.GetErrorJournal);
        app.MapPost("/api/errors/{id}/user-input", handlers.SaveErrorUserInput);
        app.MapPost("/api/errors/{id}/dismiss", handlers.DismissError);
        app.MapPost("/api/errors/{id}/report", handlers.ReportErrorToAdminAsync);
        app.MapPost("/api/wiadomosc-do-tworcy", handlers.SubmitCreatorMessageAsync);

        // Started: the launcher and standard-input stop watches, the credential migration and the
        // banner. Stopped: the shutdown deadline and the journal.
        app.Lifetime.ApplicationStarted.Register(startLauncherWatch);
        app.Lifetime.ApplicationStarted.Register(startStdinStop);
        app.Lifetime.ApplicationStarted.Register(migrateCredentials);
        app.Lifetime.ApplicationStarted.Register(handlers.PrintStartupBanner);
        app.Lifetime.ApplicationStopped.Register(onServicesStopped);

        // Registered before RunAsync so the flag flips as soon as the host has started.
        app.Lifetime.ApplicationStarted.Register(markHostStarted);
        await app.RunAsync();
    }
    catch (Exception startupEx)
    {
        // The failure is printed to standard error (before the host started) and recorded in the
        // journal created before the try; the exit status becomes the process exit code.
        StartFailure.Handle(startupEx, hostStarted, startJournal, Console.Error, code => Environment.ExitCode = code);
        // A failure after the host started exits with a failure status too.
        if (hostStarted) Environment.ExitCode = 1;
    }
}
}