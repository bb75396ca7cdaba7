/*
 * Builds the web host and maps the dashboard's HTTP API onto shared objects obtained once from
 * DashboardService: the Cosine auth store, the Cosine download host, the session catalog, the work
 * queue and a metadata gate. Cosine endpoints create a fresh CosineClient per request over the
 * process-wide CosineAuthStore and turn Cosine exceptions into JSON errors. Metadata endpoints all
 * start by resolving a session file through catalog.BuildMetadataQuery, then read, change and
 * write the TrackMetadata stored at the path it returns. Bulk endpoints repeat that per distinct
 * file name and report results per file instead of failing the whole request.
 */
using Microsoft.AspNetCore.Mvc;
using EvdaVo.HydraTION;
using EvdaVo.HydraTION.Cosine;
using EvdaVo.HydraTION.Dashboard.Extensions;
using EvdaVo.HydraTION.Dashboard.Filtering;
using EvdaVo.HydraTION.Dashboard.Queues;
using EvdaVo.HydraTION.Dashboard.Security;
using EvdaVo.HydraTION.Dashboard.Services;
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.Export;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;
using EvdaVo.LicenseClient;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(options =>
{
    // Kestrel accepts request bodies up to 100,000,000 bytes (about 95 MiB); larger bodies are
    // rejected before reaching any handler.
    options.Limits.MaxRequestBodySize = 100_000_000;
});

var license = new LicenseSession(Hosting.Name, Hosting.Version, builder.Configuration);

// The singleton registration plus the factory-based AddHostedService make the host start and stop
// the very DashboardService instance that GetHosts is called on below, not a second copy.
builder.Host.ConfigureServices(services => services.AddSingleton<DashboardService>().AddHostedService(sp => sp.GetRequiredService<DashboardService>()));

builder.Logging.SetMinimumLevel(LogLevel.Information);

// Services can only be resolved after Build, so the shared hosts are taken from the built app's
// provider, once for the whole process.
var app = builder.Build();

(SemaphoreSlim metadataGate, SessionCatalog catalog, QueueHost queue, CosineDownloadHost cosineDownloads) =
    app.Services.GetRequiredService<DashboardService>().GetHosts();

// Reads only two flags from the shared auth store and makes no call to Cosine.
app.MapGet("/api/cosine/auth", () =>
    {
        var store = CosineAuthStore.Instance;
        return Results.Ok(new { configured = store.IsConfigured, activated = store.IsActivated });
    }
);

// The session is stored in the shared auth store only after ConnectAsync returns; if it throws,
// StartSession is skipped and the error's status code comes from the exception itself.
app.MapPost("/api/cosine/connect", async (CosineConnectBody body, CancellationToken ct) =>
{
    try
    {
        var auth = CosineAuthStore.Instance;
        var client = new CosineClient(auth);
        var result = await client.ConnectAsync(body.HardwareId);

        auth.StartSession(result.SessionId);

        return Results.Ok(new { sessionId = result.SessionId, schema = result.Schema });
    }
    catch (CosineUnavailableException ex)
    {
        return Results.Json(new { error = ex.Message }, statusCode: ex.StatusCode);
    }
});

// Only CosineUnavailableException is caught here and always mapped to 503; other exception types
// propagate to the framework.
app.MapGet("/api/cosine/playlists", async (CancellationToken ct) =>
{
    try
    {
        var client = new CosineClient(CosineAuthStore.Instance);
        var playlists = await client.GetPlaylistsAsync(ct);
        return Results.Ok(playlists);
    }
    catch (CosineUnavailableException ex)
    {
        return Results.Json(new { error = ex.Message }, statusCode: 503);
    }
});

// The route id is passed to Cosine unchanged.
app.MapGet("/api/cosine/playlists/{id}/tracks", async (
    string id,
    CancellationToken ct) =>
{
    try
    {
        var client = new CosineClient(CosineAuthStore.Instance);
        var tracks = await client.GetPlaylistTracksAsync(id, ct);
        return Results.Ok(tracks);
    }
    catch (CosineUnavailableException ex)
    {
        return Results.Json(new { error = ex.Message }, statusCode: 503);
    }
});

// Unlike the GET handlers, the error status here is taken from the exception rather than fixed at
// 503.
app.MapPost("/api/cosine/playlists", async (CosinePlaylistBody body, CancellationToken ct) =>
{
    try
    {
        var client = new CosineClient(CosineAuthStore.Instance);
        var playlist = await client.CreatePlaylistAsync(body.Name, body.Description, body.Image, ct);
        return Results.Ok(playlist);
    }
    catch (CosineUnavailableException ex)
    {
        return Results.Json(new { error = ex.Message }, statusCode: ex.StatusCode);
    }
});

