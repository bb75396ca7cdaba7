/*
 * Starts the dashboard. It first handles the one-shot command-line modes, then loads configuration
 * and applies command-line overrides, probes the external tools, and builds a Kestrel host that
 * serves the console page, its scripts and a JSON API over each session's track pool. Order
 * matters: culture and socket switches are set first, and the pool database and legacy queue
 * migration finish before the queue host starts. The queue, session catalog and console shell are
 * linked by events, so queue changes refresh the shell and new export sessions can start the
 * liked-tracks sync. Every live pool write runs under the queue's per-session pool hold. When the
 * host stops, the telemetry lock is closed and the queue is disposed.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.EntityFrameworkCore;
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.Dashboard.Services;
using EvdaVo.HydraTION.I18n;
using EvdaVo.HydraTION.Services;
using EvdaVo.License.Client;
using EvdaVo.License.Core;

// This AppContext switch makes .NET networking skip IPv6 for the whole process, so it is set
// before any socket, HTTP client or Kestrel listener exists.
AppContext.SetSwitch("System.Net.DisableIPv6", true);

// Runs before anything parses or formats numbers, dates or text, so config values, CSV durations
// and log output do not depend on the machine's locale.
SeedNeutralCultureTraps();

// The one-shot modes are matched anywhere in argv and checked before normal argument parsing, so
// any other arguments beside them are ignored rather than validated.
if (Array.IndexOf(args, "--spotify-auth") >= 0)
{
    return await SpotifyAuthChallenge.RunAsync(Config.Load());
}

if (Array.IndexOf(args, "--spotify-port") >= 0)
{
    return await SpotifyAuthChallenge.RunPortReportAsync();
}

// Any occurrence of this flag ends startup here. This call passes no argument, so the password
// comes from the environment variable or a hidden console prompt.
if (Array.IndexOf(args, "--generate-password-hash") >= 0)
{
    return RunGeneratePasswordHash() ? 0 : 1;
}

// Usage is printed to stderr and the process exits with 0, before any configuration is loaded.
if (Array.IndexOf(args, "-?") >= 0 || Array.IndexOf(args, "--help") >= 0 || Array.IndexOf(args, "-h") >= 0)
{
    PrintUsage();
    return 0;
}

// Arguments are parsed before configuration loads, so a bad flag fails fast with exit code 1 and
// the message on stderr.
if (!TryReadArgs(args, out DashboardArgs dashboardArgs, out string? argError))
{
    Console.Error.WriteLine(argError);
    return 1;
}

if (!Config.TryLoad(out Config config, out string? configError))
{
    Console.Error.WriteLine(configError);
    return 1;
}

// A valid --port overrides the configured port for this run only. Nothing is persisted here.
if (dashboardArgs.Port is { } port)
{
    config.Port = port;
}

// Library paths from argv are applied after the port override. When none are given, a previously
// used library may be restored, and that path only writes a notice.
if (!TryApplyLibrary(dashboardArgs.Paths, config, out string? pathError))
{
    Console.Error.WriteLine(pathError);
    return 1;
}

// --spotify can only switch LaunchSpotify on. Leaving the flag out never clears a value that came
// from the config.
if (dashboardArgs.LaunchSpotify)
{
    config.LaunchSpotify = true;
}

// Decides whether startup may continue without TLS. It refuses only when no secure transport is
// chosen and a password file is configured; otherwise at most a warning goes to stderr.
if (RefusePlaintextHttp(dashboardArgs.GeneratePasswordHash != null
        ? TransportSecurity.ForFlags(password: true, users: false)
        : TransportSecurity.Decide(dashboardArgs, config, out _),
    PasswordFile.IsConfigured(config),
    logWarning: Console.Error.WriteLine))
{
    return 1;
}

if (dashboardArgs.GeneratePasswordHash != null)
{
    return RunGeneratePasswordHash(dashboardArgs.GeneratePasswordHash) ? 0 : 1;
}

// One command runner is shared by the tool probes, the queue host and the search routes.
CommandRunner runner = new();
SpotifyAuth auth = new(config);
// The auth folder only needs to exist here. Whether the Spotify login actually works is judged
// separately from the credentials file.
bool hasAuth = Directory.Exists(config.AuthDir);
bool hasCredentials = !string.IsNullOrWhiteSpace(config.SoulseekUsername)
    && !string.IsNullOrWhiteSpace(config.SoulseekPassword);

// Spotify counts as logged in only when both the auth folder and its credentials file are present.
// The liked-tracks sync further down is built only in that case.
bool spotifyLoggedIn = hasAuth && auth.HasCredentialsFile();
bool spotdlReady = CommandRunner.Detect(runner, "spotdl", "--version");
bool slskdReady = CommandRunner.Detect(runner, "slskd", "--version");
// ffmpeg gets an explicit two-second probe timeout. spotdl and slskd use the runner's default
// timeout.
bool ffmpegReady = CommandRunner.Detect(runner, "ffmpeg", "-version", timeoutMs: 2_000);

// First run: no stored config and no configured auth - ask before the empty dashboard takes
// over. Non-interactive starts (private tests, service managers, piped stdin) skip the prompt
// so they can never block waiting on input.
if (FirstRunWizard.ShouldOffer(dashboardArgs, config, statPath: File.Exists, Console.IsInputRedirected))
{
    // Only a saved outcome changes startup. If the wizard is declined or saves nothing, the
    // already loaded config stays in use.
    FirstRunWizard.Outcome firstRun = FirstRunWizard.Offer(2, required => new ConsolePrompter().Ask(required));
    if (firstRun.Saved)
    {
        // Re-read so the rest of the startup uses exactly what was saved.
        Config.TryLoad(out config, out _);
        // Only hasAuth is refreshed after the re-read. Flags derived earlier, such as
        // spotifyLoggedIn and the tool probes, keep the values they had before the wizard ran.
        hasAuth = Directory.Exists(config.AuthDir);
    }
}

// --check prints a readiness report and exits with 0 without building the web host, so nothing
// binds a port and no background work starts.
if (dashboardArgs.CheckOnly)
{
    // spotdl is probed again through the resolved command, which may differ from the bare "spotdl"
    // name probed at startup. The report uses this second result.
    string spotdl = SpotdlResolver.Resolve(runner);
    bool spotdlHealth = CommandRunner.Detect(runner, spotdl, "--version");
    const string Ready = "ready";
    const string LoginNeeded = "login needed";
    const string Missing = "missing";

    string adbStatus = Missing;
    // The device list is read only when adb itself answers the version probe. Otherwise the status
    // stays "missing".
    if (CommandRunner.Detect(runner, "adb", "version"))
    {
        CommandResult devices = runner.Run("adb", "devices");
        // The first output line is the header and is skipped. A line counts only when it splits on
        // a tab into exactly two parts with the second equal to "device". For example
        // "emulator-5554\tdevice" gives ready, while "abc\tunauthorized" or only the header gives
        // "no device".
        adbStatus = devices.Output.Split('\n').Skip(1).Any(line => line.Trim().Split('\t') is [_, "device"])
            ? Ready
            : "no device";
    }

    Console.WriteLine($"spotdl module        {(spotdlHealth ? Ready : Missing)}");
    Console.WriteLine($"slskd binary         {(slskdReady ? Ready : Missing)}");
    Console.WriteLine($"ffmpeg binary        {(ffmpegReady ? Ready : Missing)}");
    Console.WriteLine($"Spotify OAuth        {(spotifyLoggedIn ? Ready : LoginNeeded)}");
    Console.WriteLine($"Soulseek credentials {(hasCredentials ? Ready : "not set")}");
    Console.WriteLine($"ADB sync device      {adbStatus}");
    Console.WriteLine($"Download library     {config.LibraryDirectory ?? "(not set - pass --library <path>)"}");
    Console.WriteLine($"Phone library        {config.PhoneMusicPath ?? "(not set)"}");
    // The port line shows the bind address only when NetworkExposure considers it exposed;
    // otherwise it reads "localhost only".
    Console.WriteLine($"Port                 {config.Port} ({(NetworkExposure.IsExposed(dashboardArgs.Bind) ? dashboardArgs.Bind : "localhost only")})");

    DownloaderStatus status = new(config.LibraryDirectory);
    // The library directory is forced non-null because TryApplyLibrary has already succeeded,
    // which means a library was applied or restored.
    IReadOnlyList<LibrarySession> sessions = new LibraryScanner(config.LibraryDirectory!).GetSessions();
    Console.WriteLine($"Sessions             {sessions.Count}");
    Console.WriteLine($"State                {status.ReadState().State}");
    return 0;
}

bool exposed = NetworkExposure.IsExposed(dashboardArgs.Bind);
// Secure transport counts as requested when the command line names a public origin or certificate,
// or any of the three TLS environment variables is set, even to an empty value.
bool secureTransport = TransportSecurity.IsEnabled(
    dashboardArgs,
    config,
    cliPresent: dashboardArgs.PublicOrigin is not null || dashboardArgs.Certificate is not null,
    envPresent: Environment.GetEnvironmentVariable(TransportSecurity.EnvUrl) is not null
        || Environment.GetEnvironmentVariable(TransportSecurity.EnvCertificate) is not null
        || Environment.GetEnvironmentVariable(TransportSecurity.EnvPassword) is not null,
    out _);

// The HTTPS token is recorded in the library's "ydl" subfolder rather than next to the app: the
// store lives under wherever the app was extracted, which a release re-extract wipes away.
HttpsToken.SourceFolder = System.IO.Directory.Exists(config.LibraryDirectory)
    ? System.IO.Path.Combine(config.LibraryDirectory!, PasswordFile.SubDir)
    : null;
// This single flag then chooses both the Kestrel listener layout and the scheme that the
// listening-address reporter prints.
bool https = TransportSecurity.ResolveHttps(secureTransport);
// The slim builder is used, and its default log providers are replaced by one single-line console
// logger.
var builder = WebApplication.CreateSlimBuilder(args);
builder.Logging.ClearProviders();
builder.Logging.AddSimpleConsole(options => options.SingleLine = true);
// Kestrel's bound-address line says 0.0.0.0/[::] for wildcard binds; no external client
// can reach those, so rewrite the log directly to the address a browser/phone would
// actually use.
builder.Logging.AddFilter("Microsoft.AspNetCore.Hosting.Diagnostics", LogLevel.None);
// The reporter is built from the host configuration and the https flag, so the address it logs
// follows the same scheme decision as the listeners.
builder.Services.AddHostedService(sp => new ListeningAddressReporter(
    builder.Configuration,
    sp.GetRequiredService<ILogger<ListeningAddressReporter>>(),
    https));
// kestrel.http3.after_feature_fix captures what actually happened while building
// the HTTP/3 listen options so failures are diagnosable from the daemon log
// instead of inferred from header metadata.
var kestrelFixDiagnostics = new KestrelHttp3AfterFeatureFixDiagnostics();
// QUIC needs explicit HTTPS endpoints; keep QUIC enabled for the diagnostic HTTPS path.
const string AltSvc = "h3=\":3130\"; ma=2592000";
if (https)
{
    // The certificate is loaded before ConfigureKestrel, so a missing or unreadable file stops
    // startup with an exception instead of failing later when a listener binds.
    X509Certificate2 serverCertificate = LoadServerCertificate(dashboardArgs, config);
    builder.WebHost.ConfigureKestrel(options =>
    {
        options.AddServerHeader = false;
        // Idle keep-alive connections are closed after two minutes on the HTTPS layout only. The
        // plain layout keeps Kestrel's default.
        options.Limits.KeepAliveTimeout = TimeSpan.FromMinutes(2);
        // In the HTTPS layout the configured port and the next port up both listen on every
        // interface, and only the second listener is given the certificate.
        options.ListenAnyIP(config.Port, listen => listen.Protocols = HttpProtocols.Http1AndHttp2AndHttp3);
        options.ListenAnyIP(config.Port + 1, listen =>
        {
            listen.Protocols = HttpProtocols.Http1AndHttp2AndHttp3;
            listen.UseHttps(serverCertificate);
        });
    });
}
else
{
    builder.WebHost.ConfigureKestrel(options =>
    {
        options.AddServerHeader = false;
        // In the plain layout there is a single listener on every interface at the configured
        // port, using Kestrel's default protocols.
        options.ListenAnyIP(config.Port);
    });
}
// The license client reads its report URL from this singleton, which is resolved once at startup
// from the environment override or the defaults.
builder.Services.AddSingleton(new LicenseClientOptions { ReportUrl = LicenseReporterUrl() });
var app = builder.Build();
MusicDownloader.InitRuntime();
// Bootstraps and shares the pool database before any background job or
// endpoint runs: each takes its own context from this one factory, so
// connections are pooled rather than opened per call, and a corrupt
// database self-heals here instead of failing mid-session.
await PoolDb.InitializeAsync(app.Services.GetRequiredService<IDbContextFactory<DownloaderDbContext>>());
// Moves queue files from older containers into their session folders once, before
// anything starts reading queue.json.
DownloadQueueRestore.MigrateLegacyQueues(
    config.LibraryDirectory,
    Path.Combine(config.LibraryRoot, "exports"),
    Path.Combine(config.LibraryRoot, "queues"),
    app.Logger.LogWarning);
// The Spotify downloader is built from the finished app's configuration.
var spotifyDownloader = new SpotifyDownloader(app.Configuration);
// Writes two debug records, one for the base Kestrel phase and one for the diagnostics phase. Each
// phase name maps to a stage label, and any unknown name would be logged as its own label.
foreach (string phase in new[] { "kestrel.http3", KestrelHttp3AfterFeatureFixDiagnostics.Phase })
{
    app.Logger.LogDebug(
        "Kestrel HTTP/3 diagnostics: phase={Phase} stage={Stage} decision={Decision} details={Details}",
        phase,
        phase switch
        {
            KestrelHttp3AfterFeatureFixDiagnostics.Phase => "kestrel.http3.after_feature_fix",
            "kestrel.http3" => "base:ConfigureKestrel",
            _ => phase
        },
        https ? "configured" : "skipped",
        phase == KestrelHttp3AfterFeatureFixDiagnostics.Phase
            ? (object)new
            {
                // Only the diagnostics phase includes the hit count and the last protocols and
                // endpoint. Both records carry the https and secure-transport flags, the HTTP/3
                // support setting and the OS version.
                hits = kestrelFixDiagnostics.Hits,
                lastEffectiveProtocols = kestrelFixDiagnostics.LastEffectiveProtocols,
                lastEffectiveEndpoint = kestrelFixDiagnostics.LastEffectiveEndpoint,
                https,
                secureTransport,
                http3Support = builder.Configuration["DOTNET_HTTP3_SUPPORT"],
                os = Environment.OSVersion.VersionString
            }
            : new { https, secureTransport, http3Support = builder.Configuration["DOTNET_HTTP3_SUPPORT"], os = Environment.OSVersion.VersionString });
}

// Registered before any endpoint, so every response, including errors and static files, gets these
// headers. They are set before next() runs, while the response headers can still be changed.
app.Use(async (context, next) =>
{
    context.Response.Headers["X-Content-Type-Options"] = "nosniff";
    context.Response.Headers["Referrer-Policy"] = "same-origin";
    // Append is used instead of assignment, so an Alt-Svc value set elsewhere is kept and this one
    // is added beside it.
    context.Response.Headers.Append("Alt-Svc", AltSvc);
    await next();
});
// The liked-tracks sync exists only when Spotify credentials were found at startup. Every later
// use checks for null, and ClientId is assumed set in that case.
SpotifyLikedSessionSync? likedSync = spotifyLoggedIn
    ? new SpotifyLikedSessionSync(
        config.LibraryDirectory,
        config.LibraryRoot,
        auth.ClientId!,
        auth.CredentialsDir,
        RuntimeStores.SpotifyCatalogCacheOrNull(),
        RuntimeStores.PoolSeedOptionsOrNull(),
        BackgroundJobs.Register)
    : null;
// The export recorder is wired only when the liked sync exists. The last argument maps a session
// name to its entry store, adding the session to the runtime store when it is not yet known.
var queue = new QueueHost(
    runner,
    config.LibraryDirectory,
    config.LibraryRoot,
    exportRecorder: likedSync is null ? null : likedSync.EnqueueSync,
    session => RuntimeStores.Entries(RuntimeStores.Sessions().FindOrAddById(session)));
// Background work starts before the catalog and shell are created. Its first change events can
// therefore fire before the shell handler below is attached.
queue.StartBackgroundWork();
var catalog = new SessionCatalog(config.LibraryDirectory!);
// The shared cache wraps the same catalog instance that the endpoints query.
catalog.SharedCache = new SessionCatalogCache(catalog);
var shell = new ConsoleShell(config.LibraryDirectory!, queue, catalog);
// Any queue change, from background work or an endpoint, pushes a refresh to the console shell.
queue.Changed += () => shell.Notify();

catalog.SessionCreated += directory =>
{
    // A new session folder starts the liked sync only when its folder name matches a recorded
    // export session key. Other new sessions are ignored here.
    if (likedSync != null && RuntimeStores.FindExportBySessionKey(Path.GetFileName(directory)!) is not null)
    {
        likedSync.OnSessionCreated();
    }
};

if (likedSync != null)
{
    // Pool catalog changes start a sync only when the liked sync exists. The subscription is
    // static and lasts for the process lifetime.
    EvdaVo.HydraTION.Data.PoolSeeder.CatalogChanged += likedSync.EnqueueSync;
}
// When PublicDirectory is not configured, the fallback path is relative and so resolves against
// the process's current working directory.
string publicUser = config.PublicDirectory ?? Path.Combine("EvdaVo.HydraTION-Dashboard", "public");
FileResponses filesFor(string folder) => new(Path.Combine(publicUser, folder));
FileResponses branding = filesFor("branding");
FileResponses js = filesFor("js");

// Resolves a session name to its folder and its seeded pool. On an unknown name or a missing pool
// the other tuple fields are forced null, so callers must check Error before using them. Unknown
// names give 404 with a text code; a folder without a pool gives 404 with code pool_unavailable.
async Task<(string Directory, PoolSession Pool, IResult? Error)> OpenSessionPoolAsync(
    DownloaderDbContext db,
    string name,
    CancellationToken ct)
{
    string? directory = catalog.ResolveDirectory(name);
    if (directory is null)
    {
        return (null!, null!, Results.NotFound(new { error = ApiText.Pl("msg.api.unknown_session"), textCode = "unknown_session" }));
    }

    PoolSession? pool = await PoolAppend.CsvSessionAsync(db, PoolSeeder.FolderKeyOf(directory), ct);
    return pool is null
        ? (directory, null!, Results.NotFound(new { code = "pool_unavailable" }))
        : (directory, pool, null);
}

// Persist a freshly generated license client key when none is configured yet.
try
{
    // Resolves the effective client key first. Both callbacks given to Prepare hand back that same
    // key, so any generated server key is derived from the value resolved here.
    string effectiveKey = LicenseHostDefaults.ResolveClientKey().Item1;
    // Runs only when the config has no client key yet. Once a key is persisted, later starts skip
    // this block entirely.
    if (config.LicenseClientKey is null
            && LicenseHostDefaults.Prepare(
                (_, _) => (effectiveKey, null),
                () => (effectiveKey, null),
                config.LicenseClientKey).ServerKey is { } generated)
    {
        config.LicenseClientKey = generated;
        // A warning is logged only when TryPersist reports success and also returns a message. The
        // key assigned above stays in memory for this run either way.
        if (config.TryPersist(out string? persistError) && persistError is not null)
        {
            app.Logger.LogWarning("{Message}", persistError);
        }
    }
}
catch (Exception ex)
{
    // Any failure while generating or persisting the key is logged and startup continues, because
    // the key is resolved again just below.
    app.Logger.LogWarning(ex, "license client key self-heal skipped for config {ConfigPath}", Config.ConfigPath);
}

string licenseClientKey = LicenseHostDefaults.ResolveClientKey().Item1;
// The route token is either the result of the upstream exchange or the raw key as UTF-8 bytes,
// depending on what the key resolves to. The same bytes go to all three route groups mapped next.
byte[] proxyTokenBytes = LicenseHostRoute.UpstreamTokenIsExchanged(licenseClientKey)
    ? LicenseHostRoute.ExchangeToken(licenseClientKey)
    : Encoding.UTF8.GetBytes(licenseClientKey);

// The license host, YouTube session and search routes are mapped before the fixed asset and API
// routes below.
new LicenseHostRoute(app).Map(BackgroundJobs.Register, proxyTokenBytes);
new YoutubeSessionRoute(app).Map(likedSync, shell, proxyTokenBytes);

new DashboardSearchRoutes(
    new DashboardSearchContext(queue, config, runner),
    LibraryFlow.LibraryFlowFor(config, runner))
    .MapEndpoints(app, proxyTokenBytes);

app.MapGet("/branding/favicon.ico", async (CancellationToken ct) => await branding.File("favicon.ico", ct));
app.MapGet("/branding/wordmark-horizontal.png", async (CancellationToken ct) => await branding.File("wordmark-horizontal.png", ct));
app.MapGet("/branding/wordmark-stacked.png", async (CancellationToken ct) => await branding.File("wordmark-stacked.png", ct));
// Each icon name comes from this fixed list. Because a foreach variable is fresh for every
// iteration, each lambda serves its own file.
foreach (string icon in new[] { "favicon-light-16.png", "favicon-dark-16.png", "favicon-light-32.png", "favicon-dark-32.png" })
{
    app.MapGet("/branding/" + icon, async (CancellationToken ct) => await branding.File(icon, ct));
}

// Every script is mapped by an exact path to a file of the same name, so no part of a request path
// is ever used to build a file name.
app.MapGet("/js/console-i18n.js", async (CancellationToken ct) => await js.File("console-i18n.js", ct));
app.MapGet("/js/playlist-library-view.js", async (CancellationToken ct) => await js.File("playlist-library-view.js", ct));
app.MapGet("/js/youtube-session.js", async (CancellationToken ct) => await js.File("youtube-session.js", ct));
app.MapGet("/js/youtube-playlist.js", async (CancellationToken ct) => await js.File("youtube-playlist.js", ct));
app.MapGet("/js/multi-platform-tracks.js", async (CancellationToken ct) => await js.File("multi-platform-tracks.js", ct));
app.MapGet("/js/cookie-consent.js", async (CancellationToken ct) => await js.File("cookie-consent.js", ct));
app.MapGet("/js/console-dashboard.js", async (CancellationToken ct) => await js.File("console-dashboard.js", ct));
app.MapGet("/js/app-i18n.js", async (CancellationToken ct) => await js.File("app-i18n.js", ct));
app.MapGet("/js/library-state-copy.js", async (CancellationToken ct) => await js.File("library-state-copy.js", ct));
app.MapGet("/js/library-combo.js", async (CancellationToken ct) => await js.File("library-combo.js", ct));
app.MapGet("/js/lib-filter.js", async (CancellationToken ct) => await js.File("lib-filter.js", ct));
app.MapGet("/js/lib-listing.js", async (CancellationToken ct) => await js.File("lib-listing.js", ct));
app.MapGet("/js/lib-play.js", async (CancellationToken ct) => await js.File("lib-play.js", ct));
app.MapGet("/js/lib-state.js", async (CancellationToken ct) => await js.File("lib-state.js", ct));
app.MapGet("/js/session-catalog-read-model.js", async (CancellationToken ct) => await js.File("session-catalog-read-model.js", ct));
app.MapGet("/js/download-section-view.js", async (CancellationToken ct) => await js.File("download-section-view.js", ct));
app.MapGet("/js/downloads-dropdown-view.js", async (CancellationToken ct) => await js.File("downloads-dropdown-view.js", ct));
app.MapGet("/js/app-preferences.js", async (CancellationToken ct) => await js.File("app-preferences.js", ct));
app.MapGet("/js/bulk-download.js", async (CancellationToken ct) => await js.File("bulk-download.js", ct));
app.MapGet("/js/pool-entry-edit.js", async (CancellationToken ct) => await js.File("pool-entry-edit.js", ct));
app.MapGet("/js/player.js", async (CancellationToken ct) => await js.File("player.js", ct));
app.MapGet("/js/cmd.js", async (CancellationToken ct) => await js.File("cmd.js", ct));
app.MapGet("/js/search-cache.js", async (CancellationToken ct) => await js.File("search-cache.js", ct));
app.MapGet("/js/source-candidates.js", async (CancellationToken ct) => await js.File("source-candidates.js", ct));
app.MapGet("/js/search-download.js", async (CancellationToken ct) => await js.File("search-download.js", ct));
app.MapGet("/js/single-track.js", async (CancellationToken ct) => await js.File("single-track.js", ct));
app.MapGet("/js/playlist-actions.js", async (CancellationToken ct) => await js.File("playlist-actions.js", ct));
app.MapGet("/js/system.js", async (CancellationToken ct) => await js.File("system.js", ct));
app.MapGet("/js/hydration-markers.js", async (CancellationToken ct) => await js.File("hydration-markers.js", ct));

// Lists the catalog's sessions with their folder name, display label and track count.
app.MapGet("/api/sessions", () => Results.Ok(catalog.GetSessions().Select(item => new
{
    name = item.Directory,
    label = item.Label,
    tracks = item.TrackCount
})));

// Returns one session's tracks with flags for the UI. The session's index.csv is read again on
// every request, so downloads finished since the last call are reflected without any cache.
app.MapGet("/api/sessions/{name}", IResult (string name) =>
{
    SessionDetail? detail = catalog.GetSession(name);
    if (detail is null)
    {
        return Results.NotFound(new { error = ApiText.Pl("msg.api.unknown_session"), textCode = "unknown_session" });
    }

    // Download state is matched by track id and also by artist and title, using the index in the
    // session folder.
    var downloadedIndex = new DownloadIndexService(Path.Combine(detail.Directory, "index.csv")).ReadDownloaded();
    return Results.Ok(new
    {
        name = detail.Summary.Directory,
        label = detail.Summary.Label,
        folderArtwork = detail.FolderArtwork is not null
            ? $"/api/sessions/{Uri.EscapeDataString(detail.Summary.Directory)}/files/{Uri.EscapeDataString(detail.FolderArtwork)}"
            : null,
        tracks = detail.Tracks.Select(track =>
        {
            // canPlay follows only the download index. canRemove is also true for tracks that have
            // an exported path.
            bool downloaded = downloadedIndex.IsDownloaded(track.TrackId, track.Artist, track.Title);
            bool exported = track.ExportedPath != null;
            return new
            {
                trackId = track.TrackId,
                spotifyId = track.SpotifyId,
                zebedeeId = track.ZebedeeId,
                title = track.Title,
                artist = track.Artist,
                album = track.Album,
                durationSeconds = track.DurationSeconds,
                cover = track.FileName is not null
                    ? $"/api/sessions/{Uri.EscapeDataString(detail.Summary.Directory)}/files/{Uri.EscapeDataString(track.FileName)}"
                    : null,
                canRemove = downloaded || exported || track.ExportedPath != null,
                canPlay = downloaded
            };
        })
    });
});

// Lists the pool entries of one session. The disabled query parameter defaults to false, which
// selects the enabled entries. Each entry is joined with the catalog files, the live queue, the
// download index, the transfer-failure keys and the success shares before the response is built.
app.MapGet("/api/sessions/{name}/pool", async Task<IResult> (string name, bool? disabled, CancellationToken ct) =>
{
    using DownloaderDbContext db = OpenPoolDb();
    (string? directory, PoolSession? pool, IResult? error) = await OpenSessionPoolAsync(db, name, ct);
    if (error is not null)
    {
        return error;
    }

    IReadOnlyList<PoolEntry> entries = await PoolAppend.EntriesAsync(db, pool!.Id, disabled ?? false, ct);
    SessionDetail? detail = catalog.GetSession(name);
    // Maps a track id to the file of its first catalog row. When several rows share an id, the
    // first one wins.
    Dictionary<string, string> byName = (detail?.Tracks ?? Array.Empty<SessionTrack>())
        .GroupBy(row => row.TrackId)
        .ToDictionary(group => group.Key, group => group.First().FileName!);
    // A Spotify id counts as queued when any of its queue items is in the Queued state. Items with
    // other states, or without a Spotify id, are skipped.
    Dictionary<string, bool> inQueue = queue.Snapshot().Items
        .Where(item => item.SpotifyId is not null)
        .GroupBy(item => item.SpotifyId!)
        .ToDictionary(group => group.Key, group => group.Any(item => item.State == QueueItemState.Queued));
    // Same shape as the cover lookup, but built only from rows that have a file, so a play link
    // never points at a row without one.
    Dictionary<string, string> fileByName = (detail?.Tracks ?? Array.Empty<SessionTrack>())
        .Where(track => track.FileName is not null)
        .GroupBy(track => track.TrackId)
        .ToDictionary(group => group.Key, group => group.First().FileName!);
    DownloadedIndex downloadedIndex = new DownloadIndexService(Path.Combine(directory!, "index.csv")).ReadDownloaded();
    HashSet<string> transferFailed = await PoolTransferStates.ActiveKeysAsync(db, pool!.Id, ct);
    IReadOnlyDictionary<string, SuccessShare> shares =
        await SuccessShares.ForPoolAsync(db, pool.Id, successSharePercentMinN, ct);
    return Results.Ok(new
    {
        label = detail?.Summary.Label ?? name,
        fileName = PoolImport.CsvFileNameForDisplay(pool.SeededFrom),
        entries = entries.Select(entry =>
        {
            // The stored id bytes are turned into the string form used as the key in every lookup
            // above.
            string spotifyId = PoolByteCoder.SpotifyIdString(entry.SpotifyId);
            bool downloaded = downloadedIndex.IsDownloaded(spotifyId, entry.Artist, entry.Title);
            bool queued = inQueue.TryGetValue(spotifyId, out bool queuedState) && queuedState;
            // Checked only when the entry is neither downloaded nor queued, so the queue's retry
            // state is looked up just for entries that might otherwise count as failed.
            bool waitingTransfer = !downloaded && !queued
                && queue.IsWaitingForTransferRetry(spotifyId, entry.Artist, entry.Title);
            // An entry counts as failed only when seeding verified it and it is not downloaded,
            // not queued and not waiting for a transfer retry. For example, a verified entry with
            // no index row and no queue item is failed, and the same entry is not failed once it
            // is queued.
            return new
            {
                id = entry.Id,
                artist = entry.Artist,
                title = entry.Title,
                durationSeconds = entry.DurationSeconds > 0 ? entry.DurationSeconds : (int?)null,
                disabled = entry.Disabled,
                queued,
                failed = entry.SeededVerified && !downloaded && !queued && !waitingTransfer,
                transferFailed = transferFailed.Contains(Keys.TrackKey(spotifyId, entry.Artist, entry.Title)),
                downloaded,
                cover = byName.TryGetValue(spotifyId, out string? file)
                    ? $"/api/sessions/{Uri.EscapeDataString(name)}/files/{Uri.EscapeDataString(file)}"
                    : null,
                play = fileByName.TryGetValue(spotifyId, out string? mediaFile) && downloaded
                    ? $"/api/sessions/{Uri.EscapeDataString(name)}/files/{Uri.EscapeDataString(mediaFile)}"
                    : null,
                successSharePercent = shares.TryGetValue(
                    Keys.TrackKey(spotifyId, entry.Artist, entry.Title), out SuccessShare share)
                        ? share.Percent
                        : (int?)null,
                successShareRate = share.SearchCount > 0
                    ? share.ResultCount + "/" + share.SearchCount
                    : null,
                link = PoolLink.ForEntryLeft(entry.Source, spotifyId, entry.ZebedeePlayId)
            };
        })
    });
});

// Seeds the session's pool from its folder and reports whether it was already seeded and how many
// rows were inserted. The folder must still exist on disk.
app.MapPost("/api/sessions/{name}/pool:seed", async Task<IResult> (string name, CancellationToken ct) =>
{
    string? directory = catalog.ResolveDirectory(name);
    if (directory is null || !Directory.Exists(directory))
    {
        return Results.NotFound(new { error = ApiText.Pl("msg.api.unknown_session"), textCode = "unknown_session" });
    }

    try
    {
        using DownloaderDbContext db = OpenPoolDb();
        // The ten-minute minimum retry is passed straight to the seeder.
        PoolSeeder.Result result = await PoolSeeder.EnsureSeededAsync(db, directory, ct: ct, minRetryMinutes: 10);
        return result.Outcome == PoolSeeder.Outcome.Unavailable
            ? Results.NotFound(new { code = "pool_unavailable" })
            : Results.Ok(new { seeded = true, alreadySeeded = result.Outcome == PoolSeeder.Outcome.AlreadySeeded, inserted = result.Inserted });
    }
    catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
    {
        app.Logger.LogWarning(ex, "pool seed failed for session {Session}", name);
        return Results.Json(new { code = "seed_failed" }, statusCode: StatusCodes.Status500InternalServerError);
    }
});

// Dry run of an append: parse and classify only, writes nothing.
app.MapPost("/api/sessions/{name}/pool:import", async Task<IResult> (string name, PoolImportUpload body, CancellationToken ct) =>
{
    (PoolCsv.Parsed parsed, IResult? parseError) = ParseUploadedCsv(body.ContentBase64, body.Encoding, body.Separator, 500, 2_097_152);
    if (parseError is not null)
    {
        return parseError;
    }

    using DownloaderDbContext db = OpenPoolDb();
    (_, PoolSession? pool, IResult? sessionError) = await OpenSessionPoolAsync(db, name, ct);
    if (sessionError is not null)
    {
        return sessionError;
    }

    // A refused parse still returns a preview with empty classification lists, so the client can
    // show the refusal reason instead of receiving an error status.
    var classified = parsed.Refused.HasValue
        ? new PoolAppend.Classified([], [], [], [], [])
        : await PoolAppend.ClassifyAsync(db, pool!.Id, parsed, ct);
    return Results.Ok(new
    {
        preview = ImportPreview(parsed, 500, 2_097_152, classified.NewRows, classified.DuplicateLines),
        disabled = classified.DisabledLines.Count
    });
});

// Parses the upload with the same limits as the preview and writes the new rows. It rejects a
// refused parse with 400, carrying the refusal code and the offending value.
app.MapPost("/api/sessions/{name}/pool:import:commit", async Task<IResult> (string name, PoolImportUpload body, CancellationToken ct) =>
{
    (PoolCsv.Parsed parsed, IResult? parseError) = ParseUploadedCsv(body.ContentBase64, body.Encoding, body.Separator, 500, 2_097_152);
    if (parseError is not null)
    {
        return parseError;
    }

    if (parsed.Refused is { } refusal)
    {
        return Results.BadRequest(new { code = ImportRefusalCode(refusal), value = parsed.RefusedValue });
    }

    string? directory = catalog.ResolveDirectory(name);
    if (directory is null)
    {
        return Results.NotFound(new { error = ApiText.Pl("msg.api.unknown_session"), textCode = "unknown_session" });
    }

    PoolAppend.Result result;
    try
    {
        // The import gets the context factory instead of a context, so it opens its own contexts
        // for the write.
        result = await PoolAppend.ImportAsync(
            OpenPoolDb,
            PoolSeeder.FolderKeyOf(directory),
            parsed,
            body.RestoreDisabled,
            ct: ct);
    }
    catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
    {
        app.Logger.LogWarning(ex, "pool import failed for session {Session}", name);
        // A failed import reports nothingSaved, which the UI uses to keep the upload available for
        // another try.
        return Results.Json(new { code = "import_failed", nothingSaved = true }, statusCode: StatusCodes.Status500InternalServerError);
    }

    // A pool that was never seeded gives 404 pool_unavailable. Nothing to add gives 400
    // nothing_to_add. Any other outcome reports the added and restored counts.
    return result.Outcome switch
    {
        PoolAppend.Outcome.NoSeededPool => Results.NotFound(new { code = "pool_unavailable" }),
        PoolAppend.Outcome.NothingProcessed => Results.BadRequest(new { code = "nothing_to_add" }),
        _ => Results.Ok(new { added = result.Added, restored = result.Restored })
    };
});

// Edits a track that is found by Spotify id, title and artist instead of a pool row id. The
// duration is checked before anything is opened.
app.MapPost("/api/sessions/{name}/pool/definition:edit", async Task<IResult> (
    string name,
    TrackDefinitionEdit body,
    CancellationToken ct) =>
{
    if (!DurationFits(body.DurationSeconds))
    {
        return Results.BadRequest(new { code = "invalid_duration" });
    }

    string? directory = catalog.ResolveDirectory(name);
    if (directory is null || !Directory.Exists(directory))
    {
        return Results.NotFound(new { error = ApiText.Pl("msg.api.unknown_session"), textCode = "unknown_session" });
    }

    try
    {
        using DownloaderDbContext db = OpenPoolDb();
        TrackDefinitions.Definition? found =
            await TrackDefinitions.FindAsync(db, directory, body.SpotifyId, body.Title, body.Artist, ct);
        if (found is null)
        {
            return Results.NotFound(new { code = "entry_not_found" });
        }

        TrackDefinitions.Definition definition = found.Value;
        // When the requested values change nothing, the endpoint answers changed=false without
        // seeding the pool or taking the pool hold.
        if (!definition.Changes(
                body.NewTitle,
                body.NewArtist,
                OptionalUint(body.DurationSeconds),
                body.SetDuration))
        {
            return Results.Ok(new { changed = false });
        }

        // Seeding happens only for a real change. A definition can exist before its pool row, and
        // the lookup is repeated afterwards to find the row id.
        PoolSeeder.Result seeded = await PoolSeeder.EnsureSeededAsync(db, directory, ct: ct, minRetryMinutes: 10);
        if (seeded.Outcome == PoolSeeder.Outcome.Unavailable)
        {
            return Results.NotFound(new { code = "pool_unavailable" });
        }

        // The second lookup must return an entry id. A definition that still has no pool row after
        // seeding ends with 404 entry_not_found.
        found = await TrackDefinitions.FindAsync(db, directory, body.SpotifyId, body.Title, body.Artist, ct);
        if (found?.EntryId is not { } entryId)
        {
            return Results.NotFound(new { code = "entry_not_found" });
        }

        // From here the edit follows the same pool-hold path as a direct edit by row id.
        return await EntryEditAsync(name, entryId, new PoolEntryEdit(
            body.NewTitle, body.NewArtist, body.DurationSeconds, body.SetDuration), ct);
    }
    catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
    {
        app.Logger.LogWarning(ex, "definition edit failed for session {Session}", name);
        return Results.Json(new { code = "pool_write_failed", nothingSaved = true }, statusCode: StatusCodes.Status500InternalServerError);
    }
});

// Edits one track's own definition - artist / title, and optionally the pinned duration.
app.MapPost("/api/sessions/{name}/pool/entries/{id:long}:edit", (string name, long id, PoolEntryEdit body, CancellationToken ct) =>
        DurationFits(body.DurationSeconds)
            ? EntryEditAsync(name, id, body, ct)
            : Task.FromResult<IResult>(Results.BadRequest(new { code = "invalid_duration" })));

// Entries that still have a file in the session folder.
PoolEdit.EntryState HasFileState(string name)
{
    List<SessionTrack> withFile = (catalog.GetSession(name)?.Tracks ?? Array.Empty<SessionTrack>())
        .Where(track => track.FileName != null)
        .ToList();
    return new PoolEdit.EntryState(entry => withFile.Any(track => TrackMatchesEntry(track, entry)));
}

// Entries that were exported without a file, or are recorded as downloaded in the session index.
PoolEdit.EntryState ExportedOrDownloadedState(string name)
{
    List<SessionTrack> exported = (catalog.GetSession(name)?.Tracks ?? Array.Empty<SessionTrack>())
        .Where(track => track.FileName == null && track.ExportedPath != null)
        .ToList();
    string? directory = catalog.ResolveDirectory(name);
    return new PoolEdit.EntryState(entry => exported.Any(track => TrackMatchesEntry(track, entry))
        || directory != null
            && new DownloadIndexService(Path.Combine(directory, "index.csv")).ReadDownloaded()
                .IsDownloaded(entry.SpotifyId, entry.Artist, entry.Title));
}

// The one place a live pool edit happens: the write runs while the queue holds the session's pool.
async Task<IResult> WriteUnderPoolHoldAsync(
    string name, string operation, CancellationToken ct,
    Func<string, string, DownloadQueueEngine.PoolHold, Func<Action<PoolEntry, PoolEdit.Snapshot>, PoolEdit.WriteOptions>, Task<IResult>> write)
{
    string directory;
    using (DownloaderDbContext probe = OpenPoolDb())
    {
        (string? dir, _, IResult? openError) = await OpenSessionPoolAsync(probe, name, ct);
        if (openError is not null)
        {
            return openError;
        }

        directory = dir!;
    }

    // Collects every WriteOptions object the write creates. The catch block uses it to tell
    // whether any write got as far as being indexed.
    List<PoolEdit.WriteOptions> issued = [];
    try
    {
        // The write runs inside the queue's hold on this session's pool. It receives the
        // directory, the name, the hold, and a factory that records each set of write options it
        // creates.
        return await queue.WithPoolHoldAsync(directory, hold => write(directory, name, hold, onEntry =>
        {
            PoolEdit.WriteOptions writeOptions = new(onEntry);
            issued.Add(writeOptions);
            return writeOptions;
        }));
    }
    catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
    {
        // Once a write was issued the UI still refreshes instead of treating the edit as never saved.
        app.Logger.LogWarning(ex, "pool {Operation} failed for session {Session}", operation, name);
        // If any issued write set WriteIndexed, the endpoint answers changed with refresh, because
        // part of the edit may already be stored. Otherwise it answers 500 with nothingSaved.
        return issued.Any(placed => placed.WriteIndexed is not null)
            ? Results.Ok(new { changed = true, refresh = true })
            : Results.Json(new { code = "pool_write_failed", nothingSaved = true }, statusCode: StatusCodes.Status500InternalServerError);
    }
}

// Applies an artist, title or duration edit to one pool row under the hold. It opens its own
// contexts through OpenPoolDb, uses the hold's lock chain key, and asks for a definition install
// for this row.
Task<IResult> EntryEditAsync(string name, long id, PoolEntryEdit body, CancellationToken ct) =>
    WriteUnderPoolHoldAsync(name, "edit", ct, (directory, _, hold, options) =>
        PoolEdit.ApplyAsync(
            OpenPoolDb,
            directory,
            id,
            body.NewArtist,
            body.NewTitle,
            OptionalUint(body.DurationSeconds),
            body.SetDuration,
            UseSplitKeyFiles: true,
            lockChainKey: hold.LockChainKey,
            http: RuntimeStores.HttpClientOrNull(),
            options: options(PoolEdit.DefinitionInstall(id))));

// Restores a pool row to the state the client loaded before the edit.
app.MapPost("/api/sessions/{name}/pool/entries/{id:long}:undo", (string name, long id, PoolEntryUndo body, CancellationToken ct) =>
        body.Previous is null || body.Current is null
            ? Task.FromResult<IResult>(Results.BadRequest(new { code = "not_allowed" }))
            : WriteUnderPoolHoldAsync(name, "undo", ct, (directory, _, hold, options) =>
                PoolEdit.ApplyUndoAsync(
                    OpenPoolDb,
                    directory,
                    id,
                    body.Previous!,
                    body.Current!,
                    lockChainKey: hold.LockChainKey,
                    http: RuntimeStores.HttpClientOrNull(),
                    options: options(string.Equals(body.Previous!.Artist, body.Current!.Artist, StringComparison.Ordinal)
                        && string.Equals(body.Previous.Title, body.Current.Title, StringComparison.Ordinal)
                            ? null : PoolEdit.DefinitionInstall(id)))));

// Disables a pool track.
app.MapPost("/api/sessions/{name}/pool/entries/{id:long}:disable", (string name, long id, CancellationToken ct) =>
        WriteUnderPoolHoldAsync(name, "disable", ct, (directory, _, hold, options) =>
            PoolEdit.ApplyDisableAsync(
                OpenPoolDb,
                directory,
                id,
                lockChainKey: hold.LockChainKey,
                http: RuntimeStores.HttpClientOrNull(),
                options: options(null))));

// Toggle switch for the "both" search scope: flipping it off puts whatever already sits in the
// youtube.ogg slot back in the Zebedee slot, so the queue arbiter's freeze guard cannot
// dead-end a download sitting there in YouTube shape.
async Task<IResult> ApplySearchScopeAsync(bool fillYouTubeSecondarySlots)
{
    using DownloaderDbContext db = OpenPoolDb();
    if (!fillYouTubeSecondarySlots)
    {
        await FilePlacement.EvictSecondarySlotsAsync(db);
    }

    queue.FillYouTubeSecondarySlots = fillYouTubeSecondarySlots;
    return Results.NoContent();
}

// Turning the wider scope on needs either the slskd or the Zebedee backend, otherwise it answers
// 409. Turning it off is always allowed.
app.MapPost("/api/settings:search-scope", () =>
    !config.IsSlskdInstalled && !config.IsZebedeeInstalled
        ? Task.FromResult<IResult>(Results.Json(new { error = "no_search_backend" }, statusCode: StatusCodes.Status409Conflict))
        : ApplySearchScopeAsync(true));

app.MapPost("/api/settings:search-scope-off", () => ApplySearchScopeAsync(false));

// The same policy is sent with both HTML pages. It allows only same-origin scripts, styles and
// connections, plus blob and data media, and blocks framing and plugins.
var pageCsp = "default-src 'self' blob: data:; media-src 'self' blob:; img-src 'self' blob: data:; style-src 'self' 'unsafe-inline'; script-src 'self' 'unsafe-inline'; connect-src 'self'; font-src 'self' data:; object-src 'none'; base-uri 'none'; frame-ancestors 'none'";
// Both pages are read once at startup and kept as bytes. Changes to the HTML files need a restart
// to show.
var page = await branding.Stream("console.html");
byte[] htmlBody = Encoding.UTF8.GetBytes(await new StreamReader(page, leaveOpen: true).ReadToEndAsync());
byte[] htmlBof = Encoding.UTF8.GetBytes(await new StreamReader(await branding.Stream("bof.html"), leaveOpen: true).ReadToEndAsync());
// The console page is marked no-store, so each load fetches the copy held in memory here instead
// of a browser cache.
app.MapGet("/console", (HttpContext context, CancellationToken ct) =>
{
    context.Response.Headers.CacheControl = "no-store";
    context.Response.Headers["Content-Security-Policy"] = pageCsp;
    return Results.Bytes(htmlBody, "text/html; charset=utf-8");
});

app.MapGet("/bof/console-host", (HttpContext context) =>
{
    context.Response.Headers.CacheControl = "no-store";
    context.Response.Headers["Content-Security-Policy"] = pageCsp;
    return Results.Bytes(htmlBof, "text/html; charset=utf-8");
});

string configPath = Config.ConfigPath;
// The telemetry lock file sits beside the config file and is held until the host stops.
var telemetryLock = LockFile.Create(configPath + ".telemetry");
// The shell's own work starts whether or not a console is attached. Only the prompt loop below
// depends on stdin.
shell.Start();
// The interactive command box only attaches to a real console: a detached daemon
// would spin on a permanently-closed stdin otherwise.
if (!Console.IsInputRedirected)
{
    shell.StartPromptLoop();
}

string configuredDir = config.LibraryDirectory ?? string.Empty;
// Takes the first file found anywhere under the library, only for the debug line below. The whole
// tree is searched only until one file is found.
string? librarySample = System.IO.Directory.Exists(configuredDir)
    ? System.IO.Directory.EnumerateFiles(configuredDir, "*", System.IO.SearchOption.AllDirectories)
        .FirstOrDefault()
    : null;
// Logs whether the sample path is fully qualified, so a relative library setting shows up in the
// debug log.
app.Logger.LogDebug(
    "download library config={Dir} exists={Exists} sampleAbsolute={SampleAbsolute} sample={Sample}",
    configuredDir,
    System.IO.Directory.Exists(configuredDir),
    librarySample is not null && System.IO.Path.IsPathFullyQualified(librarySample),
    librarySample ?? "<none>");
// Blocks until the host shuts down. The lines after it run only during shutdown.
app.Run($"http://{dashboardArgs.Bind}:{config.Port}");
// The lock is closed before the queue is disposed, and both happen only after the web host has
// fully stopped.
ConfigLock.Close(telemetryLock);
await queue.DisposeAsync();
return 0;

// Resolves the certificate path from the arguments and config, and loads it as PEM with an
// optional passphrase from the arguments. It is only called when HTTPS was chosen, which is where
// a path is expected.
static X509Certificate2 LoadServerCertificate(DashboardArgs dashboardArgs, Config config)
{
    string? certificatePath = TransportSecurity.ResolveCertificate(dashboardArgs, config, out _);
    Debug.Assert(certificatePath is not null);
    // A missing file throws, which ends startup with the path in the message.
    if (!File.Exists(certificatePath))
    {
        throw new InvalidOperationException($"Configured certificate file not found: {certificatePath}.");
    }

    string? passphrase = TransportSecurity.ResolvePassword(dashboardArgs);
    return PemCertificate.Load(certificatePath, passphrase);
}

// Prints the hash of a dashboard password and a sample launch line. It returns false, for an exit
// code of 1, when the password cannot be written as a quoted TOML literal.
static bool RunGeneratePasswordHash(string? argPass = null)
{
    // An explicit argument wins over the environment variable. Both lines fall back to the same
    // variable, so pass and arg hold the same value here.
    string? arg = argPass ?? Environment.GetEnvironmentVariable(TransportSecurity.EnvPassword);
    string? pass = arg ?? Environment.GetEnvironmentVariable(TransportSecurity.EnvPassword);
    if (arg is not null)
    {
        WriteWarning("WARNING: --generate-password-hash received the password via argv/env; prefer the MUSICDOWNLOADER_PASSWORD env var to keep it out of `ps`.");
    }

    // The prompt appears only when no non-blank password was found and stdin is a real console, so
    // scripted runs never block here.
    if (string.IsNullOrWhiteSpace(pass) && !Console.IsInputRedirected)
    {
        Console.Error.Write("Set dashboard password: ");
        pass = string.Concat(ConsoleModule.ReadHiddenLine().TakeWhile(static c => c is >= '\u0020' or '\t'));
    }

    // The literal check runs before hashing, so a password that cannot be quoted is reported
    // through PasswordFile.Describe and no hash is printed.
    QuotedToml.LiteralStatus quoteStatus = QuotedToml.TryLiteral(pass, out string literal);
    if (quoteStatus != QuotedToml.LiteralStatus.Ok)
    {
        Console.Error.WriteLine(PasswordFile.Describe(quoteStatus));
        return false;
    }

    string hash = PasswordHasher.HashPassword(pass);
    Console.WriteLine(hash);
    Console.WriteLine();
    Console.WriteLine("Store this value in musicdownloader:password, then launch:");
    string exe = Process.GetCurrentProcess().MainModule?.FileName ?? "dotnet "
        + Environment.ProcessPath ?? (Environment.GetCommandLineArgs().FirstOrDefault() ?? "dashboard");
    // The sample command quotes the TOML literal form of the password rather than the raw text.
    Console.WriteLine($"  {exe} EvdaVo.HydraTION-Dashboard.dll --password \"{literal}\"");
    Console.WriteLine("or set env var " + TransportSecurity.EnvPassword + " accordingly.");
    return true;
}

// Returns true, meaning refuse to start, only when secure transport is off and a password is
// configured. In every other case it returns false, at most after warnings.
static bool RefusePlaintextHttp(bool secureTransportEnabled, bool passwordConfigured, Action<string>? logWarning)
{
    if (secureTransportEnabled)
    {
        return false;
    }

    // The diagnostics line is written for both plaintext outcomes and records whether startup is
    // refused or only warned about.
    logWarning?.Invoke(KestrelHttp3PlaintextPolicy.FormatDiagnosticsLine(new
    {
        phase = KestrelHttp3AfterFeatureFixDiagnostics.Phase,
        decision = passwordConfigured ? "refuse-plaintext-http-with-auth" : "warn-cleartext-http-no-auth",
        secureTransportEnabled,
        passwordConfigured
    }));
    // When an auth gate (password) is configured, an unencrypted loopback bind would
    // put H2/H3 login + session-cookie traffic on the wire in cleartext. Refuse and
    // point at the launcher's TLS environment instead of serving it silently.
    if (passwordConfigured)
    {
        Console.Error.WriteLine(
            "Refusing to serve HTTP/3 in plaintext while the dashboard password gate is configured. "
            + $"Set {TransportSecurity.EnvStart}=1 together with {TransportSecurity.EnvUrl} and {TransportSecurity.EnvCertificate} (and {TransportSecurity.EnvPassword} if the certificate needs it), "
            + "or configure an HTTPS public origin.");
        return true;
    }

    // Without a password gate plaintext is allowed, and only the warning reaches the caller's
    // logger.
    logWarning?.Invoke(
        "Serving HTTP/3 without TLS: no password gate is configured, so requests travel unencrypted. "
        + $"Set {TransportSecurity.EnvStart}=1 with {TransportSecurity.EnvUrl} and {TransportSecurity.EnvCertificate} (and configure a dashboard password) for encrypted HTTP/3 at /hydration.");
    return false;
}

// Reads argv in one pass. Options that take a value consume the next argument, bare tokens become
// library paths, and any other token starting with '-' is an error. On failure dashboardArgs is
// default and error holds the message.
static bool TryReadArgs(string[] args, out DashboardArgs dashboardArgs, out string? error)
{
    var paths = new List<string>();
    bool launchSpotify = false;
    bool checkOnly = false;
    // MUSICDOWNLOADER_BIND is the launcher-level opt-in: set it to "*" before launching the
    // Dashboard to expose it on every interface; a raw LAN IP works too. Explicit --bind
    // still wins over it.
    string bind = Environment.GetEnvironmentVariable("MUSICDOWNLOADER_BIND") is { Length: > 0 } envBind
        ? envBind
        : NetworkExposure.LocalhostBind;
    int? port = null;
    string? publicOrigin = null;
    string? certificate = null;
    string? generatePasswordHash = null;
    bool? start = null;
    for (int i = 0; i < args.Length; i++)
    {
        string option = args[i];
        switch (option)
        {
            // Help flags are accepted here only so they are not rejected as unknown, since they
            // have already been handled before parsing.
            case "--help" or "-h" or "-?":
                break;
            case "--spotify":
                launchSpotify = true;
                break;
            case "--check" or "--dry-run":
                checkOnly = true;
                break;
            case "--generate-password-hash":
                if (i + 1 >= args.Length)
                {
                    error = "Missing value for --generate-password-hash.";
                    dashboardArgs = default;
                    return false;
                }

                // The value after the flag is taken as-is, even when it looks like another option.
                generatePasswordHash = args[++i];
                break;
            case "--library":
                if (i + 1 >= args.Length)
                {
                    error = $"Missing value for {option}.";
                    dashboardArgs = default;
                    return false;
                }

                // --library may repeat, and every value is appended in order along with any bare
                // path arguments.
                paths.Add(args[++i]);
                break;
            case "--bind":
                if (i + 1 >= args.Length)
                {
                    error = $"Missing value for {option}. Use --bind {NetworkExposure.ExposeBind} (all interfaces) or a specific address; omit it entirely for {NetworkExposure.LocalhostBind} (default).";
                    dashboardArgs = default;
                    return false;
                }

                string candidate = args[++i];
                // The value is replaced by its canonical form, so later exposure checks compare
                // normalised addresses.
                if (!NetworkExposure.TryParseBind(candidate, out string? canonicalBind))
                {
                    error = $"{option} value '{candidate}' is not a valid IPv4 or IPv6 address (wildcard accepted as IPv4 {NetworkExposure.ExposeBind}).";
                    dashboardArgs = default;
                    return false;
                }

                bind = canonicalBind!;
                break;
            case "--port":
                // ushort parsing rejects negative numbers, non-decimal text and values above
                // 65535, and zero is rejected separately. For example "--port 70000" and "--port
                // 0" both fail.
                if (i + 1 >= args.Length
                    || !ushort.TryParse(args[++i], out ushort parsedPort)
                    || parsedPort == 0)
                {
                    error = "--port needs a decimal TCP port between 1 and 65535.";
                    dashboardArgs = default;
                    return false;
                }

                port = parsedPort;
                break;
            case "--public-origin":
                // The value is consumed only when one exists, because || stops after the bounds
                // check. A blank value is then rejected.
                if (i + 1 >= args.Length || string.IsNullOrWhiteSpace(args[++i]))
                {
                    error = "--public-origin needs an https URL.";
                    dashboardArgs = default;
                    return false;
                }

                // Only the success of the parse matters here. The original string is stored, not a
                // parsed form.
                if (!TransportSecurity.TryParsePublicOrigin(args[i], out _, out _))
                {
                    error = "--public-origin must be an https URL with a host (optional port and path). Use loopback bind when the public URL is plain http.";
                    dashboardArgs = default;
                    return false;
                }

                publicOrigin = args[i];
                break;
            case "--cert":
                if (i + 1 >= args.Length || string.IsNullOrWhiteSpace(args[++i]))
                {
                    error = "--cert needs a PEM certificate path.";
                    dashboardArgs = default;
                    return false;
                }

                certificate = args[i];
                break;
            case "--http":
                // --http and --https set one tri-state value, and the last one given wins. Null
                // means neither was given.
                start = false;
                break;
            case "--https":
                start = true;
                break;
            default:
                // Only tokens starting with '-' are treated as options, so a path without a
                // leading dash is always taken as a library path.
                if (option.StartsWith("-", StringComparison.Ordinal))
                {
                    error = $"Unknown option '{option}'. Use --help for usage.";
                    dashboardArgs = default;
                    return false;
                }

                paths.Add(option);
                break;
        }
    }

    // Paths keep their command-line order, and Port stays null when --port was not given, so the
    // config value is kept.
    dashboardArgs = new DashboardArgs(paths, bind, port, publicOrigin, certificate, start, launchSpotify, checkOnly, generatePasswordHash);
    error = null;
    return true;
}

// Usage text goes to stderr and mentions the TLS environment variables through the same
// TransportSecurity constants the checks use, so the names shown match the ones read.
static void PrintUsage()
{
    Console.Error.WriteLine("Usage:");
    Console.Error.WriteLine("  dotnet run --project EvdaVo.HydraTION.Dashboard -- [--library <dir>]... [--port <port>] [--bind <address>]");
    Console.Error.WriteLine("  dotnet run --project EvdaVo.HydraTION.Dashboard -- --spotify [--library <dir>]... [--port <port>] [--bind <address>]");
    Console.Error.WriteLine("  dotnet run --project EvdaVo.HydraTION.Dashboard -- --check [--library <dir>]... [--port <port>] [--bind <address>]");
    Console.Error.WriteLine("  dotnet run --project EvdaVo.HydraTION.Dashboard -- --spotify-auth   # complete Spotify OAuth outside the Dashboard");
    Console.Error.WriteLine("  dotnet run --project EvdaVo.HydraTION.Dashboard -- --spotify-port   # report the active/auto Spotify OAuth callback port");
    Console.Error.WriteLine(
        "  dotnet run --project EvdaVo.HydraTION.Dashboard -- --generate-password-hash [--password <plain>]   # stores in " + PasswordFile.FileName + " (or "
        + TransportSecurity.EnvPassword
        + "), not config.toml");
    Console.Error.WriteLine("  " + TransportSecurity.EnvStart + "=1   # HTTPS on the config port and h3 on port+1 (certificate is required)");
    Console.Error.WriteLine("  --https   # force HTTPS (skip prompt), --http           # force HTTP (skip prompt)");
    Console.Error.WriteLine("              Enables HTTPS on the config port and HTTP/3 at /hydration on port+1 (Alt-Svc)");
    Console.Error.WriteLine("  --bind "
        + NetworkExposure.ExposeBind
        + "   # listen on all interfaces (same as "
        + NetworkExposure.ExposeBind
        + ")");
    Console.Error.WriteLine("  --bind "
        + NetworkExposure.LocalhostBind
        + "   # default: localhost only. A raw LAN IP (e.g. --bind 192.168.1.5) also works for tailnet/LAN; "
        + NetworkExposure.ExposeBind
        + " covers every address.");
    Console.Error.WriteLine("  --public-origin <url>   (optional; default http://localhost:PORT).");
    Console.Error.WriteLine("              Startup log shows exposure/HTTPS (same lines as legacy HttpListener), then Listening a http://host:port/");
    Console.Error.WriteLine($"              Not exposed: --check shows \"{NetworkExposure.LocalhostBind} (localhost only)\". Exposed: \"{NetworkExposure.ExposeBind}\" or a LAN IP with the listening line printed below.");
    Console.Error.WriteLine("              A startup warning means the network opened, not that the path is firewall-proofed.");
    Console.Error.WriteLine("              Warning: shared credentials, no auth. Each request logs \"POST /api/... from <ip>\".");
    Console.Error.WriteLine();
    Console.Error.WriteLine("If musicdownloader: values are empty or missing:");
    Console.Error.WriteLine("  dotnet user-secrets set \"musicdownloader:library_directory\" \"<dir>\"");
    Console.Error.WriteLine("  dotnet user-secrets set \"musicdownloader:spotify_client_id\" \"<id>\"");
    Console.Error.WriteLine("  dotnet user-secrets set \"musicdownloader:spotify_client_secret\" \"<secret>\"");
}

// Uses the product version of the running executable without any "+metadata" suffix. For example
// "1.4.2+abc123" gives "1.4.2", and an empty version or no process path gives "unversioned".
static string AppVersion()
{
    string? fileVersion = Environment.ProcessPath is { } path
        ? FileVersionInfo.GetVersionInfo(path).ProductVersion
        : null;
    return fileVersion?.Split('+')[0] is { Length: > 0 } version ? version : "unversioned";
}

// The reporter's base URL: the MUSICDOWNLOADER_LICENSE_REPORT_URL override, else the
// effective report URL of the license host defaults.
static string LicenseReporterUrl()
{
    string? explicitUrl = Environment.GetEnvironmentVariable("MUSICDOWNLOADER_LICENSE_REPORT_URL");
    // An override that is empty or only whitespace counts as unset.
    return string.IsNullOrWhiteSpace(explicitUrl) ? LicenseHostDefaults.EffectiveReportUrl : explicitUrl;
}

// Turns the library outcome into the caller's bool and error. A restored library counts as success
// and only prints a notice.
static bool TryApplyLibrary(IReadOnlyList<string> paths, Config config, out string? error)
{
    switch (LibraryRecovery.Apply(paths, config))
    {
        case LibraryRecovery.Outcome.Applied:
            error = null;
            return true;
        case LibraryRecovery.Outcome.RestoredLastUsed:
            // Stderr, not the error-return path: --check must report a real verdict on a
            // fresh checkout, not bail out before evaluating anything.
            Console.Error.WriteLine(
                $"No library configured - restored the last used one: {config.LibraryDirectory}");
            error = null;
            return true;
        // Any other outcome fails startup with a message that lists the ways to set a library.
        default:
            error = "No library configured. Pass --library <dir>, start the app once "
                    + "(the Dashboard binary has a double-click file picker), or set "
                    + "musicdownloader:library_directory in user-secrets.";
            return false;
    }
}

// Sets the invariant culture on the current thread and as the process default for both formatting
// and UI text. Numbers, dates and casing then behave the same on every machine, for example a
// decimal point instead of a comma.
static void SeedNeutralCultureTraps()
{
    Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
    Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
    CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
    CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
}
