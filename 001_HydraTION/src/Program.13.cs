/*
 * Runs a small web API with two endpoints and a metadata helper. The tracks endpoint lists tracks
 * and can filter them by state. The settings endpoint validates the request, checks any export
 * folder change, and merges the request with the stored settings before saving. The metadata
 * helper fetches provider data for one job under a shared gate, reports provider health, and
 * builds a short localized summary. Every error response carries a localized message, a text code
 * and its arguments or details.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using EvdaVo.HydraTION;
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.Dashboard.Services;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

app.MapGet("/api/tracks", async (string? state, CancellationToken ct) =>
{
    // Unknown states are rejected before the database is opened; a null state lists every track.
    if (state != null && !TrackState.All.Contains(state))
    {
        var stateArg = I18n.ConsoleText.Args(("state", state ?? ""), ("allowed", string.Join(", ", TrackState.All)));
        return Results.BadRequest(new {
            error = I18n.ApiText.Pl("msg.api.unknown_track_state",
                (IReadOnlyDictionary<string, object?>?)stateArg),
            textCode = "unknown_track_state",
            @params = stateArg });
    }
    // The context is disposed when the handler returns, which is after ToListAsync has
    // materialized the rows.
    using var db = OpenDownloaderDb();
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
        var maxArg = I18n.ConsoleText.Args(("max", 1000));
        return Results.BadRequest(new {
            error = I18n.ApiText.Pl("msg.api.invalid_auto_check_interval", maxArg),
            textCode = "invalid_auto_check_interval",
            @params = maxArg });
    }
    // A null language passes here and later keeps the stored language.
    if (body.Language != null && !I18n.I18nPacks.IsSupported(body.Language))
    {
        return Results.BadRequest(new {
            error = I18n.ApiText.Pl("msg.api.invalid_language"),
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
            error = I18n.ApiText.Pl("msg.api.no_fields"),
            textCode = "no_fields",
            code = "no_fields" });
    }

    var current = LoadSettings();
    var currentExport = current.Export ?? ExportSettings.Default();
    var wantedExport = body.Export ?? ExportSettings.Default();
    // Folder errors give 400 and warnings give 409, so consents are reconciled only for a change
    // that passed both checks.
    var check = await exportFolders.CheckChangeAsync(currentExport, wantedExport, ct);
    if (check.Errors.Count > 0)
    {
        return Results.BadRequest(new {
            error = I18n.ApiText.Pl("msg.api.folder_validation_failed"),
            textCode = "folder_validation_failed",
            code = "folder_validation_failed",
            errors = check.Errors });
    }
    // A null or false confirmWarnings both count as unconfirmed.
    if (check.Warnings.Count > 0 && confirmWarnings != true)
    {
        return Results.Conflict(new {
            error = I18n.ApiText.Pl("msg.api.warnings_need_confirmation"),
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
            YtDlpPath = NormalizeToolPath(body.Cosine.YtDlpPath)
        },
        (body.Analyzer ?? AnalyzerSettings.Default()).Normalized(),
        body.AutoCheckIntervalHours,
        null,
        body.Language ?? LoadSettings().Language,
        current.TagDefinitions);
    return Results.Ok(SaveSettings(settings, false));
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
        var metadata = await MetadataFetcher().FetchIntoSidecarAsync(query, job.SidecarPath, ct);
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

        return MetadataSummaryText.Render(CurrentLanguage(), parts, succeeded, failed);
    }
    finally
    {
        metadataGate.Release();
    }
}

// Run blocks until the host shuts down.
app.Run();