// Sends the same name, description and image fields as creation, addressed by the route id.
app.MapPatch("/api/cosine/playlists/{id}", async (
    string id,
    CosinePlaylistBody body,
    CancellationToken ct) =>
{
    try
    {
        var client = new CosineClient(CosineAuthStore.Instance);
        var playlist = await client.UpdatePlaylistAsync(id, body.Name, body.Description, body.Image, ct);
        return Results.Ok(playlist);
    }
    catch (CosineUnavailableException ex)
    {
        return Results.Json(new { error = ex.Message }, statusCode: ex.StatusCode);
    }
});

// This and the two track handlers below build the client through CreateCosineClient and catch
// every exception type, leaving the mapping to an HTTP result to CosineError.
app.MapDelete("/api/cosine/playlists/{id}", async (
    string id,
    CancellationToken ct) =>
{
    try
    {
        var client = CreateCosineClient();
        await client.DeletePlaylistAsync(id, ct);
        return Results.Ok(new { ok = true });
    }
    catch (Exception ex)
    {
        return CosineError(ex);
    }
});

// Adds one track, identified by body.TrackId, to the playlist in the route.
app.MapPost("/api/cosine/playlists/{id}/tracks", async (
    string id,
    CosineTrackBody body,
    CancellationToken ct) =>
{
    try
    {
        var client = CreateCosineClient();
        await client.AddTrackAsync(id, body.TrackId, ct);
        return Results.Ok(new { ok = true });
    }
    catch (Exception ex)
    {
        return CosineError(ex);
    }
});

// Both identifiers come from the route.
app.MapDelete("/api/cosine/playlists/{id}/tracks/{trackId}", async (
    string id,
    string trackId,
    CancellationToken ct) =>
{
    try
    {
        var client = CreateCosineClient();
        await client.RemoveTrackAsync(id, trackId, ct);
        return Results.Ok(new { ok = true });
    }
    catch (Exception ex)
    {
        return CosineError(ex);
    }
});

// Queues a clip download; a Cosine lookup happens only when the body has no VideoUri but does have
// a TrackId.
app.MapPost("/api/cosine/download", async (CosineDownloadBody body, CancellationToken ct) =>
{
    try
    {
        // Utwór z Cosine nie zawsze niesie adres klipu, więc dociągam go po stronie serwera.
        var videoUri = body.VideoUri;
        if (string.IsNullOrWhiteSpace(videoUri) && !string.IsNullOrWhiteSpace(body.TrackId))
        {
            try
            {
                var client = CreateCosineClient();
                var track = await client.GetTrackAsync(body.TrackId, ct);
                // Prefers the track's own VideoUri, otherwise builds a watch-page URL from a
                // non-empty VideoId, otherwise leaves null; a null or absent track also ends at
                // null.
                videoUri = track?.VideoUri
                           ?? (track?.VideoId is { Length: > 0 } videoId ? $"https://www.youtube.com/watch?v={videoId}" : null);
            }
            catch (Exception ex) when (ex is CosineUnavailableException or CosineRejectedException)
            {
                // Brak odpowiedzi nie przekreśla pobrania.
            }
        }

        // Null artist or title become empty strings, and videoUri may still be null when the
        // lookup found nothing or failed; the returned job is serialized as the response.
        var job = cosineDownloads.Enqueue(new CosineDownloadRequest(
            body.Artist ?? "", body.Title ?? "", videoUri, body.SessionLabel));

        return Results.Ok(job);
    }
    catch (Exception ex)
    {
        // Any other failure, including one thrown by Enqueue, becomes a 400 carrying the innermost
        // exception's message.
        return Results.BadRequest(new { error = ex.GetBaseException().Message });
    }
});

// Cancel returning false covers both an unknown id and a download that already finished, so both
// give 404.
app.MapDelete("/api/cosine/download/{id}", (string id) =>
    cosineDownloads.Cancel(id)
        ? Results.Ok(new { ok = true })
        : Results.NotFound(new { error = "Nie ma takiego pobrania (albo już się skończyło)." }));

app.MapPost(
    "/api/cosine/download/clear", () =>
    {
        // Removes finished downloads from the host's list; running ones are left.
        cosineDownloads.ClearFinished();
        return Results.Ok(new { ok = true });
    }
);

