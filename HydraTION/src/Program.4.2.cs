/*
 * Runs a local dashboard web API that reads Spotify playlists, stores reusable session templates
 * and session snapshots in a database, and hands playlist downloads to a background queue. One
 * quarantine directory is shared by the database, the session catalog and the queue, and every
 * handler opens its own database context through Db(). A playlist run resolves its tracks first,
 * saves a session row, enqueues the download and then writes the queue's session directory back
 * onto that row. The snapshot endpoint later finds the row through that directory. Templates are
 * kept as JSON strings and rebuilt into a TemplateBody before they run, so template runs and
 * one-off runs share one path.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using EvdaVo.HydraTION.Dashboard.Infrastructure;
using EvdaVo.HydraTION.Dashboard.Services;
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;

var builder = WebApplication.CreateBuilder(args);
// The app listens on the loopback address only, so only processes on the same machine can reach
// it.
builder.WebHost.UseUrls("http://127.0.0.1:5180");
builder.Logging.ClearProviders();
builder.Logging.AddSimpleConsole(options => options.TimestampFormat = "HH:mm:ss ");

// The PathPrefix setting defaults to "Downloads" and is resolved against the current directory; a
// fully qualified setting is used as given.
var quarantineRoot = Path.GetFullPath(builder.Configuration["PathPrefix"] ?? "Downloads",
    Directory.GetCurrentDirectory());

var credentialsStore = new CredentialsStore();
var catalog = new SessionCatalog(quarantineRoot);
// The queue, catalog and database all work from the same root, and the queue is started before the
// app is built, so it is running before any endpoint is served.
var queue = new QueueHost(quarantineRoot, credentialsStore, catalog);
await queue.StartAsync();
var transcoder = new PreviewTranscoder();

// The Web defaults give camelCase names and case-insensitive reading; filters are saved with these
// options and read back with the same defaults in RunFromStemplateAsync.
var webJson = new JsonSerializerOptions(JsonSerializerDefaults.Web);

var app = builder.Build();

// Each call returns a new context that the caller disposes, so tracked entities never outlive one
// handler.
DownloaderDbContext Db() => DownloaderDbContext.CreateForQuarantine(quarantineRoot);

// A non-null error always comes with an empty list; an occurrence is set only when the Spotify
// calls throw, and any kind other than "playlist" or "selection" yields an error naming that kind.
async Task<(List<SelectionItem> Items, string? error, ErrorOccurrence? occurrence)> ResolveTargetAsync(
    string targetKind, JsonElement target, CancellationToken ct)
{
    if (targetKind == "playlist")
    {
        var playlistUrl = target.TryGetProperty("playlistUrl", out var u) ? u.GetString() : null;
        if (string.IsNullOrWhiteSpace(playlistUrl)) return ([], "Podaj link do playlisty Spotify.", null);
        var creds = credentialsStore.Current;
        if (creds is null) return ([], "Brak danych Spotify — uzupełnij Ustawienia.", null);
        try
        {
            // A new service is created with the stored client id and secret on every call; any
            // exception, cancellation included, becomes an error built from the innermost
            // exception's message plus a catalogued occurrence.
            var service = await SpotifyPlaylistService.CreateAsync(creds.SpotifyClientId, creds.SpotifyClientSecret, ct);
            var tracks = await service.GetTracksAsync(playlistUrl, ct);
            // Each track becomes an item with no first value, its title, its artists joined by ",
            // " (for example ["A","B"] gives "A, B") and its Spotify id.
            return (tracks.Select(t => new SelectionItem(null, t.Title, string.Join(", ", t.Artists), t.SpotifyId)).ToList(), null, null);
        }
        catch (Exception ex)
        {
            var msg = ex.GetBaseException().Message;
            return ([], msg, ErrorCatalog.FromException(ex));
        }
    }

    if (targetKind == "selection")
    {
        if (!target.TryGetProperty("items", out var itemsEl) || itemsEl.ValueKind != JsonValueKind.Array)
            return ([], "Zaznacz przynajmniej jedną pozycję.", null);
        // A JSON null array falls back to an empty list, so a missing, null or empty array all
        // give the same "select at least one" error.
        var items = JsonSerializer.Deserialize<List<SelectionItem>>(itemsEl.GetRawText(),
            new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? [];
        return items.Count == 0 ? ([], "Zaznacz przynajmniej jedną pozycję.", null) : (items, null, null);
    }

    return ([], $"Nieznany tryb targetu: '{targetKind}'.", null);
}

async Task<IResult> ListSTemplatesAsync(CancellationToken ct)
{
    using var db = Db();
    var templates = await SessionTemplateService.ListAsync(db, ct);
    return Results.Ok(templates.Select(DashboardMappings.ToDto));
}

async Task<IResult> SaveStemplateAsync(TemplateBody body, CancellationToken ct)
{
    if (string.IsNullOrWhiteSpace(body.Name)) return Results.BadRequest(new { error = "Nazwa jest wymagana do zapisu jako szablon." });
    using var db = Db();
    // A target property that is absent from the request is stored as null, while the filters are
    // always serialized with the Web options.
    var t = await SessionTemplateService.CreateAsync(db, body.Name.Trim(), body.TargetKind,
        body.Target.ValueKind == JsonValueKind.Undefined ? null : JsonSerializer.Serialize(body.Target), JsonSerializer.Serialize(body.Filters, webJson), ct);
    // A newly created template cannot have any runs yet, so it is reported with a run count of 0.
    return Results.Ok(DashboardMappings.ToDto(new SessionTemplateService.TemplateWithRunCount(t, 0)));
}

async Task<IResult> UpdateStemplateAsync(long id, TemplateBody body, CancellationToken ct)
{
    if (string.IsNullOrWhiteSpace(body.Name)) return Results.BadRequest(new { error = "Nazwa jest wymagana." });
    using var db = Db();
    var t = await SessionTemplateService.UpdateAsync(db, id, body.Name.Trim(), body.TargetKind,
        body.Target.ValueKind == JsonValueKind.Undefined ? null : JsonSerializer.Serialize(body.Target), JsonSerializer.Serialize(body.Filters, webJson), ct);
    if (t is null) return Results.NotFound(new { error = "Nie ma takiego szablonu." });
    // The run count is the number of download sessions that reference this template id.
    var runCount = await db.DownloadSessions.CountAsync(s => s.TemplateId == id, ct);
    return Results.Ok(DashboardMappings.ToDto(new SessionTemplateService.TemplateWithRunCount(t, runCount)));
}

async Task<IResult> DeleteStemplateAsync(long id, CancellationToken ct)
{
    using var db = Db();
    return await SessionTemplateService.DeleteAsync(db, id, ct) ? Results.Ok() : Results.NotFound(new { error = "Nie ma takiego szablonu." });
}

async Task<IResult> ResolvePlaylistAsync(PlaylistResolveBody body, CancellationToken ct)
{
    // The URL is wrapped in a JsonElement so that preview resolution goes through the same code as
    // a real run.
    var (items, error, occurrence) = await ResolveTargetAsync("playlist",
        JsonSerializer.SerializeToElement(new { playlistUrl = body.PlaylistUrl }), ct);
    // When there is no occurrence, the error code, title and id are null and modal is false.
    return error is null ? Results.Ok(items) : Results.BadRequest(new { error, errorCode = occurrence?.Code,
        errorTitle = occurrence?.Title, modal = occurrence?.Modal ?? false, errorId = occurrence?.Id });
}

async Task<IResult> RunFromTypedTargetAsync(long? templateId, TemplateBody body, CancellationToken ct)
{
    using var db = Db();
    var (items, error, occurrence) = await ResolveTargetAsync(body.TargetKind, body.Target, ct);
    if (error is not null)
        return Results.BadRequest(new { error, errorCode = occurrence?.Code, errorTitle = occurrence?.Title,
            modal = occurrence?.Modal ?? false, errorId = occurrence?.Id });

    var filtersJsonStr = JsonSerializer.Serialize(body.Filters, webJson);
    // The snapshot is saved before the target kind is checked, so selection targets are stored
    // even though they are not downloaded.
    var dbSession = await DownloadSessionService.CreateAsync(db, templateId, filtersJsonStr, items, ct);

    // For non-playlist targets the response reports runStarted as false and nothing is enqueued.
    if (body.TargetKind != "playlist")
        return Results.Ok(new { session = DashboardMappings.ToDto(dbSession), runStarted = false,
            note = "Uruchamianie pobierania w trybie „Zaznaczenie” wymaga wpięcia żywego silnika do bazy (KWESTIE #8 §6, nieukończone) — migawka i szablon zapisane, pobieranie NIE zostało odpalone." });

    // The property is known to exist here because resolution already accepted a non-blank
    // playlistUrl for this body.
    var playlistUrl = body.Target.GetProperty("playlistUrl").GetString()!;
    QualityFilter filter;
    try
    {
        filter = QualityFilter.FromOverrides(
            KreacjaSorting.FromOverride(body.Filters.PreferPhrases),
            KreacjaSorting.FromOverride(body.Filters.RejectPhrases),
            KreacjaSorting.FromOverride(body.Filters.PreferQuality),
            KreacjaSorting.FromOverride(body.Filters.RejectQuality));
    }
    catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }

    try
    {
        // Parallelism defaults to 3 and is clamped to the range 1 to 8, so 12 becomes 8 and 0
        // becomes 1; the database session id goes along with the request.
        var result = await queue.EnqueueAsync(new DownloadRequest(playlistUrl, KreacjaSorting.FromOverride(body.SessionName),
            filter, null, Math.Clamp(body.Filters.Parallelism ?? 3, 1, 8),
            PlaylistContextCollector.FilterValidKreacje(body.Filters.DefaultKreacje), dbSessionId: dbSession.Id,
            strategy: "all-candidates"), ct);
        // The directory is stored only after the enqueue returns, and GetSessionSnapshotAsync
        // later uses it to match catalog sessions to this row.
        dbSession.SessionDirectory = result.SessionDirectory;
        await db.SaveChangesAsync(ct);
        return Results.Ok(new { session = DashboardMappings.ToDto(dbSession), runStarted = true, result });
    }
    catch (InvalidOperationException ex) { return Results.Conflict(new { error = ex.Message }); }
}

// An unknown template id gives a 404 before anything is resolved.
async Task<IResult> RunFromStemplateAsync(long id, TemplateRunBody? body, CancellationToken ct)
{
    using var db = Db();
    var template = await db.SessionTemplates.FindAsync([id], ct);
    if (template is null) return Results.NotFound(new { error = "Nie ma takiego szablonu." });

    // The stored target and filters are parsed back into a TemplateBody, and the session name
    // comes only from the optional request body; the template id is passed on so the new session
    // counts as a run of this template.
    var typedBody = new TemplateBody(template.Name, template.TargetKind,
        JsonSerializer.Deserialize<JsonElement>(template.Target),
        JsonSerializer.Deserialize<TemplateFilters>(template.Filters, new JsonSerializerOptions(JsonSerializerDefaults.Web))!,
        body?.SessionName);
    return await RunFromTypedTargetAsync(id, typedBody, ct);
}

async Task<IResult> RunNewSessionAsync(TemplateBody body, CancellationToken ct)
    => await RunFromTypedTargetAsync(null, body, ct);

async Task<IResult> EditSessionAsync(long id, SessionEditBody body, CancellationToken ct)
{
    // Only "target" and "filters" are accepted, and this check runs before the database is opened.
    if (body.Field != "target" && body.Field != "filters")
        return Results.BadRequest(new { error = $"Nieznane pole edycji: '{body.Field}'." });
    using var db = Db();
    var session = await db.DownloadSessions.FindAsync([id], ct);
    if (session is null) return Results.NotFound(new { error = "Nie ma takiej sesji." });

    // Both values are serialized with default options, not webJson, before ApplyEditAsync is
    // called.
    var newValueJson = JsonSerializer.Serialize(body.NewValue);
    var diffJson = JsonSerializer.Serialize(body.Diff);

    await DownloadSessionService.ApplyEditAsync(db, id, body.Field, newValueJson, diffJson, ct);
    return Results.Ok();
}

async Task<IResult> AttachManualFileAsync(long id, HttpRequest request, CancellationToken ct)
{
    // The upload must be a multipart form whose "file" field is non-empty, and the track must
    // exist; otherwise the handler returns 400 or 404.
    if (!request.HasFormContentType)
        return Results.BadRequest(new { error = "Wymagany multipart/form-data z polem 'file'." });
    var file = (await request.ReadFormAsync(ct)).Files["file"];
    if (file is null || file.Length == 0) return Results.BadRequest(new { error = "Brak pliku." });

    using var db = Db();
    if (await db.Tracks.FindAsync([id], ct) is null) return Results.NotFound(new { error = "Nie ma takiego utworu." });

    var sessionDirectory = await TrackSessionDirectoryResolver.ResolveAsync(db, id, quarantineRoot, ct);
    // The temporary name is a 32-hex-digit GUID that keeps the upload's extension, and CreateNew
    // makes the write fail rather than overwrite an existing file.
    var tempPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}{Path.GetExtension(file.FileName)}");
    try
    {
        // The inner block closes the stream so the whole upload is flushed before AttachAsync
        // reads the path.
        await using (var dst = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write))
        {
            await file.CopyToAsync(dst, ct);
        }
        var attach = await ManualAttachmentService.AttachAsync(db, sessionDirectory, id, tempPath, ct);
        return Results.Ok(new { attach.Blocked, attach.BlockReason, attach.Warning, attach.SourceId });
    }
    finally
    {
        // The temporary copy is deleted whether the attach succeeds or throws.
        if (File.Exists(tempPath)) File.Delete(tempPath);
    }
}

async Task<IResult> GetSessionSnapshotAsync(string name, CancellationToken ct)
{
    var detail = catalog.GetSession(name);
    if (detail is null) return Results.NotFound(new { error = "Nie ma takiej sesji." });

    using var db = Db();
    // The catalog name is mapped to a database row by its session directory, so a session whose
    // row never received a directory reports hasSnapshot as false.
    var session = await db.DownloadSessions.FirstOrDefaultAsync(s => s.SessionDirectory == detail.Summary.Directory, ct);
    if (session is null)
        return Results.Ok(new { hasSnapshot = false, note = "Ta sesja nie ma zapisanej migawki w bazie (uruchomiona spoza podstrony „Nowa sesja” albo przed KWESTIE #14+#17)." });

    var sessionDir = detail.Summary.Directory;
    // The item list and both counts come from the in-memory queue snapshot filtered by directory;
    // only runId is taken from the database row.
    var liveItems = queue.Snapshot().Items.Where(i => i.SessionDirectory == sessionDir).ToList();
    var processedItems = liveItems.Select(i => new
    {
        id = i.Id,
        title = i.Title,
        artist = i.Artist,
        state = i.State.ToString(),
        processed = i.State.IsFinal(),
    }).ToList();

    return Results.Ok(new
    {
        hasSnapshot = true,
        runId = session.Id,
        totalCount = processedItems.Count,
        pendingCount = processedItems.Count(r => !r.processed),
        items = processedItems,
    });
}

async Task<IResult> StreamSessionAudioAsync(string name, string file, CancellationToken ct)
{
    var resolved = catalog.ResolveAudioPath(name, file);
    if (resolved is null) return Results.NotFound();
    try
    {
        // The transcoder may return a different file and content type, and range processing lets
        // the player seek; an InvalidOperationException is written to the queue log and answered
        // with status 415.
        var (playablePath, contentType) = await transcoder.GetPlayableAsync(resolved, ct);
        return Results.File(playablePath, contentType, enableRangeProcessing: true);
    }
    catch (InvalidOperationException ex)
    {
        queue.Log($"[{name}] {file}: odsłuch — {ex.Message}");
        return Results.Problem(ex.Message, statusCode: 415);
    }
}

IResult SetSessionFilePrefix(string name, PrefixChange change)
{
    // A null prefix is passed on as an empty string; argument and I/O errors become 400, and any
    // other exception propagates.
    try { return Results.Ok(new { file = catalog.SetPrefix(name, change.File, change.Prefix ?? "") }); }
    catch (Exception ex) when (ex is ArgumentException or IOException) { return Results.BadRequest(new { error = ex.Message }); }
}

IResult OpenSession(string name, string? file)
{
    var detail = catalog.GetSession(name);
    if (detail is null) return Results.NotFound();
    // Outside macOS the handler returns 400. With no file given, the session folder is opened;
    // otherwise "open -R" reveals the resolved file in Finder, with each argument passed
    // separately.
    if (!OperatingSystem.IsMacOS()) return Results.BadRequest(new { error = "Otwieranie folderu działa tylko na macOS." });
    if (string.IsNullOrEmpty(file))
    {
        Process.Start("open", [detail.Summary.Directory]);
        return Results.Ok();
    }
    var resolved = catalog.ResolveAudioPath(name, file);
    if (resolved is null) return Results.NotFound(new { error = "Nie znaleziono tego pliku w sesji." });
    Process.Start("open", ["-R", resolved]);
    return Results.Ok();
}

IResult QueueState() => Results.Ok(queue.Snapshot());

async Task<IResult> StartRun(StartRun body, CancellationToken ct)
{
    // A blank playlist is rejected before the filters are parsed, and invalid filters are rejected
    // before Spotify is contacted.
    if (string.IsNullOrWhiteSpace(body.Playlist))
        return Results.BadRequest(new { error = "Podaj link albo ID playlisty Spotify." });

    QualityFilter filter;
    try
    {
        filter = QualityFilter.FromOverrides(
            KreacjaSorting.FromOverride(body.PreferPhrases),
            KreacjaSorting.FromOverride(body.RejectPhrases),
            KreacjaSorting.FromOverride(body.PreferQuality),
            KreacjaSorting.FromOverride(body.RejectQuality));
    }
    catch (ArgumentException ex)
    {
        return Results.BadRequest(new { error = ex.Message });
    }

    try
    {
        using var db = Db();

        // A resolution error does not stop this run: it only skips creating the snapshot, and the
        // request is then enqueued with a null session id.
        var (items, error, _) = await ResolveTargetAsync("playlist",
            JsonSerializer.SerializeToElement(new { playlistUrl = body.Playlist.Trim() }), ct);

        DownloadSession? dbSession = null;
        if (error is null)
        {
            // This path stores the built QualityFilter as the filters JSON, not the
            // TemplateFilters shape that template runs store.
            var filtersJsonStr = JsonSerializer.Serialize(filter, webJson);
            dbSession = await DownloadSessionService.CreateAsync(db, null, filtersJsonStr, items, ct);
        }

        var result = await queue.EnqueueAsync(new DownloadRequest(body.Playlist.Trim(),
                KreacjaSorting.FromOverride(body.SessionName), filter, null,
                Math.Clamp(body.Parallelism ?? 3, 1, 8),
                PlaylistContextCollector.FilterValidKreacje(body.DefaultKreacje), dbSessionId: dbSession?.Id,
                strategy: "all-candidates"), ct);
        if (dbSession is not null)
        {
            dbSession.SessionDirectory = result.SessionDirectory;
            await db.SaveChangesAsync(ct);
        }
        return Results.Ok(result);
    }
    catch (InvalidOperationException ex)
    {
        return Results.Conflict(new { error = ex.Message });
    }
    catch (Exception ex)
    {
        return Results.BadRequest(new { error = ex.GetBaseException().Message });
    }
}

IResult CancelQueueItem(string id)
    => queue.Cancel(id) ? Results.Ok() : Results.NotFound();

// Every route shares one prefix, and the {id:long} constraint turns non-numeric ids into a 404
// before any handler runs.
app.MapGet("/semi-phase12/session-sTemplates", ListSTemplatesAsync);
app.MapPost("/semi-phase12/session-sTemplates", SaveStemplateAsync);
app.MapPut("/semi-phase12/session-sTemplates/{id:long}", UpdateStemplateAsync);
app.MapDelete("/semi-phase12/session-sTemplates/{id:long}", DeleteStemplateAsync);
app.MapPost("/semi-phase12/session-playlist-resolve", ResolvePlaylistAsync);
// The nullable body parameter makes the request body optional, so a template can run without a
// session name.
app.MapPost("/semi-phase12/session-sTemplates/{id:long}/run", (long id, TemplateRunBody? body, CancellationToken ct) => RunFromStemplateAsync(id, body, ct));
app.MapPost("/semi-phase12/session-run-new", (TemplateBody body, CancellationToken ct) => RunNewSessionAsync(body, ct));
app.MapPost("/semi-phase12/session/{id:long}/edit", EditSessionAsync);
app.MapGet("/semi-phase12/session/{name}/snapshot", GetSessionSnapshotAsync);
app.MapGet("/semi-phase12/files/{name}/audio", StreamSessionAudioAsync);
app.MapPost("/semi-phase12/files/{name}/prefix", SetSessionFilePrefix);
app.MapGet("/semi-phase12/open/{name}", OpenSession);
app.MapGet("/semi-phase12/state", QueueState);
app.MapPost("/semi-phase12/run", StartRun);

app.Run();
