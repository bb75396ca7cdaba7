/*
 * Three dashboard handlers share one flow: resolve the session's export request, then send each
 * distinct requested file through the catalog's metadata lookup. Preview turns each file into an
 * ExportPreview.Input and returns counts, sizes, per-file flags and summary notes without calling
 * the export runner. Export hands each file to the export runner, stamps successful tracks in
 * their tags and in the database, logs every outcome and may then regenerate the XML. The
 * standalone regeneration handler maps the regeneration status to HTTP responses. Both preview and
 * export match takeover filenames by ordinal comparison.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using EvdaVo.HydraTION.Dashboard;
using EvdaVo.HydraTION.Dashboard.Services;
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.Export;
using EvdaVo.HydraTION.Models;

public partial class Program
{
    private sealed partial class ExportRoutes
    {
        /// <summary>
        /// Any error from ResolveExportRequest is returned as is. Otherwise each distinct requested
        /// file becomes exactly one input, so a name repeated in body.Files is evaluated and
        /// counted once.
        /// </summary>
        internal async Task<IResult> PreviewExportAsync(RekordboxExportBody body, CancellationToken ct)
        {
            var (err, request) = await ResolveExportRequest(body.Session, ct);
            if (err is not null) return err;
            var ins = new List<ExportPreview.Input>();
            var folder = onLoanExportFolder(body.Session);
            // A null takeover list means no file is taken over. Comparison is ordinal, so "A.mp3"
            // and "a.mp3" are different entries.
            var takeOver = body.Takeover?.ToHashSet(StringComparer.Ordinal) ?? new HashSet<string>();
            foreach (var file in (body.Files ?? new List<string>()).Distinct())
            {
                var built = catalog.BuildMetadataQuery(body.Session, file);
                // If the catalog cannot build a query, the file still gets an input with no path,
                // empty artist and title and empty metadata. The evaluation therefore sees it
                // instead of it silently dropping out of the selection.
                if (built is not (var query, var resolved))
                {
                    ins.Add(new ExportPreview.Input(file, null, "", "", null, TrackMetadata.Empty("", ""), null, false));
                    continue;
                }
                ins.Add(new ExportPreview.Input(file, query.FilePath, query.Artist, query.Title, query.SpotifyTrackId,
                    TrackMetadata.ReadOrEmpty(resolved, query.Artist, query.Title, query.SpotifyTrackId), folder,
                    takeOver.Contains(file)));
            }
            // All inputs are evaluated together against the resolved request. The results give the
            // selected and export lists, total size, alias figures and skip records used below.
            var preview = await ExportPreview.EvaluateAsync(dbFactory, ins, request, ct);
            // The XML carry flags and the reimport plan are computed only when XML export is
            // available and personal tags are on. Otherwise xmlCarries keeps its default value and
            // reimportMode stays null, so the response reports xml_reimport as null.
            var xmlCarries = exportXmlAvailable && request.PersonalTags
                ? LandalorCommentBlock.XmlCarries(request.Options.Fields, request.Options.CommentParts,
                    request.PersonalTags)
                : default;
            // Loaded settings without an Export section fall back to ExportSettings.Default(). The
            // last argument tells the plan whether the rating field is among the selected fields.
            var reimportMode = exportXmlAvailable && request.PersonalTags
                ? await RekordboxXmlReimportPlan.DescribeAsync(dbFactory, request.TargetDirectory,
                    (loadSettings().Export ?? ExportSettings.Default()).EffectiveReimportMode,
                    request.Options.Fields.Contains("rating"), ct)
                : null;
            // mp3Rating counts every entry with HasRating whatever its extension, and noRating
            // counts the rest, so the two always sum to toExport. m4aRating counts every m4a
            // entry, but only when personal tags and the rating field are both on. canReveal is
            // true only on macOS.
            return Results.Ok(new
            {
                selected = preview.Selected,
                toExport = preview.Export.Count,
                sizeBytes = preview.SizeBytes,
                folder = request.TargetDirectory,
                canReveal = OperatingSystem.IsMacOS(),
                alias_mode = StyleEntries.PredictMode(request.TargetDirectory),
                alias_entries = preview.AliasEntries,
                alias_bytes = StyleEntries.PredictMode(request.TargetDirectory) == "copy"
                    ? preview.AliasCopyBytes : 0L,              // tylko pod trybem 'copy'
                personalTags = request.PersonalTags,
                xml_planned = exportXmlAvailable && request.PersonalTags,
                xml_carries = new { colour = xmlCarries.Colour,
                                    rating_flac_m4a = xmlCarries.RatingFlacM4a },
                xml_reimport = reimportMode is null ? null
                    : new
                    {
                        mode = reimportMode.Mode,
                        first_export = reimportMode.FirstExport,
                        at_risk = reimportMode.AtRisk,
                        at_risk_unrated = reimportMode.AtRiskUnrated
                    },
                fields = ExportSettings.AllFields.Where(request.Options.Fields.Contains),
                export = preview.Export.Select(i => new
                {
                    file = i.File, extension = i.Extension, sizeBytes = i.SizeBytes,
                    hasRating = i.HasRating, ratingNotWritten = i.RatingNotWritten,
                    blockDropped = i.BlockDropped,
                    missing = i.Missing,
                    commentMarker = i.CommentMarker
                }),
                skipped = preview.Skipped.Select(x => new
                {
                    file = x.File, code = x.Code, reason = x.Reason, extension = x.Extension,
                    otherSession = OtherOut(x.OtherSession),
                    files = x.Files?.Select(Path.GetFileName),
                    batch = x.Batch
                }),
                notes = new
                {
                    flacRating = preview.Export.Count(i => i.RatingNotWritten && i.Extension == "flac"),
                    m4aRating = request.PersonalTags && request.Options.Fields.Contains("rating")
                        ? preview.Export.Count(i => i.Extension == "m4a") : 0,
                    mp3Rating = preview.Export.Count(i => i.HasRating),
                    noRating = preview.Export.Count(i => !i.HasRating),
                    blockTrimmed = preview.Export.Count(i => i.BlockDropped.Count > 0),
                    missingData = preview.Export.Count(i => i.Missing.Count > 0),
                    commentMarker = preview.Export.Count(i => i.CommentMarker),
                    multiStyle = preview.Export.Count(i => i.MultiStyle),
                    retag = preview.Export.Count(i => i.Retag),
                    unratedMain = preview.Export.Count(i => i.UnratedMain),
                    unratedReasons = new
                    {
                        fieldOff = preview.Export.Count(i => i.UnratedReason == "field_off"),
                        noConsent = preview.Export.Count(i => i.UnratedReason == "no_consent"),
                        noMainRating = preview.Export.Count(i => i.UnratedReason == "no_main_rating")
                    },
                    unratedMainOtherRated = preview.Export.Count(i => i.UnratedMainOtherRated)
                }
            });
        }

        /// <summary>
        /// Regeneration requires both export and XML export to be available; otherwise it returns
        /// 503. A zero wait is passed here, whereas the post-export path passes exportXmlLockWait.
        /// </summary>
        internal async Task<IResult> RegenerateXmlAsync(CancellationToken ct)
        {
            if (!exportAvailable || !exportXmlAvailable) return Results.Json(new { code = "export_xml_not_available" }, statusCode: 503);
            var outcome = await rekordboxXml.RunAsync(TimeSpan.Zero, ct);
            // No folder and an invalid folder both give 400, the invalid case including its
            // findings. Busy gives 409, and every other status is reported as success.
            return outcome.Status switch
            {
                RekordboxXmlRegeneration.Status.NoExportFolder => Results.BadRequest(new { code = "no_export_folder" }),
                RekordboxXmlRegeneration.Status.FolderInvalid => Results.BadRequest(new { code = "export_folder_invalid", findings = outcome.Findings }),
                RekordboxXmlRegeneration.Status.Busy => Results.Json(new { code = "export_in_progress" }, statusCode: 409),
                _ => Results.Ok(RegenOut(outcome))
            };
        }

        /// <summary>
        /// Every distinct file gets its own result entry, so one failing track never stops the rest
        /// of the batch.
        /// </summary>
        internal async Task<IResult> ExportAsync(RekordboxExportBody body, CancellationToken ct)
        {
            var (err, request) = await ResolveExportRequest(body.Session, ct);
            if (err is not null) return err;
            var results = new List<object>();
            var ownerSession = onLoanExportFolder(body.Session);
            var takeOver = body.Takeover?.ToHashSet(StringComparer.Ordinal) ?? new HashSet<string>();
            var anyOk = false;
            foreach (var file in (body.Files ?? new List<string>()).Distinct())
            {
                var built = catalog.BuildMetadataQuery(body.Session, file);
                // A null query or a query without a file path gives no export attempt. The catalog
                // decides between "phantom" and "missing_file".
                if (built?.Item1.FilePath is null)
                {
                    results.Add(new { file, code = catalog.IsPhantomFile(body.Session, file) ? "phantom" : "missing_file" });
                    continue;
                }
                // Safe to unwrap because the check above returned early for a null result.
                var (q, resolved) = built.Value;
                var meta = TrackMetadata.ReadOrEmpty(resolved, q.Artist, q.Title, q.SpotifyTrackId);
                ExportOutcome outcome;
                // Cancellation is rethrown and aborts the whole request. Any other exception is
                // logged with its innermost message, recorded as failed, and the loop moves on.
                try
                {
                    outcome = await exportRunner.RunAsync(new ExportItem(q.FilePath, q.Artist, q.Title,
                        q.SpotifyTrackId, meta, ownerSession, takeOver.Contains(file)), request, ct);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    queue.Log($"[{body.Session}] {q.Artist} - {q.Title}: export nieudany: {ex.GetBaseException().Message}");
                    results.Add(new { file, code = "failed", reason = "exception" });
                    continue;
                }
                // anyOk later decides whether XML regeneration runs. A file whose main copy was
                // exported counts even if the overall outcome is not Ok.
                if (outcome.Ok || outcome.MainExported) anyOk = true;
                if (outcome.Code == "ready_for_import" || outcome.MainExported)
                {
                    // One timestamp is used for both the tag write and the database mark so the
                    // two agree. The exported path prefers MainDestination and falls back to
                    // Destination.
                    var exportedAt = DateTimeOffset.UtcNow;
                    try
                    {
                        (meta with { ExportedAtUtc = exportedAt,
                            ExportedPath = outcome.MainDestination ?? outcome.Destination })
                            .Write(resolved);
                        // The track is marked by Spotify id, title and artist.
                        using var db = dbFactory();
                        await TrackPersistenceService.MarkExportedAsync(
                            db, q.SpotifyTrackId, q.Title, q.Artist, exportedAt, ct);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // The copy already exists at this point, so a failed marker write is only
                        // logged. The result entry below still reports the runner's outcome.
                        queue.Log($"[{body.Session}] {q.Artist} - {q.Title}: kopia gotowa, ale zapis znacznika eksportu się nie powiódł: {ex.GetBaseException().Message}");
                    }
                }
                // Example log line: "[s1] Artist - Title: export Rekordbox → ok /dest/x.mp3 (tagi:
                // title, rating…)". The reason, destination and tag segment each appear only when
                // present, and the tag segment only when Written is non-empty.
                queue.Log($"[{body.Session}] {q.Artist} - {q.Title}: export Rekordbox → {outcome.Code}{(outcome.Reason is null ? "" : " (" + outcome.Reason + ")")}{(outcome.Destination is null ? "" : " " + outcome.Destination)}" +
                    (outcome.Written is { Count: > 0 } w ? $" (tagi: {string.Join(", ", w)}{SkippedSuffix(outcome.Skipped ?? Array.Empty<string>())})" : ""));
                // Empty lists are turned into null, and file paths are reduced to bare file names
                // before they go into the response.
                results.Add(new
                {
                    file,
                    code = outcome.Code,
                    reason = outcome.Reason,
                    exportId = outcome.ExportId,
                    destination = outcome.Destination,
                    written = outcome.Written,
                    skipped = outcome.Skipped is { Count: > 0 } ? outcome.Skipped : null,
                    blockDropped = outcome.BlockDropped is { Count: > 0 } ? outcome.BlockDropped : null,
                    tokensDropped = outcome.TokensDropped is { Count: > 0 } ? outcome.TokensDropped : null,
                    tokensSkipped = outcome.TokensSkipped is { Count: > 0 }
                        ? outcome.TokensSkipped.Select(k => new { kind = k.Kind, name = k.Name, reason = k.Reason })
                        : null,
                    otherSession = OtherOut(outcome.OtherSession),
                    files = outcome.Files?.Select(Path.GetFileName),
                    aliasEntries = outcome.AliasEntries,
                    aliasCopied = outcome.AliasCopied,
                    orphans = outcome.Orphans is { Count: > 0 } ? outcome.Orphans : null
                });
            }
            // The XML is considered only when at least one file succeeded. With DeferXml set, the
            // results return without regeneration and the caller can request it separately.
            if (exportXmlAvailable && anyOk)
            {
                if (body.DeferXml == true)
                {
                    return Results.Ok(new { results });
                }
                // Post-export regeneration waits up to exportXmlLockWait for the lock, and its
                // result is returned next to the per-file results.
                var outcome = await rekordboxXml.RunAfterExportAsync(exportXmlLockWait, ct);
                return Results.Ok(new { results, xml = RegenOut(outcome) });
            }
            // Reached when XML export is unavailable or no file succeeded; only the per-file
            // results are returned.
            return Results.Ok(new { results });
        }
    }
}