// A null BuildMetadataQuery result means the file is not part of the named session; a null read
// means metadata exists for no one yet, so that is a separate 404.
app.MapGet("/api/metadata/{name}", (string name, [FromQuery] string? file) =>
{
    var built = catalog.BuildMetadataQuery(name, file);
    if (!built.HasValue)
        return Results.NotFound(new { error = "Nie ma takiego pliku w sesji." });

    var meta = TrackMetadata.Read(built.Value.FilePath);
    return meta is not null ? Results.Ok(meta) : Results.NotFound(new { error = "Brak metadanych — jeszcze nie pobrane." });
});

app.MapPost("/api/metadata/{name}/fetch", async (
    string name,
    [FromQuery] string? file,
    CancellationToken ct) =>
{
    // Resolving the file happens before taking the gate, so unknown files return 404 without
    // waiting behind other fetches.
    var built = catalog.BuildMetadataQuery(name!, file);
    if (!built.HasValue)
        return Results.NotFound(new { error = "Nie ma takiego pliku w sesji." });

    // The gate serializes manual fetches; if waiting is cancelled it throws before the try, so
    // Release is not called for a gate never taken.
    await metadataGate.WaitAsync(ct);
    try
    {
        var query = built.Value.Query;

        // Existing metadata is read before fetching so KeepManualFrom can carry manual values into
        // the fresh result; existing may be null when nothing was stored.
        var existing = TrackMetadata.Read(built.Value.FilePath);
        queue.Log($"[{name}] {query.Artist} - {query.Title}: metadane — pobieram (ręcznie)...");
        var meta = (await MetadataService().FetchAsync(query, ct)).KeepManualFrom(existing);
        meta.Write(built.Value.FilePath);

        // Example: providers A with Ok and B with Error "timeout" log "OK: A; błędy: B (timeout)";
        // providers with any other status appear in neither list.
        var hits = string.Join(", ", meta.Providers.Where(p => p.Value.Status == "Ok").Select(p => p.Key));
        var fails = string.Join(", ", meta.Providers.Where(p => p.Value.Status == "Error")
            .Select(p => $"{p.Key} ({p.Value.Error})"));
        queue.Log($"[{name}] {query.Artist} - {query.Title}: metadane — OK: {hits}" +
                  (fails.Length > 0 ? "; błędy: " + fails : ""));

        return Results.Ok(meta);
    }
    finally
    {
        metadataGate.Release();
    }
});

app.MapPut("/api/metadata/{name}", (string name, [FromQuery] string? file, MetadataEdit? edit) =>
{
    var built = catalog.BuildMetadataQuery(name, file);
    if (!built.HasValue)
        return Results.NotFound(new { error = "Nie ma takiego pliku w sesji." });

    var genre = built.Value.Query;

    // Plik bez metadanych dostaje zapis zrobiony z samej edycji, z tożsamością z kolejki.
    var current = TrackMetadata.Read(built.Value.FilePath)
                  ?? TrackMetadata.Empty(genre.Artist, genre.Title, genre.SpotifyTrackId);

    // The edit is applied to stored metadata or to a blank record built from the session's artist,
    // title and track id.
    var edited = current.WithEdits(edit);
    edited.Write(built.Value.FilePath);
    return Results.Ok(edited);
});

app.MapPatch("/api/metadata/{name}", (string name, [FromQuery] string? file, MetadataPatch? patch) =>
{
    var built = catalog.BuildMetadataQuery(name, file);
    if (!built.HasValue)
        return Results.NotFound(new { error = "Nie ma takiego pliku w sesji." });

    var genre = built.Value.Query;

    // Braki uzupełnia tożsamość z kolejki, jak w PUT — patch ma wartości, nie zawsze tożsamość.
    var current = TrackMetadata.Read(built.Value.FilePath)
                  ?? TrackMetadata.Empty(genre.Artist, genre.Title, genre.SpotifyTrackId);

    // Same read-or-blank step as PUT, but applying a partial patch instead of an edit.
    var patched = current.ApplyPatch(patch);
    patched.Write(built.Value.FilePath);
    return Results.Ok(patched);
});

