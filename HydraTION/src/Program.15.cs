/*
 * Sets up and runs a local web host. It hooks process-wide exception events into an error journal,
 * and it builds settings access, a metadata service from whichever credentials exist, a license
 * gate, a session catalog and a job queue. It then registers background services and a Host-header
 * filter before app.Run starts serving. Every settings read goes through AppSettings.Load under
 * one lock shared with SaveSettings, so closures handed to providers and schedulers read settings
 * when they run, not once at startup. The static helpers below shape JSON responses and normalize
 * user-supplied definitions and colors.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using EvdaVo.HydraTION.Cosine;
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.Dashboard.Licensing;
using EvdaVo.HydraTION.Dashboard.Services;
using EvdaVo.HydraTION.Metadata;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;

var errorJournal = ErrorJournal.OpenDefault();
AppDomain.CurrentDomain.UnhandledException += (_, e) =>
{
    // Only Exception instances are recorded; any other thrown object is ignored.
    if (e.ExceptionObject is Exception ex) errorJournal.Record(ex, "proces (wyjątek nieobsłużony)", kind: "wyjatek");
};
TaskScheduler.UnobservedTaskException += (_, e) =>
{
    // Exceptions the journal counts as peer noise are not recorded separately, and the exception
    // is marked observed in both cases.
    if (!errorJournal.CountPeerNoise(e.Exception))
        errorJournal.Record(e.Exception, "zadanie w tle bez oczekiwania", kind: "wyjatek");
    e.SetObserved();
};

var downloaderDbPath = DownloaderPaths.GetDefaultDbPath();

// Each call returns a new context on the same database path, already configured, and the caller
// owns it.
DownloaderDbContext OpenDb()
{
    var db = new DownloaderDbContext(downloaderDbPath);
    db.ConfigureConnection();
    return db;
}

var settingsLock = new object();
var repoRoot = RepoLocator.Find();

AppSettings LoadSettings()
{
    lock (settingsLock)
        return AppSettings.Load(repoRoot);
}

void SaveSettings(AppSettings settings)
{
    lock (settingsLock)
        settings.Save(repoRoot);
}

var credentialsStore = new CredentialsStore();
// Both lookups reload settings on every call; an unknown id gives null, and a null SetTimes list
// counts as empty.
var localAnalysis = new LocalAnalysisMetadataProvider(
    id => LoadSettings().DjingStyles.FirstOrDefault(d => d.Id == id)?.Name,
    id => (LoadSettings().SetTimes ?? new List<Definition>()).FirstOrDefault(d => d.Id == id)?.Name);

AnalyzerSettings CurrentAnalyzerSettings() => LoadSettings().Analyzer ?? AnalyzerSettings.Default();

// Keeps only ids that match a configured creation, dropping duplicates in first-seen order:
// ["a","x","a"] with known {a} gives ["a"]. Null stays null, so "not given" differs from an empty
// list.
List<string>? KnownCreationIds(List<string>? ids)
{
    if (ids is null) return null;
    var known = LoadSettings().Kreacje.Select(k => k.Id).ToHashSet();
    return ids.Where(known.Contains).Distinct().ToList();
}

// Providers are added in a fixed order: Spotify when credentials exist, MusicBrainz always,
// Discogs for a non-empty token, Beatport when set, and local analysis last.
MetadataService BuildMetadataService()
{
    var providers = new List<IMetadataProvider>();
    if (credentialsStore.Current is { } credentials)
        providers.Add(new SpotifyMetadataProvider(credentials.SpotifyClientId, credentials.SpotifyClientSecret));
    providers.Add(new MusicBrainzMetadataProvider());
    if (credentialsStore.DiscogsToken is { Length: > 0 } discogsToken)
        providers.Add(new DiscogsMetadataProvider(discogsToken));
    if (credentialsStore.Beatport is { } beatport)
        providers.Add(new BeatportMetadataProvider(beatport.Item1, beatport.Item2));
    providers.Add(localAnalysis);
    return new MetadataService(providers, LoadSettings().FieldPriorities);
}

// Lets at most two holders in at once.
var metadataGate = new SemaphoreSlim(2);

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
// Environment variables with this prefix become configuration keys with the prefix removed, so the
// prefixed urls variable feeds config["urls"] below.
config.AddEnvironmentVariables("MELDALIX_HYDRATION_");

string? ConfigValue(string key) => config[key];

var fdLimit = PosixFileDescriptors.ReadSoftHardLimit();
// If the descriptor limits cannot be read, both are stored as 0.
var searchTelemetryRef = new SearchTelemetry { LimitSoft = fdLimit?.soft ?? 0, LimitHard = fdLimit?.hard ?? 0 };
// While this is null, LogSearchWarning and LogSearchInfo do nothing.
ILogger? searchLog = null;
var peerGate = new PeerAdmissionGate();

int? LastKnownFd() => searchTelemetryRef?.LastKnownFd;

// Prefixes each line with a UTC timestamp to millisecond precision, in ISO 8601 form ending in Z.
void LogSearchWarning(string line) =>
    searchLog?.LogWarning("{Line}", $"at={DateTimeOffset.UtcNow:yyyy-MM-ddTHH:mm:ss.fffZ} {line}");

long PeerRejections() => peerGate.Rejected;

void LogSearchInfo(string line) => searchLog?.LogInformation("{Line}", line);

long PeerNoiseTotal() => errorJournal.PeerNoiseTotal;

long PeerNoiseTimeouts() => errorJournal.PeerNoiseTimeouts;

// Awaited before the app is built, so the gate exists before any service or endpoint uses it.
var license = await LicenseSetup.CreateAndGateAsync();
var licenseGate = license.Gate;

// Maps the unit name to an operation class and lets the license gate decide.
bool UnitAllowed(string unit) => licenseGate.Allow(OperationClassRegistry.ForUnit(unit));

var catalog = new SessionCatalog(repoRoot, OpenDb());

var playlistUpdater = new PlaylistUpdater(new SpotifyPlaylistFetcher());
var queue = new QueueHost(repoRoot: repoRoot,
    log: msg =>
    {
        // Only messages with these four prefixes reach stderr; this callback drops all others.
        if (msg.StartsWith("search") || msg.StartsWith("cosine") || msg.StartsWith("pula") || msg.StartsWith("dedupe"))
            Console.Error.WriteLine(msg);
    });

// The yt-dlp path is null when the Cosine section is missing.
MediaDownloader CreateMediaDownloader() => new(LoadSettings().Cosine?.YtDlpPath, null, null);

static HashSet<string> AllowedDashboardHosts(string? bindUrl)
{
    var set = new HashSet<string>(["localhost", "127.0.0.1", "[::1]"]);
    if (Uri.TryCreate(bindUrl, UriKind.Absolute, out var boundOrigin) && !string.IsNullOrWhiteSpace(boundOrigin.Host))
        set.Add(boundOrigin.Host);
    return set;
}

// A non-empty environment token wins. Otherwise 16 random bytes become 32 uppercase hex
// characters, new on each start.
var dashboardToken = Environment.GetEnvironmentVariable("MELDALIX_HYDRATION_DASHBOARD_TOKEN")
    is { Length: > 0 } fixedToken ? fixedToken : Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
var allowedDashboardHosts = AllowedDashboardHosts(config["urls"]);

var quarantineRoot = Path.Combine(Path.GetTempPath(), ".download.quarantine-root");
// The environment variable overrides the previewTranscodeCommand configuration key.
var setupScript = Environment.GetEnvironmentVariable("MELDALIX_HYDRATION_SETUP_SCRIPT") is { Length: > 0 } script
    ? script
    : config["previewTranscodeCommand"];

// Defaults to a sibling directory of the repository root.
var analysisRoot = Environment.GetEnvironmentVariable("MELDALIX_HYDRATION_ANALYSIS_ROOT") is { Length: > 0 } ar
    ? ar
    : Path.Combine(repoRoot, "..", "EvdaVo.Analyzer");
var analyzer = new MeldalixAnalyzer(new MeldalixAnalyzerOptions(analysisRoot));

builder.WebHost.ConfigureKestrel(k =>
{
    // Null turns off Kestrel's minimum data-rate checks, so slow long responses and uploads are
    // not aborted.
    k.Limits.MinResponseDataRate = null;
    k.Limits.MinRequestBodyDataRate = null;
});
builder.Services.ConfigureHttpJsonOptions(o =>
{
    o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
    o.SerializerOptions.Converters.Add(new JsonStringEnumConverter());
});
// With Ignore, a background service that throws does not stop the host.
builder.Services.Configure<HostOptions>(o => o.BackgroundServiceExceptionBehavior = BackgroundServiceExceptionBehavior.Ignore);
// The interval is passed as a delegate so each check reads the current setting.
builder.Services.AddHostedService(sp => new PlaylistCheckScheduler(
    catalog,
    playlistUpdater.UpdateAsync,
    queue.Log,
    () => LoadSettings().AutoCheckIntervalHours,
    sp.GetRequiredService<ILogger<PlaylistCheckScheduler>>(),
    null,
    errorJournal,
    UnitAllowed));
builder.Services.AddHostedService(sp => new LicenseRefreshService(
    license.Client, sp.GetRequiredService<ILogger<LicenseRefreshService>>(), errorJournal));

static string? AnalyzerToken() => Environment.GetEnvironmentVariable("MELDALIX_ANALYZER_TOKEN");

// Statuses are compared exactly, so "ok" would match neither helper.
static IEnumerable<string> ProvidersOk(IEnumerable<KeyValuePair<string, ProviderResult>> results) =>
    results.Where(p => p.Value.Status == "Ok").Select(p => p.Key);

static IEnumerable<string> ProvidersFailed(IEnumerable<KeyValuePair<string, ProviderResult>> results) =>
    results.Where(p => p.Value.Status == "Error").Select(p => p.Key + " (" + p.Value.Error + ")");

// Routes without method metadata are listed under "*", with one row per method. Rows are sorted
// ordinally by pattern, then by method.
static object ListEndpoints(EndpointDataSource endpoints) =>
    endpoints.Endpoints.OfType<RouteEndpoint>()
        .SelectMany(e => (e.Metadata.GetMetadata<IHttpMethodMetadata>()?.HttpMethods ?? ["*"])
            .Select(m => (method: m, pattern: e.RoutePattern.RawText)))
        .Select(x => (x.method, x.pattern, gate: OperationClassRegistry.ForEndpoint(x.method, x.pattern)))
        .Select(x => new { x.method, x.pattern, operationClass = x.gate.Item1.ToString(), registered = x.gate.Item2 })
        .OrderBy(x => x.pattern, StringComparer.Ordinal)
        .ThenBy(x => x.method, StringComparer.Ordinal)
        .ToList();

static bool IsKnownProvider(string p) => AppSettings.AllProviders.Contains(p);

static List<string> TrimmedNonEmpty(IEnumerable<string> items) =>
    items.Select(t => t.Trim()).Where(t => t.Length > 0).ToList();

// Drops nameless entries. A blank id gets the first 8 hex characters of a new GUID, and an invalid
// color becomes null through CanonicalHex.
static List<Definition> NormalizeDefinitions(IEnumerable<Definition> definitions) =>
    definitions.Where(d => !string.IsNullOrWhiteSpace(d.Name))
        .Select(d => d with
        {
            Id = string.IsNullOrWhiteSpace(d.Id) ? Guid.NewGuid().ToString("N").Substring(0, 8) : d.Id,
            Name = d.Name.Trim(),
            Description = d.Description?.Trim() ?? "",
            Color = CanonicalHex(d.Color),
        })
        .ToList();

// Same as NormalizeDefinitions but leaves Color untouched.
static List<Definition> NormalizeDefinitionsWithoutColor(IEnumerable<Definition> definitions) =>
    definitions.Where(d => !string.IsNullOrWhiteSpace(d.Name))
        .Select(d => d with
        {
            Id = string.IsNullOrWhiteSpace(d.Id) ? Guid.NewGuid().ToString("N").Substring(0, 8) : d.Id,
            Name = d.Name.Trim(),
            Description = d.Description?.Trim() ?? "",
        })
        .ToList();

static bool IsExportField(string f) => ExportSettings.AllFields.Contains(f);

static bool IsExportCommentPart(string f) => ExportSettings.AllCommentParts.Contains(f);

// Restarts only if the system can restart and the body does not say otherwise, since a missing
// body or flag means restart. Exit code 3 marks a restart, 0 a plain stop.
static IResult StopApplication(IHostApplicationLifetime lifetime, AppStopBody? body)
{
    var restart = SystemSnapshot.CanRestart && (body?.Restart ?? true);
    Environment.ExitCode = restart ? 3 : 0;
    lifetime.StopApplication();
    return Microsoft.AspNetCore.Http.Results.Ok(new { restart });
}

// Missing or wrongly typed parts fall back to empty lists or a null duration. An absent bands node
// is a default element, so every band comes back empty.
static object AnalysisFromJson(JsonElement analysis, bool cached, int peaksCount)
{
    var peaks = analysis.TryGetProperty("waveform_peaks", out var peaksNode) ? FloatArray(peaksNode) : new List<double>();
    var bands = analysis.TryGetProperty("waveform_bands", out var bandsNode) ? bandsNode : default;
    double? durationS = analysis.TryGetProperty("track", out var track) && track.ValueKind == JsonValueKind.Object
        && track.TryGetProperty("duration_s", out var dur) && dur.ValueKind == JsonValueKind.Number
        ? dur.GetDouble() : null;
    var warnings = analysis.TryGetProperty("warnings", out var wn) && wn.ValueKind == JsonValueKind.Array
        ? wn.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList()
        : new List<string>();
    return new
    {
        cached, peaksCount, peaks,
        bands = new { low = BandNode(bands, "low"), mid = BandNode(bands, "mid"), high = BandNode(bands, "high") },
        durationS, warnings,
    };
}

// A non-array gives an empty list, and non-number items are skipped. Values are rounded to three
// decimals, e.g. 0.12345 becomes 0.123.
static List<double> FloatArray(JsonElement node)
{
    var values = new List<double>();
    if (node.ValueKind != JsonValueKind.Array) return values;
    foreach (var item in node.EnumerateArray())
        if (item.ValueKind == JsonValueKind.Number) values.Add(Math.Round(item.GetDouble(), 3));
    return values;
}

static List<double> BandNode(JsonElement bands, string name) =>
    bands.ValueKind == JsonValueKind.Object && bands.TryGetProperty(name, out var band) ? FloatArray(band) : new();

// A null occurrence gives null fields with shown set to false.
static Dictionary<string, object?> ErrorEnvelope(ErrorOccurrence? o) => new Dictionary<string, object?>
{
    ["code"] = o?.Code, ["catalogTitle"] = o?.Title, ["shown"] = o?.Modal ?? false, ["errorId"] = o?.Id,
};

// Throws a JsonException if the stored text is not valid JSON.
static JsonElement JsonResult(string json) => JsonSerializer.Deserialize<JsonElement>(json);

static object TemplateResponse(EvdaVo.HydraTION.Data.SessionTemplateService.TemplateWithRunCount t) => new
{
    t.Template.Id, t.Template.Name, targetKind = t.Template.TargetKind,
    target = JsonResult(t.Template.Target), filters = JsonResult(t.Template.Filters),
    t.Template.CreatedAt, t.Template.UpdatedAt, runCount = t.RunCount,
};

static object SessionResponse(EvdaVo.HydraTION.Data.DownloadSession s) => new
{
    s.Id, s.TemplateId, s.StartedAt, s.BotVersion, filters = JsonResult(s.FiltersSnapshot),
    s.IndexSnapshotHash, s.DerivedFromSessionId, s.SessionDirectory,
};

static bool IsAppliance() =>
    OperatingSystem.IsMacOS() && SystemSnapshot.DetectEnvironment() == "aplikacja desktopowa";

// Accepts only #rrggbb and lowercases it: "#A1B2C3" gives "#a1b2c3", while "#ABC" gives null.
static string? CanonicalHex(string? c) =>
    c is not null && Regex.IsMatch(c, "^#[0-9a-fA-F]{6}$") ? c.ToLowerInvariant() : null;

// Blank input becomes null; anything else is trimmed.
static string? Text(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

// With no operator only the extension is returned; otherwise extension, operator and bit rate are
// joined with no separator.
static string RuleString(QualityRule r) => r.Operator.HasValue ? $"{r.Extension}{r.Operator}{r.BitRate}" : r.Extension;

var app = builder.Build();

// Mirrors the HTTP JSON options (camelCase, string enums) for serialization done by hand.
var webJson = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
webJson.Converters.Add(new JsonStringEnumConverter());

// The journal is marked stopped before disposal so the mark can still be written.
app.Lifetime.ApplicationStopped.Register(() =>
{
    errorJournal.MarkStopped();
    errorJournal.Dispose();
});

app.Use(async (ctx, next) =>
{
    // Host excludes the port. The set uses the default case-sensitive comparer, so "LOCALHOST" is
    // rejected with an empty 400 and the rest of the pipeline never runs.
    if (!allowedDashboardHosts.Contains(ctx.Request.Host.Host))
    {
        ctx.Response.StatusCode = 400;
        return;
    }
    await next();
});

// Blocks until the host shuts down.
app.Run();
