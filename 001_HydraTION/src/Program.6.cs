/*
 * Runs the local web service's HTTP API: it sets up and reports local audio analysis, serves
 * waveform previews from a per-file cache, proxies catalogue search, similar-track, track and
 * playlist calls, queues media downloads, and reads, refreshes and edits track metadata. Catalogue
 * handlers build a fresh client through cosineClient and send every failure to errorProblem, which
 * records it with observeError and picks a status code. Every metadata handler first resolves the
 * session name and file through catalog.BuildMetadataQuery. Manual refreshes are serialised by
 * metadataGate.
 */
using System.Linq.Expressions;
using System.Threading.Channels;
using Microsoft.AspNetCore.Mvc;
using SpotifyAPI.Web;
using Soulseek;
using TagLib;
using EvdaVo.HydraTION.Cosine;
using EvdaVo.HydraTION.Dashboard.Services;
using EvdaVo.HydraTION.Export;
using EvdaVo.HydraTION.I18n;
using EvdaVo.HydraTION.Metadata;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Tags;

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
            extensions: ErrorExtensions(ErrorBody(occurrence), e)),
        _ => Results.Problem(ex.GetBaseException().Message, statusCode: StatusCodes.Status500InternalServerError,
            extensions: ErrorExtensions(ErrorBody(occurrence), ex))
    };
}
// Builds a new client on every call, so a changed API key applies from the next request on. The
// health epoch is captured before the client exists and passed with every outcome; a null failure
// is reported as success.
CosineClubClient cosineClient()
{
    long epoch = serviceHealth.Epoch("cosine");
    var client = CosineClubClient.Create(credentialsStore.CosineClubApiKey);
    client.Outcome = f => serviceHealth.Report("cosine", "search", f is null, f?.Message, epoch);
    return client;
}

// canInstall is false on Windows, which matches the install endpoint returning 404 there.
app.MapGet("/api/settings/local-analysis", () =>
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
app.MapPost("/api/settings/shared-tag-consent", async (SharedTagConsentBody body, CancellationToken ct) =>
{
    var (saved, saveError) = await exportFolders.SetSharedTagConsentAsync(body.Granted, ct);
    return saved ? Results.Ok(new { code = saveError })
        : Results.Conflict(new { error = EvdaVo.HydraTION.I18n.ApiText.Pl("msg.api.consent_save_failed"), textCode = "consent_save_failed", code = saveError });
});

app.MapGet("/api/records/{name}/waveform", async (string name, [FromQuery] string? file, int? count, CancellationToken ct) =>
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

app.MapPost("/api/settings/install-local-analysis", async (CancellationToken ct) =>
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
    var s = currentSettings();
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

app.MapPost("/api/cosine/downloads/clear", () =>
{
    cosineDownloads.ClearFinished();
    return Results.Ok(new { ok = true });
});

// ----- Metadata (#4) -------------------------------------------------------
app.MapGet("/api/records/{name}/metadata", (string name, [FromQuery] string? file) =>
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

app.MapPost("/api/records/{name}/metadata/refresh", async (string name, [FromQuery] string? file, CancellationToken ct) =>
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
        var meta = await MetadataClient().FetchIntoSidecarAsync(q, audioPath, ct);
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
app.MapMethods("/api/records/{name}/metadata", new[] { "PUT" }, (string name, [FromQuery] string? file, MetadataEdit edit, HttpResponse response) =>
{
    var query = catalog.BuildMetadataQuery(name, file);
    if (query is null) return Results.NotFound(new { error = EvdaVo.HydraTION.I18n.ApiText.Pl("msg.api.file_not_in_session"), textCode = "file_not_in_session" });
    var (q, audioPath) = query.Value;
    var existing = TrackMetadata.ReadOrEmpty(audioPath, q.Artist, q.Title, q.SpotifyTrackId);
    if (TagNameValidation.FirstInvalidNew(edit.Tags, [.. existing.Tags ?? Array.Empty<string>(), .. currentSettings().Tags]) is { } badEdit)
        return TagRejection(badEdit);
    IReadOnlyList<ScaleWarning> scaleWarnings;
    // WithEdits returns the updated metadata and fills scaleWarnings; the file is written before
    // the warnings are attached to the response.
    var updated = existing.WithEdits(edit, out scaleWarnings);
    updated.Write(audioPath);
    PublishScaleWarnings(response, scaleWarnings);
    return Results.Ok(updated);
});

// PATCH validates only the tags it adds, against the same combined list as PUT, and then writes
// and publishes warnings in the same order.
app.MapPatch("/api/records/{name}/metadata", (string name, [FromQuery] string? file, MetadataPatch patch, HttpResponse response) =>
{
    var query = catalog.BuildMetadataQuery(name, file);
    if (query is null) return Results.NotFound(new { error = EvdaVo.HydraTION.I18n.ApiText.Pl("msg.api.file_not_in_session"), textCode = "file_not_in_session" });
    var (q, audioPath) = query.Value;
    var existing = TrackMetadata.ReadOrEmpty(audioPath, q.Artist, q.Title, q.SpotifyTrackId);
    if (TagNameValidation.FirstInvalidNew(patch.AddTags, [.. existing.Tags ?? Array.Empty<string>(), .. currentSettings().Tags]) is { } badPatch)
        return TagRejection(badPatch);
    IReadOnlyList<ScaleWarning> scaleWarnings;
    var updated = existing.ApplyPatch(patch, out scaleWarnings);
    updated.Write(audioPath);
    PublishScaleWarnings(response, scaleWarnings);
    return Results.Ok(updated);
});