app.MapPost("/api/metadata/{name}/queue", (string name, MetadataQueueBody body) =>
{
    var session = catalog.GetSession(name);
    if (session is null)
        return Results.NotFound(new { error = "Nie ma takiej sesji." });

    // Tracks without a file name and tracks with prefix "X" are never queued.
    var tracks = session.Tracks.Where(t => t.FileName is not null && t.Prefix != "X");
    // The Files filter applies only when the list is non-empty; an empty or null list keeps every
    // eligible track.
    if (body.Files is { Count: > 0 } files)
        tracks = tracks.Where(t => body.Files.Contains(t.FileName));
    // Mode "missing" keeps only tracks with no metadata yet; any other mode leaves the set as
    // filtered so far.
    if (body.Mode == "missing")
        tracks = tracks.Where(t => t.Metadata is null);

    var jobs = new List<MetadataJob>();
    foreach (var track in tracks)
    {
        // Tracks whose query cannot be built are skipped without an error, so queued can be lower
        // than the number of matching tracks.
        var built = catalog.BuildMetadataQuery(name, track.FileName);
        if (built.HasValue)
        {
            var q = built.Value.Query;
            // A missing duration becomes zero and a missing track id an empty string.
            var meta = new PlaylistTrack(q.Title, [q.Artist], q.Duration ?? TimeSpan.Zero, q.SpotifyTrackId ?? "", "", "");
            jobs.Add(new(session.Summary.Directory, q.FilePath, meta, built.Value.FilePath));
        }
    }

    try
    {
        // total is whatever EnqueueMetadata returns, queued is the number of jobs just built; an
        // InvalidOperationException from the queue becomes 409.
        return Results.Ok(new { total = queue.EnqueueMetadata(jobs), queued = jobs.Count });
    }
    catch (InvalidOperationException ex)
    {
        return Results.Conflict(new { error = ex.Message });
    }
});

// Example: files a, a, b with b unknown gives updated 1 and missing [b], because Distinct patches
// each name once.
app.MapPost("/api/metadata/{name}/bulk-patch", (string name, BulkPatch body) =>
{
    var updated = 0;
    var missing = new List<string>();

    foreach (var file in body.Files.Distinct())
    {
        var built = catalog.BuildMetadataQuery(name, file);
        if (built is null)
        {
            missing.Add(file);
            continue;
        }

        var q = built.Value.Query;
        var meta = TrackMetadata.Read(built.Value.FilePath)
                   ?? TrackMetadata.Empty(q.Artist, q.Title, q.SpotifyTrackId);
        var patched = meta.ApplyPatch(body.Patch);
        patched.Write(built.Value.FilePath);
        updated++;
    }

    return Results.Ok(new { updated, missing });
});

app.MapPost("/api/metadata/{name}/bulk-djprofile", (string name, BulkDjProfile body) =>
{
    // A profile without a style is refused before any file is touched.
    if (string.IsNullOrWhiteSpace(body.Profile.Style))
        return Results.BadRequest(new { error = "Wybierz styl." });

    var updated = 0;
    var missing = new List<string>();

    foreach (var file in body.Files.Distinct())
    {
        var built = catalog.BuildMetadataQuery(name, file);
        if (built is null)
        {
            missing.Add(file);
            continue;
        }

        var q = built.Value.Query;
        var meta = TrackMetadata.Read(built.Value.FilePath)
                   ?? TrackMetadata.Empty(q.Artist, q.Title, q.SpotifyTrackId);

        // Replaces any profile with the same style, compared case-insensitively, and appends the
        // new one; example: existing Psy and Goa with new psy gives Goa, psy.
        var profiles = (meta.DjingStyleProfiles ?? [])
            .Where(p => !string.Equals(p.Style, body.Profile.Style, StringComparison.OrdinalIgnoreCase))
            .Append(body.Profile)
            .ToList();

        // The patch sets DjingStyleProfiles and passes null for every other field.
        var patched = meta.ApplyPatch(new(null, null, Genres: null, Moods: null, Styles: null,
            Classifications: null, DjingStyleProfiles: profiles));
        patched.Write(built.Value.FilePath);
        updated++;
    }

    return Results.Ok(new { updated, missing });
});

