/*
 * Request handlers that turn catalog, queue and database operations into HTTP results. Most track
 * handlers call one catalog operation and map its exceptions to status codes: locked audio gives
 * 409 with the skipped files, a failed audio removal is recorded and gives 500, a missing file or
 * session gives 404, and argument or IO errors give 400. The handlers share the catalog, queue,
 * audio-removal and journal state held on the partial class. MakePhantom passes IsTrackBusy to the
 * catalog so it can ask the queue whether a track is still being worked on. Each template handler
 * opens its own database context, which is disposed when the request ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

using EvdaVo.HydraTION.Dashboard;
using EvdaVo.HydraTION.Dashboard.DTO;
using EvdaVo.HydraTION.Dashboard.Services;
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.I18n;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;

public partial class Program {
    private sealed partial class EndpointHandlers {
        /// <summary>
        /// Returns the updater's result as 200. A missing file becomes a plain 404. Any other
        /// exception is recorded and returned as 400 with the recorded occurrence's code, title,
        /// modal flag and id attached.
        /// </summary>
        internal async Task<IResult> UpdatePlaylistAsync(string name, PlaylistUpdater updater, CancellationToken ct) {
            try {
                return Results.Ok(await updater.UpdateAsync(name, ct));
            } catch (FileNotFoundException ex) {
                // A missing playlist file is reported without creating an error occurrence.
                return Results.NotFound(ApiError.Body(ex.Message, ex, "update_playlist"));
            } catch (Exception ex) {
                // RecordError may return null; then code, catalogTitle and errorId are sent as
                // null and shown as false.
                ErrorOccurrence? occurrence = RecordError(ex);
                // GetBaseException makes the message come from the innermost exception rather than
                // from a wrapper.
                return Results.BadRequest(ApiError.Localized(
                    ApiError.Body(ex.GetBaseException().Message, ex, "update_playlist",
                        ("code", occurrence?.Code),
                        ("catalogTitle", occurrence?.Title),
                        ("shown", occurrence?.Modal ?? false),
                        ("errorId", occurrence?.Id)),
                    ex, CurrentLanguage()));
            }
        }

        /// <summary>
        /// Passes the file, status and trash flag to the catalog and maps its exceptions to the
        /// shared status codes.
        /// </summary>
        internal IResult SetPhantom(string name, PhantomBody body) {
            try {
                catalog.SetPhantomStatus(name, body.File, body.Status, body.Trash);
                return Results.Ok(new { ok = true });
            } catch (AudioLockedException ex) {
                return Results.Json(new { code = "audio_locked", skippedLocked = ex.Files }, statusCode: 409);
            } catch (AudioRemovalFailedException ex) {
                RecordAudioRemovalFailure(ex);
                return Results.Json(new { code = "audio_remove_failed", file = ex.File, fileCount = ex.FileCount }, statusCode: 500);
            } catch (FileNotFoundException ex) {
                return Results.NotFound(ApiError.Body(ex.Message, ex, "set_phantom"));
            } catch (Exception ex) when (ex is ArgumentException or IOException) {
                return Results.BadRequest(ApiError.Body(ex.Message, ex, "set_phantom"));
            }
        }

        /// <summary>
        /// A non-null Refusal becomes a 409 whose code is the refusal prefixed with "phantom_" (a
        /// refusal "x" gives "phantom_x"), with SharedWith as the title.
        /// </summary>
        internal IResult MakePhantom(string name, RemoveFileBody body) {
            try {
                PhantomRules rules = catalog.MakePhantom(name, body.File, exportRunner.Exclusion, IsTrackBusy);
                return rules.Refusal == null
                    ? Results.Ok(new { ok = true })
                    : Results.Json(new { code = "phantom_" + rules.Refusal, title = rules.SharedWith }, statusCode: 409);
            } catch (AudioLockedException ex) {
                return Results.Json(new { code = "audio_locked", skippedLocked = ex.Files }, statusCode: 409);
            } catch (AudioRemovalFailedException ex) {
                RecordAudioRemovalFailure(ex);
                return Results.Json(new { code = "audio_remove_failed", file = ex.File, fileCount = ex.FileCount }, statusCode: 500);
            }
        }

        /// <summary>Czy kolejka wciąż pracuje nad utworem o danym kluczu w katalogu sesji
        /// (pobieranie w toku albo oczekujące/trwające metadane).</summary>
        internal bool IsTrackBusy(string directory, string key) {
            // Returns false at once when the queue has no engine. Otherwise an item counts only if
            // its session directory matches ignoring case and its artist-and-title lock key equals
            // the given key. A matching item is busy while its download is not final, and also
            // after a final download while its metadata is still queued or running.
            return queue.HasEngine && queue.Snapshot().Items.Any(i =>
                string.Equals(i.SessionDirectory, directory, StringComparison.OrdinalIgnoreCase)
                && AudioRemoval.LockKey(DownloaderPaths.TrackBaseName(i.Artist, i.Title)) == key
                && (!i.State.IsFinal() || i.Metadata is MetadataState.Pending or MetadataState.Running));
        }

        /// <summary>
        /// After the catalog swaps in the alternative, a metadata job for the taken file is queued
        /// when auto-metadata is on. If the session or a metadata query cannot be found, the job is
        /// skipped and the swap is still reported as a success.
        /// </summary>
        internal async Task<IResult> TakeAlternativeAsync(string name, AlternativeBody body, CancellationToken ct) {
            try {
                string taken = await catalog.TakeAlternativeAsync(name, body.File, ct);
                if (queue.AutoMetadata) {
                    SessionDetail? session = catalog.GetSession(name);
                    if (session is not null && catalog.BuildMetadataQuery(name, taken) is { } found) {
                        MetadataQuery query = found.Item1;
                        try {
                            queue.EnqueueMetadata([
                                new MetadataJob(
                                    session.Summary.Directory,
                                    query.FilePath,
                                    new PlaylistTrack(query.Title, [query.Artist], query.Duration ?? TimeSpan.Zero,
                                        query.SpotifyTrackId ?? "", "", ""),
                                    found.Item2)
                            ]);
                        } catch (InvalidOperationException ex) {
                            // An enqueue failure is only logged, so the alternative that was
                            // already taken is still returned as 200.
                            queue.LogKey("msg.log.err.metadata_loop.01", ("track", taken), ("detail", ex.Message));
                        }
                    }
                }
                return Results.Ok(new { file = taken });
            } catch (AudioLockedException ex) {
                return Results.Json(new { code = "audio_locked", skippedLocked = ex.Files }, statusCode: 409);
            } catch (AudioRemovalFailedException ex) {
                RecordAudioRemovalFailure(ex);
                return Results.Json(new { code = "audio_remove_failed", file = ex.File, fileCount = ex.FileCount }, statusCode: 500);
            } catch (FileNotFoundException ex) {
                return Results.NotFound(ApiError.Body(ex.Message, ex, "take_alternative"));
            } catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException) {
                // When the exception wraps another, the inner one is written to the error journal
                // before the 400 is returned.
                if (ex.InnerException is { } inner) {
                    errorJournal.Record(inner, "POST /api/sessions/{name}/alternative/take", "wyjatek", null, null, false, false);
                }
                return Results.BadRequest(ApiError.Body(ex.Message, ex, "take_alternative"));
            }
        }

        /// <summary>
        /// Uses the same exception-to-status mapping as TakeAlternativeAsync but queues no metadata
        /// work.
        /// </summary>
        internal async Task<IResult> DropAlternativeAsync(string name, AlternativeBody body, CancellationToken ct) {
            try {
                await catalog.DropAlternativeAsync(name, body.File, ct);
                return Results.Ok(new { ok = true });
            } catch (AudioLockedException ex) {
                return Results.Json(new { code = "audio_locked", skippedLocked = ex.Files }, statusCode: 409);
            } catch (AudioRemovalFailedException ex) {
                RecordAudioRemovalFailure(ex);
                return Results.Json(new { code = "audio_remove_failed", file = ex.File, fileCount = ex.FileCount }, statusCode: 500);
            } catch (FileNotFoundException ex) {
                return Results.NotFound(ApiError.Body(ex.Message, ex, "drop_alternative"));
            } catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException) {
                return Results.BadRequest(ApiError.Body(ex.Message, ex, "drop_alternative"));
            }
        }

        internal IResult SetLock(string name, LockBody body) {
            try {
                LockChange change = catalog.SetLock(name, body.File, body.Locked);
                // An archive note is built only when the change is Unlocked and the session
                // directory resolves. It uses the directory's folder name and the base name of the
                // file.
                string? archiveNote = change == LockChange.Unlocked && catalog.ResolveDirectory(name) is { } directory
                    ? audioRemoval.PlannedArchiveNote(Path.GetFileName(directory), StatePrefix.BaseNameOf(body.File))
                    : null;
                (int status, Dictionary<string, object> response) = LockApiResponse.From(change, body.Locked, archiveNote);
                return Results.Json(response, statusCode: status);
            } catch (FileNotFoundException ex) {
                return Results.NotFound(ApiError.Body(ex.Message, ex, "set_protection"));
            } catch (ArgumentException ex) {
                return Results.BadRequest(ApiError.Body(ex.Message, ex, "set_protection"));
            }
        }

        /// <summary>
        /// When SessionInfo.Read returns null, the response falls back to empty phrase and quality
        /// strings, parallelism 3 and an empty list.
        /// </summary>
        internal IResult GetSessionSettings(string name) {
            string? directory = catalog.ResolveDirectory(name);
            if (directory == null) {
                return Results.NotFound(new { error = ApiText.Pl("msg.api.unknown_session", null), textCode = "unknown_session" });
            }
            SessionInfo? info = SessionInfo.Read(directory);
            return Results.Ok(new {
                preferPhrases = info?.PreferPhrases ?? "",
                rejectPhrases = info?.RejectPhrases ?? "",
                preferQuality = info?.PreferQuality ?? "",
                rejectQuality = info?.RejectQuality ?? "",
                parallelism = info?.Parallelism ?? 3,
                defaultKreacje = info?.DefaultKreacje ?? new List<string>()
            });
        }

        internal IResult SaveSessionSettings(string name, RedownloadBody body) {
            string? directory = catalog.ResolveDirectory(name);
            if (directory == null) {
                return Results.NotFound(new { error = ApiText.Pl("msg.api.unknown_session", null), textCode = "unknown_session" });
            }
            try {
                // The filter is built only to validate the four overrides; the result is
                // discarded, and an invalid value returns 400 before anything is written.
                QualityFilter.FromOverrides(
                    NormalizeOptional(body?.PreferPhrases),
                    NormalizeOptional(body?.RejectPhrases),
                    NormalizeOptional(body?.PreferQuality),
                    NormalizeOptional(body?.RejectQuality));
            } catch (ArgumentException ex) {
                return Results.BadRequest(ApiError.Body(ex.Message, ex, "save_session_settings"));
            }
            // The playlist URL is looked up only to seed a new SessionInfo when none exists yet.
            string playlistUrl = catalog.ListSessions(false).FirstOrDefault(s => s.Name == name)?.PlaylistUrl ?? "";
            // Existing settings are kept and only the four quality fields are replaced. A value
            // that NullIfBlank turns into null is stored as an empty string.
            SessionInfo info = (SessionInfo.Read(directory)
                    ?? new SessionInfo("", Path.GetFileName(directory), playlistUrl, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow,
                        false, 0, "", "", "", "", 3, null)) with {
                PreferPhrases = NormalizeOptional(body?.PreferPhrases) ?? "",
                RejectPhrases = NormalizeOptional(body?.RejectPhrases) ?? "",
                PreferQuality = NormalizeOptional(body?.PreferQuality) ?? "",
                RejectQuality = NormalizeOptional(body?.RejectQuality) ?? "",
                // A missing value gives 3, 0 becomes 1 and 12 becomes 8.
                Parallelism = Math.Clamp(body?.Parallelism ?? 3, 1, 8),
                DefaultKreacje = NormalizeKreacje(body?.DefaultKreacje)
            };
            info.Write(directory);
            return Results.Ok();
        }

        /// <summary>
        /// Returns either the selected items with a null error, or an empty list with an error
        /// message and, for a Spotify failure, the recorded occurrence. Failures are returned
        /// rather than thrown.
        /// </summary>
        internal async Task<(List<SelectionItem> items, string? error, ErrorOccurrence? occurrence)> ResolveTargetAsync(
            string targetKind, JsonElement target, CancellationToken ct) {
            if (targetKind == "playlist") {
                // A missing or blank playlistUrl returns the localized "link required" message
                // before the stored credentials are checked.
                string? playlistUrl = target.TryGetProperty("playlistUrl", out JsonElement urlElement) ? urlElement.GetString() : null;
                if (string.IsNullOrWhiteSpace(playlistUrl)) {
                    return (new List<SelectionItem>(), SpotifyStepException.T(CurrentLanguage(), "msg.spotify.link_required"), null);
                }
                if (credentialsStore.SpotifyCredentials is not { } credentials) {
                    return (new List<SelectionItem>(), SpotifyStepException.T(CurrentLanguage(), "msg.err.spotify_missing_for_playlist"), null);
                }
                (string clientId, string clientSecret) = credentials;
                try {
                    spotifyDiag.LogCredentials("store", clientId, clientSecret);
                    // Both creating the Spotify service and fetching its tracks happen inside the
                    // delegate, so a failure in either reaches the catch below.
                    List<PlaylistTrack> tracks = await serviceHealth.TrackSpotifyPlaylistAsync<List<PlaylistTrack>>(async () => {
                        SpotifyPlaylistService service = await SpotifyPlaylistService.CreateAsync(clientId, clientSecret, ct, spotifyDiag, null);
                        return await service.GetTracksAsync(playlistUrl, ct);
                    });
                    return (tracks.Select(SelectionItem.FromPlaylistTrack).ToList(), null, null);
                } catch (Exception ex) {
                    // The exception is recorded and its localized message is returned instead of
                    // propagating.
                    return (new List<SelectionItem>(), ApiError.Message(ex, CurrentLanguage()), RecordError(ex));
                }
            }
            if (targetKind == "selection") {
                // A missing items property, a non-array value, a null deserialization result and
                // an empty array all return the same message.
                if (!target.TryGetProperty("items", out JsonElement itemsElement) || itemsElement.ValueKind != JsonValueKind.Array) {
                    return (new List<SelectionItem>(), "Zaznacz przynajmniej jedną pozycję.", null);
                }
                // Web defaults allow camel-case property names to match regardless of case.
                List<SelectionItem> items = JsonSerializer.Deserialize<List<SelectionItem>>(
                    itemsElement.GetRawText(), new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? new List<SelectionItem>();
                return items.Count == 0
                    ? (new List<SelectionItem>(), "Zaznacz przynajmniej jedną pozycję.", null)
                    : (items, null, null);
            }
            // Any other kind returns an error that quotes the kind it received.
            return (new List<SelectionItem>(), "Nieznany tryb targetu: '" + targetKind + "'.", null);
        }

        internal async Task<IResult> ListTemplatesAsync(CancellationToken ct) {
            using DownloaderDbContext db = OpenDb();
            return Results.Ok((await SessionTemplateService.ListAsync(db, ct)).Select(TemplateJson));
        }

        internal async Task<IResult> CreateTemplateAsync(TemplateBody body, CancellationToken ct) {
            if (string.IsNullOrWhiteSpace(body.Name)) {
                return Results.BadRequest(new { error = ApiText.Pl("msg.api.template_name_required", null), textCode = "template_name_required" });
            }
            using DownloaderDbContext db = OpenDb();
            // The name is trimmed before saving. Target is serialized with default options (a
            // missing target goes as null and is stored as {}), while Filters uses webJson, so the
            // two stored JSON strings can differ in naming style.
            SessionTemplate template = await SessionTemplateService.CreateAsync(db, body.Name.Trim(), body.TargetKind,
                body.Target.ValueKind == JsonValueKind.Undefined ? null : JsonSerializer.Serialize(body.Target), JsonSerializer.Serialize(body.Filters, webJson), ct);
            // A newly created template cannot have runs yet, so its run count is fixed at 0.
            return Results.Ok(TemplateJson(new SessionTemplateService.TemplateWithRunCount(template, 0)));
        }

        internal async Task<IResult> UpdateTemplateAsync(long id, TemplateBody body, CancellationToken ct) {
            if (string.IsNullOrWhiteSpace(body.Name)) {
                return Results.BadRequest(new { error = ApiText.Pl("msg.api.name_required", null), textCode = "name_required" });
            }
            using DownloaderDbContext db = OpenDb();
            SessionTemplate? template = await SessionTemplateService.UpdateAsync(db, id, body.Name.Trim(), body.TargetKind,
                body.Target.ValueKind == JsonValueKind.Undefined ? null : JsonSerializer.Serialize(body.Target), JsonSerializer.Serialize(body.Filters, webJson), ct);
            if (template == null) {
                return Results.NotFound(new { error = ApiText.Pl("msg.api.unknown_template", null), textCode = "unknown_template" });
            }
            // The run count is recounted from the download sessions that reference this template
            // id.
            int runCount = await db.DownloadSessions.CountAsync(s => s.TemplateId == id, ct);
            return Results.Ok(TemplateJson(new SessionTemplateService.TemplateWithRunCount(template, runCount)));
        }

        internal async Task<IResult> DeleteTemplateAsync(long id, CancellationToken ct) {
            using DownloaderDbContext db = OpenDb();
            // The service reports false when no template has this id, which becomes 404.
            return await SessionTemplateService.DeleteAsync(db, id, ct)
                ? Results.Ok()
                : Results.NotFound(new { error = ApiText.Pl("msg.api.unknown_template", null), textCode = "unknown_template" });
        }
    }
}
