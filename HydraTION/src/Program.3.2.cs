/*
 * Configures the web host with licensing and a singleton session catalog, then either runs a
 * one-off app-preferences migration and exits, or starts the download queue and maps the /api
 * session endpoints before serving. Each database use gets a fresh SQLite context from one shared
 * options object through CreateDb, and app settings are reloaded on every request that needs them.
 * The export endpoint works on each requested file in turn: it writes tags into the session file,
 * copies it into the manager's backend root, hashes the copy and registers it with the manager.
 * Only after that does it delete the original and record the export in the database. The other
 * endpoints list and inspect sessions, rename file prefixes, set phantom status, update playlists,
 * queue re-downloads and read or save per-session download options.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.EntityFrameworkCore;
using EvdaVo.HydraTION.Dashboard.Services;
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.Export;
using EvdaVo.HydraTION.Manager;
using EvdaVo.License.Client;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;

var builder = WebApplication.CreateBuilder(args);

// User secrets are optional, so startup goes on when none are configured.
builder.Configuration.AddUserSecrets<Program>(optional: true);

builder.Services.AddLicensing(options => {
    // A missing base URL becomes an empty string rather than null.
    options.BaseUrl = builder.Configuration["License:BaseUrl"] ?? "";
    options.MachineId = MachineId.Get(builder.Configuration);
    options.ApiKey = builder.Configuration["License:ApiKey"];
});

// The sessions folder sits beside the settings file, as <settings dir>/data/sessions. If the
// settings path has no directory part, "." is used, giving ./data/sessions.
var sessionsDir = Path.Combine(
    Path.GetDirectoryName(AppSettings.Path) ?? ".", "data", "sessions");
builder.Services.AddSingleton(new SessionCatalog(sessionsDir));

var app = builder.Build();

app.UseLicenseGate("spotify-downloader", () => File.Exists(AppSettings.Path));

// Built once and shared. Each CreateDb call returns a new context that the caller owns and must
// dispose.
var dashboardDbOptions = new DbContextOptionsBuilder<DownloaderDbContext>()
    .UseSqlite(DownloaderDbContext.ConnectionStringFor(DatabaseLocation.GetPath()))
    .Options;

DownloaderDbContext CreateDb() => new(dashboardDbOptions);

// Any one of the three flags takes the same path. The migration runs and the program returns
// before the queue starts or the server runs.
if (args.Any(a => a is "--init-db" or "--migrate" or "--migrate-preferences"))
{
    var maintenance = app.Services.GetRequiredService<ILoggerFactory>()
        .CreateLogger("DatabaseMigration");

    using var db = CreateDb();
    var result = AppPreferencesMaintenance.MigrateLocalFiles(db);

    foreach (var warning in result.Warnings)
        maintenance.LogWarning("{Warning}", warning);

    maintenance.LogInformation(
        "App preferences migration finished. Created: {Created}, updated differing: {Updated}, legacy renamed: {Renamed}, source found: {HasSource}.",
        result.Created,
        result.UpdatedDifferent,
        result.RenamedExisting,
        result.MigratedSource);

    return;
}

// Created after the maintenance branch so a migration run never starts it. The endpoints below
// share this one instance for logging and enqueueing.
var queue = new QueueHost(CreateDb);
queue.Start();

app.UseRouting();

var api = app.MapGroup("/api");

api.MapLicenseAdmin(builder.Configuration, "HydraTION", "spotify-downloader");

// Reads settings on every call so saved changes apply without a restart. It falls back to a
// default AppSettings when nothing is stored, and the context is disposed before the result is
// returned.
AppSettings CurrentAppSettings()
{
    using var db = CreateDb();
    return AppPreferencesRepository.Load(db) ?? new AppSettings();
}

var catalog = app.Services.GetRequiredService<SessionCatalog>();

// Wybrane pliki sesji: tagowanie, kopia do kolekcji managera i rejestracja w jego API.
api.MapPost("/sessions/{name}/export-manager", async (string name, BulkFiles body, CancellationToken ct) =>
{
    var settings = CurrentAppSettings();
    var export = settings.Export ?? ExportSettings.Default();
    // A blank manager URL ends the request before any network call or file work.
    if (string.IsNullOrWhiteSpace(export.ManagerBaseUrl))
        return Results.BadRequest(new { error = "Nie ustawiono adresu managera — Ustawienia → Kolekcja i export." });

    using var http = new HttpClient { BaseAddress = new Uri(export.ManagerBaseUrl) };
    var manager = new ManagerClient(http, null);

    string backendRoot;
    try
    {
        // Failures here stop the whole batch: an unavailable manager gives 503 and a rejection
        // gives 409, and no file has been touched yet.
        backendRoot = await manager.GetBackendRootAsync(ct);
    }
    catch (ManagerUnavailableException e)
    {
        return Results.Problem(e.Message, statusCode: 503);
    }
    catch (ManagerRejectedException e)
    {
        return Results.Problem(e.Message, statusCode: 409);
    }

    try
    {
        Directory.CreateDirectory(backendRoot);
    }
    catch (Exception e)
    {
        return Results.BadRequest(new { error = "Nie mogę utworzyć roota managera: " + e.Message });
    }

    // A null list means every field or comment part. An empty list stays empty, so nothing from
    // that group is written.
    IReadOnlySet<string> fields = export.Fields?.ToHashSet() ?? ExportSettings.AllFields.ToHashSet();
    IReadOnlySet<string> commentParts = export.CommentParts?.ToHashSet() ?? ExportSettings.AllCommentParts.ToHashSet();
    var options = new AudioTagWriter.Options(fields, commentParts, export.KeyFormat, export.GenreIncludesStyles);
    // Each lookup maps an id to its configured name and yields null for an unknown id. A null
    // SetTimes list is treated as empty.
    var names = new AudioTagWriter.Names(
        id => settings.Kreacje.FirstOrDefault(k => k.Id == id)?.Name,
        id => (settings.SetTimes ?? new List<Definition>()).FirstOrDefault(k => k.Id == id)?.Name,
        id => settings.DjingStyles.FirstOrDefault(k => k.Id == id)?.Name);

    var results = new List<object>();
    // Duplicate names in the request are handled once, and results follow the order of first
    // appearance.
    foreach (var file in body.Files.Distinct())
    {
        var found = catalog.BuildMetadataQuery(name, file);
        if (found is null)
        {
            results.Add(new { file, ok = false, error = "nie ma takiego pliku" });
            continue;
        }

        var (query, metadataPath) = found.Value;
        // When the metadata file cannot be read, minimal metadata is built from the query's
        // artist, title and track id.
        var meta = TrackMetadata.Read(metadataPath) ?? TrackMetadata.Empty(query.Artist, query.Title, query.SpotifyTrackId);
        var baseName = DownloaderPaths.TrackBaseName(query.Artist, query.Title);
        // The target name comes from artist and title plus the source extension. Two session files
        // with the same artist and title therefore map to one destination, and the second is
        // refused by the check below.
        var destination = Path.Combine(backendRoot, baseName + Path.GetExtension(query.FilePath));
        // An existing file in the collection is never overwritten; this item fails and the loop
        // continues.
        if (File.Exists(destination))
        {
            results.Add(new { file, ok = false, error = "w kolekcji managera jest już " + Path.GetFileName(destination) });
            continue;
        }

        try
        {
            // Tags go into the session file itself before the copy, so the copy carries them. The
            // source stays tagged even if a later step fails.
            var written = AudioTagWriter.Write(query.FilePath, meta, options, names);
            File.Copy(query.FilePath, destination);

            byte[] hash;
            // The hash is taken from the copy, not the source, and is sent as lowercase hex.
            await using (var stream = File.OpenRead(destination))
                hash = await SHA256.HashDataAsync(stream, ct);
            // Because destination is backendRoot joined with a file name, this is just that file
            // name.
            var relativePath = Path.GetRelativePath(backendRoot, destination);

            ManagerImportResult imported;
            try
            {
                imported = await manager.ImportAsync(new ManagerImportRequest(
                    query.Title,
                    query.Artist,
                    (decimal?)meta.Bpm,
                    query.Duration,
                    (short?)meta.Year,
                    Convert.ToHexStringLower(hash),
                    relativePath,
                    new FileInfo(destination).Length,
                    meta.Key,
                    meta.KeyCamelot,
                    meta.Genres,
                    meta.Styles,
                    meta.Label,
                    meta.CatalogNumber,
                    meta.DjingStyleProfiles?.Select(p => new DjStyleProfileImport(
                        p.Style,
                        (short?)p.Strength,
                        (short?)p.Energy,
                        (short?)p.Rate,
                        p.SetTime)).ToList()), ct);
            }
            catch (Exception e) when (e is ManagerUnavailableException or ManagerRejectedException)
            {
                // Removing the copy lets a retry pass the File.Exists check. The session original
                // is kept because the import did not succeed.
                File.Delete(destination);
                // The occurrence may be null, and then code, title and errorId are null and modal
                // is false.
                var occurrence = DescribeError(e);
                results.Add(new
                {
                    file,
                    ok = false,
                    error = e.Message,
                    managerUnavailable = e is ManagerUnavailableException,
                    code = occurrence?.Code,
                    title = occurrence?.Title,
                    modal = occurrence?.Modal ?? false,
                    errorId = occurrence?.Id,
                });
                continue;
            }

            // Taken after a successful import, so the recorded export time follows registration in
            // the manager.
            var exportedAt = DateTimeOffset.UtcNow;
            var warnings = new List<string>();
            try
            {
                // The original is deleted only after the manager accepted the track. A failure
                // here is only a warning, and the item still reports ok=true.
                File.Delete(query.FilePath);
            }
            catch (Exception e)
            {
                var warning = $"import do managera udany (track {imported.TrackId}), ale usunięcie oryginału z sesji się nie powiodło: {e.GetBaseException().Message}";
                warnings.Add(warning);
                queue.Log($"[{name}] {query.Artist} - {query.Title}: {warning}");
            }

            try
            {
                // A database failure is also only a warning, because the file is already in the
                // manager.
                using var db = CreateDb();
                await TrackPersistenceService.MarkExportedToManagerAsync(db, query.SpotifyTrackId, query.Title, query.Artist, imported.TrackId.ToString(), exportedAt, ct);
            }
            catch (Exception e)
            {
                warnings.Add("eksport do managera udany, ale zapis do bazy się nie powiódł: " + e.GetBaseException().Message);
                queue.Log($"[{name}] {query.Artist} - {query.Title}: MarkExportedToManagerAsync nieudany: {e.GetBaseException().Message}");
            }

            queue.Log($"[{name}] {query.Artist} - {query.Title}: export → manager (track {imported.TrackId}, created={imported.Created}, tagi: {string.Join(", ", written)})");
            results.Add(new
            {
                file,
                ok = true,
                trackId = imported.TrackId,
                created = imported.Created,
                tags = written,
                warnings = warnings.Count > 0 ? warnings : null,
            });
        }
        catch (Exception e)
        {
            // Reached when tagging, copying, hashing or a non-manager error fails; any partial
            // copy is removed so the next attempt is not blocked.
            if (File.Exists(destination))
                File.Delete(destination);
            queue.Log($"[{name}] {query.Artist} - {query.Title}: export do managera nieudany: {e.GetBaseException().Message}");
            results.Add(new { file, ok = false, error = e.GetBaseException().Message });
        }
    }

    // Always 200: per-file failures are carried in the ok=false entries, not in the status code.
    return Results.Ok(results);
});

api.MapPost("/sessions/{name}/prefix", (string name, BulkPrefix body) =>
{
    var results = new List<object>();
    // Files are handled independently, and a null prefix is passed as an empty string. Only
    // ArgumentException and IOException become per-file errors; any other exception ends the
    // request.
    foreach (var file in body.Files.Distinct())
    {
        try
        {
            results.Add(new { file, renamed = catalog.SetPrefix(name, file, body.Prefix ?? ""), ok = true });
        }
        catch (Exception e) when (e is ArgumentException or IOException)
        {
            results.Add(new { file, ok = false, error = e.Message });
        }
    }

    return Results.Ok(results);
});

api.MapGet("/sessions", () => Results.Ok(catalog.ListSessions()));

api.MapGet("/sessions/{name}", (string name) =>
{
    var session = catalog.GetSession(name);
    // An unknown session name gives 404 with a message instead of an empty body.
    if (session is null)
        return Results.NotFound(new { error = "Nie ma takiej sesji." });

    return Results.Ok(session);
});

api.MapPost("/sessions/{name}/update-playlist", async (string name, PlaylistUpdater updater, CancellationToken ct) =>
{
    // A FileNotFoundException from the update gives 404; any other exception gives 400 with the
    // base message plus the described code, title, modal flag and id.
    try
    {
        return Results.Ok(await updater.UpdateAsync(name, ct));
    }
    catch (FileNotFoundException e)
    {
        return Results.NotFound(new { error = e.Message });
    }
    catch (Exception e)
    {
        var occurrence = DescribeError(e);
        return Results.BadRequest(new
        {
            error = e.GetBaseException().Message,
            code = occurrence?.Code,
            title = occurrence?.Title,
            modal = occurrence?.Modal ?? false,
            errorId = occurrence?.Id,
        });
    }
});

api.MapPost("/sessions/{name}/phantom", (string name, PhantomBody body) =>
{
    try
    {
        // A missing file gives 404, while argument or IO problems give 400.
        catalog.SetPhantomStatus(name, body.File, body.Status);
        return Results.Ok(new { ok = true });
    }
    catch (FileNotFoundException e)
    {
        return Results.NotFound(new { error = e.Message });
    }
    catch (Exception e) when (e is ArgumentException or IOException)
    {
        return Results.BadRequest(new { error = e.Message });
    }
});

api.MapPost("/sessions/{name}/redownload", async (string name, RedownloadBody? body, CancellationToken ct) =>
{
    var directory = catalog.ResolveDirectory(name);
    if (directory is null)
        return Results.NotFound(new { error = "Nie ma takiej sesji." });

    var session = catalog.ListSessions().First(s => s.Name == name);
    if (session.PlaylistUrl is null)
        return Results.BadRequest(new { error = "Ta sesja nie ma zapisanego linku do playlisty (brak session.json i pusty index.csv)." });

    // Without a body or scope the default is "all-candidates"; any value other than the two listed
    // gives 400.
    var scope = body?.Scope ?? "all-candidates";
    if (scope is not ("missing" or "all-candidates"))
        return Results.BadRequest(new { error = $"Nieznany scope: \"{scope}\". Dozwolone: \"missing\", \"all-candidates\"." });

    var info = SessionInfo.Read(directory);
    QualityFilter filter;
    try
    {
        // The session's saved filter wins, and the body's phrases and quality rules are used only
        // when the session has no saved info. Invalid overrides throw ArgumentException, which
        // becomes 400.
        filter = info?.ToFilter()
            ?? QualityFilter.FromOverrides(
                NullIfBlank(body?.PreferPhrases),
                NullIfBlank(body?.RejectPhrases),
                NullIfBlank(body?.PreferQuality),
                NullIfBlank(body?.RejectQuality));
    }
    catch (ArgumentException e)
    {
        return Results.BadRequest(new { error = e.Message });
    }

    try
    {
        // Body first, then saved value, then 3, clamped to 1–8; for example 20 becomes 8 and 0
        // becomes 1.
        var parallelism = Math.Clamp(body?.Parallelism ?? info?.Parallelism ?? 3, 1, 8);
        long? dbSessionId = null;
        using (var db = CreateDb())
        {
            // If resolving the playlist reports an error, no database session is created and
            // dbSessionId stays null, but the download is still queued.
            var (items, error, _) = await ResolveSelectionAsync("playlist", JsonSerializer.SerializeToElement(new { url = session.PlaylistUrl }), ct);
            if (error is null)
            {
                var dbSession = await DownloadSessionService.CreateAsync(db, null, JsonSerializer.Serialize(filter), items, ct);
                // Links the database session to the folder on disk before saving.
                dbSession.SessionDirectory = directory;
                await db.SaveChangesAsync(ct);
                dbSessionId = dbSession.Id;
            }
        }

        return Results.Ok(await queue.EnqueueAsync(new DownloadRequest(
            session.PlaylistUrl,
            session.Label,
            filter,
            directory,
            parallelism,
            NormalizeKreacje(body?.DefaultKreacje),
            dbSessionId,
            scope), ct));
    }
    catch (InvalidOperationException e)
    {
        // An InvalidOperationException from the queue or database step becomes 409.
        return Results.Conflict(new { error = e.Message });
    }
});

api.MapGet("/sessions/{name}/options", (string name) =>
{
    var directory = catalog.ResolveDirectory(name);
    if (directory is null)
        return Results.NotFound(new { error = "Nie ma takiej sesji." });

    var info = SessionInfo.Read(directory);
    // Missing saved info gives empty strings, parallelism 3 and no default kreacje.
    return Results.Ok(new
    {
        preferPhrases = info?.PreferPhrases ?? "",
        rejectPhrases = info?.RejectPhrases ?? "",
        preferQuality = info?.PreferQuality ?? "",
        rejectQuality = info?.RejectQuality ?? "",
        parallelism = info?.Parallelism ?? 3,
        defaultKreacje = info?.DefaultKreacje ?? new List<string>(),
    });
});

api.MapPost("/sessions/{name}/options", (string name, RedownloadBody? body) =>
{
    var directory = catalog.ResolveDirectory(name);
    if (directory is null)
        return Results.NotFound(new { error = "Nie ma takiej sesji." });

    try
    {
        // Validation only: the filter built here is discarded, and invalid input returns 400
        // before anything is written.
        QualityFilter.FromOverrides(
            NullIfBlank(body?.PreferPhrases),
            NullIfBlank(body?.RejectPhrases),
            NullIfBlank(body?.PreferQuality),
            NullIfBlank(body?.RejectQuality));
    }
    catch (ArgumentException e)
    {
        return Results.BadRequest(new { error = e.Message });
    }

    var playlistUrl = catalog.ListSessions().FirstOrDefault(s => s.Name == name)?.PlaylistUrl ?? "";
    // Without saved info a new record is built from the folder name and the listed playlist URL,
    // or an empty URL if the session is not listed. The `with` then replaces all four filter
    // strings, and blank values become empty strings.
    var info = (SessionInfo.Read(directory)
        ?? new SessionInfo("", Path.GetFileName(directory), playlistUrl, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, false, 0, "", "", "", "", 3, null)) with
    {
        PreferPhrases = NullIfBlank(body?.PreferPhrases) ?? "",
        RejectPhrases = NullIfBlank(body?.RejectPhrases) ?? "",
        PreferQuality = NullIfBlank(body?.PreferQuality) ?? "",
        RejectQuality = NullIfBlank(body?.RejectQuality) ?? "",
    };
    // Unlike redownload, no saved value is used, so leaving Parallelism out of the body resets it
    // to 3.
    info.Parallelism = Math.Clamp(body?.Parallelism ?? 3, 1, 8);
    info.DefaultKreacje = NormalizeKreacje(body?.DefaultKreacje);
    // Saves the merged options into the session folder, where later redownload and options calls
    // read them.
    info.Write(directory);
    return Results.Ok((object?)null);
});

// Blocks and serves requests until the host shuts down.
app.Run();