app.MapPost("/api/metadata/{name}/bulk-export", async (
    string name,
    BulkFiles body) =>
{
    // Export settings fall back to ExportSettings.Default when none are saved.
    var settings = LoadSettings();
    var export = settings.Export ?? ExportSettings.Default();

    if (string.IsNullOrWhiteSpace(export.CollectionDirectory))
        return Results.BadRequest(new { error = "Nie ustawiono folderu kolekcji — Ustawienia → Kolekcja i export." });

    var target = export.CollectionDirectory;
    try
    {
        // CreateDirectory also succeeds when the folder already exists.
        Directory.CreateDirectory(target);
    }
    catch (Exception ex)
    {
        return Results.BadRequest(new { error = "Nie mogę utworzyć folderu kolekcji: " + ex.Message });
    }

    // Null field or comment-part lists mean all fields and all comment parts.
    var tagOptions = new AudioTagWriter.Options(
        export.Fields?.ToHashSet() ?? ExportSettings.AllFields.ToHashSet(),
        export.CommentParts?.ToHashSet() ?? ExportSettings.AllCommentParts.ToHashSet(),
        export.KeyFormat,
        export.GenreIncludesStyles);

    // Each lookup maps a stored id to its display name, returning null for an unknown id.
    AudioTagWriter.Names names = new(
        Kreacja: id => settings.Kreacje.FirstOrDefault(k => k.Id == id)?.Name,
        Okazja: id => (settings.SetTimes ?? []).FirstOrDefault(k => k.Id == id)?.Name,
        PsytranceStyle: id => settings.DjingStyles.FirstOrDefault(k => k.Id == id)?.Name);

    var results = new List<object>();

    foreach (var file in body.Files.Distinct())
    {
        var built = catalog.BuildMetadataQuery(name!, file);
        if (built is null)
        {
            results.Add(new { file, exported = false, reason = "nie ma takiego pliku" });
            continue;
        }

        var q = built.Value.Query;
        var meta = TrackMetadata.Read(built.Value.FilePath)
                   ?? TrackMetadata.Empty(q.Artist, q.Title, q.SpotifyTrackId);

        // The collection file name is built from artist and title, keeping the source file's
        // extension.
        var baseName = DownloaderPaths.TrackBaseName(q.Artist, q.Title);
        var destination = Path.Combine(target, baseName + Path.GetExtension(q.FilePath));

        // Już jest w kolekcji — nie ruszam: ani nie nadpisuję, ani nie zmieniam nazwy.
        if (File.Exists(destination))
        {
            results.Add(new { file, exported = false, reason = "w kolekcji jest już " + Path.GetFileName(destination) });
            continue;
        }

        // Example: a file removed from the session whose ExportedPath still exists is reported as
        // already exported instead of being retagged.
        try
        {
            // Plik zniknął z sesji, a ExportedPath wciąż istnieje — utwór był już wyeksportowany.
            if (meta.ExportedPath is not null
                && File.Exists(meta.ExportedPath)
                && !File.Exists(Path.Combine(catalog.ResolveDirectory(name!), file)))
            {
                results.Add(new { file, exported = false, reason = "już wyeksportowany" });
                continue;
            }

            // Tags are written into the session file before it is moved, so the file arriving in
            // the collection already carries them; the returned list names the written tags for
            // the log and response.
            var written = AudioTagWriter.Write(q.FilePath, meta, tagOptions, names);

            File.Move(q.FilePath, destination);
            var exportedAt = DateTimeOffset.UtcNow;
            // The metadata record keeps the export time and destination, which the
            // already-exported check above relies on next time.
            var exportedMeta = meta with { ExportedAtUtc = exportedAt, ExportedPath = destination };
            exportedMeta.Write(built.Value.FilePath);
            string? dbWarning = null;
            // A database failure does not undo the move; the file still counts as exported and the
            // failure is returned as dbWarning.
            try
            {
                using var db = CreateDbContext();
                await TrackPersistenceService.MarkExportedAsync(
                    db, q.SpotifyTrackId, q.Title, q.Artist, exportedAt);
            }
            catch (Exception ex)
            {
                dbWarning = "eksport udany, ale zapis do bazy się nie powiódł: " + ex.GetBaseException().Message;
                queue.Log($"[{name}] {q.Artist} - {q.Title}: MarkExportedAsync nieudany: {ex.GetBaseException().Message}");
            }
            queue.Log($"[{name}] {q.Artist} - {q.Title}: export → {destination} (tagi: {string.Join(", ", written)})");
            results.Add(new { file, exported = true, to = destination, tags = written, dbWarning });
        }
        catch (Exception ex)
        {
            queue.Log($"[{name}] {q.Artist} - {q.Title}: export nieudany: {ex.GetBaseException().Message}");
            results.Add(new { file, exported = false, reason = ex.GetBaseException().Message });
        }
    }

    // Always 200 with one entry per distinct file, even when every export failed.
    return Results.Ok(results);
});
