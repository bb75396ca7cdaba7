/*
 * Handles the dashboard's HTTP endpoints. Each handler turns a request into calls on the dashboard
 * database, the download queue, the session catalog, the transcoder or the CSV import helpers,
 * then maps the outcome and any caught exception to an HTTP result. Creating a session resolves
 * the target, saves a snapshot row, and for playlists builds a quality filter, enqueues a download
 * and writes the queue's session directory back to that row. Template runs and ad hoc sessions
 * both go through CreateSessionAsync. CSV preview and import share ParseCsvUpload and
 * CsvSessionName, so one upload yields the same session name and folder in both.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using EvdaVo.HydraTION;
using EvdaVo.HydraTION.Dashboard.DTO;
using EvdaVo.HydraTION.Dashboard.Services;
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.I18n;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;

public partial class Program
{
    private sealed partial class RouteHandlers
    {
        /// <summary>
        /// The URL is wrapped in a one-property JSON element so that ResolveTargetAsync, which also
        /// resolves stored template targets, can handle it. A failure returns 400 with the
        /// occurrence's code, title, modal flag and id. The shown field defaults to false when
        /// there is no occurrence.
        /// </summary>
        internal async Task<IResult> ResolvePlaylistAsync(PlaylistResolveBody body, CancellationToken ct)
        {
            var (items, error, occurrence) = await ResolveTargetAsync(
                "playlist",
                JsonSerializer.SerializeToElement(new { playlistUrl = body.PlaylistUrl }),
                ct);
            if (error != null)
                return Results.BadRequest(new { error, code = occurrence?.Code, catalogTitle = occurrence?.Title, shown = occurrence?.Modal ?? false, errorId = occurrence?.Id });
            return Results.Ok(items);
        }

        /// <summary>
        /// templateId is null for ad hoc sessions and holds the template's id when called from
        /// RunTemplateAsync. The snapshot row is saved before any download is attempted, so a
        /// filter or queue failure below still leaves that row in the database with no
        /// SessionDirectory set.
        /// </summary>
        internal async Task<IResult> CreateSessionAsync(long? templateId, TemplateBody body, CancellationToken ct)
        {
            using var db = OpenDashboardDb();
            // The target is resolved before anything is written, so a resolution error creates no
            // session row.
            var (items, error, occurrence) = await ResolveTargetAsync(body.TargetKind, body.Target, ct);
            if (error != null)
                return Results.BadRequest(new { error, code = occurrence?.Code, catalogTitle = occurrence?.Title, shown = occurrence?.Modal ?? false, errorId = occurrence?.Id });

            string filtersJson = JsonSerializer.Serialize(body.Filters, webJson);
            var dbSession = await DownloadSessionService.CreateAsync(db, templateId, filtersJson, items, ct);
            // Only playlist targets reach the queue. Any other kind returns the saved session with
            // engineStarted false and a warning text, and nothing is enqueued.
            if (body.TargetKind != "playlist")
            {
                return Results.Ok(new
                {
                    session = SessionParentJson(dbSession),
                    engineStarted = false,
                    warning = "Uruchamianie pobierania w trybie „Zaznaczenie” wymaga wpięcia żywego silnika do bazy (KWESTIE #8 §6, nieukończone) — migawka i szablon zapisane, pobieranie NIE zostało odpalone.",
                });
            }

            // A playlist target must carry a playlistUrl property. JsonElement.GetProperty throws
            // when it is absent, and that exception is not mapped to a result here.
            string playlistUrl = body.Target.GetProperty("playlistUrl").GetString();
            QualityFilter filter;
            try
            {
                // Blank filter strings are passed as null. FromOverrides reports invalid phrases
                // or qualities with ArgumentException, which becomes a 400 tagged start_run.
                filter = QualityFilter.FromOverrides(
                    NormalizeOptional(body.Filters.PreferPhrases),
                    NormalizeOptional(body.Filters.RejectPhrases),
                    NormalizeOptional(body.Filters.PreferQuality),
                    NormalizeOptional(body.Filters.RejectQuality));
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(ApiError.Body(ex.Message, ex, "start_run"));
            }

            try
            {
                // Parallelism defaults to 3 and is clamped to the range 1 to 8, so 0 becomes 1 and
                // 12 becomes 8. A blank session name is passed as null.
                var result = await queue.EnqueueAsync(
                    new DownloadRequest(
                        playlistUrl,
                        NormalizeOptional(body.SessionName),
                        filter,
                        null,
                        Math.Clamp(body.Filters.Parallelism ?? 3, 1, 8),
                        KreacjeList(body.Filters.DefaultKreacje),
                        dbSession.Id,
                        "all-candidates",
                        null,
                        null,
                        false),
                    ct);
                // This links the snapshot row to the queue's session directory.
                // GetSessionSnapshotAsync later finds the row by matching this directory.
                dbSession.SessionDirectory = result.SessionDirectory;
                await db.SaveChangesAsync(ct);
                return Results.Ok(new { session = SessionParentJson(dbSession), engineStarted = true, queueResult = result });
            }
            catch (SessionArchivedException ex)
            {
                // An archived session gives a 409 with code session_archived and the session's
                // name. Any other InvalidOperationException from the queue gives a plain 409
                // tagged start_run.
                return Results.Conflict(ApiError.Body(ex.Message, ex, "start_run", ("code", "session_archived"), ("session", ex.SessionName)));
            }
            catch (InvalidOperationException ex)
            {
                return Results.Conflict(ApiError.Body(ex.Message, ex, "start_run"));
            }
        }

        /// <summary>
        /// Rebuilds a TemplateBody from the stored template row. Target is parsed back from its
        /// JSON text, and Filters is deserialized with web defaults (camelCase names,
        /// case-insensitive matching). Only the session name comes from the request; body may be
        /// null, which gives a null name. Passing the template id links the new session to the
        /// template.
        /// </summary>
        internal async Task<IResult> RunTemplateAsync(long id, TemplateRunBody? body, CancellationToken ct)
        {
            using var db = OpenDashboardDb();
            var template = await db.SessionTemplates.FindAsync(new object[] { id }, ct);
            if (template == null)
                return Results.NotFound(new { error = ApiText.Pl("msg.api.unknown_template", null), textCode = "unknown_template" });

            var templateBody = new TemplateBody(
                template.Name,
                template.TargetKind,
                ParseJson(template.Target),
                JsonSerializer.Deserialize<TemplateFilters>(template.Filters, new JsonSerializerOptions(JsonSerializerDefaults.Web)),
                body?.SessionName);
            return await CreateSessionAsync(id, templateBody, ct);
        }

        internal async Task<IResult> CreateAdHocSessionAsync(TemplateBody body, CancellationToken ct)
        {
            return await CreateSessionAsync(null, body, ct);
        }

        /// <summary>
        /// Only the fields target and filters are accepted. Anything else, including a null field
        /// (reported as an empty string), is rejected with 400 before the database is opened.
        /// </summary>
        internal async Task<IResult> EditSessionAsync(long id, SessionEditBody body, CancellationToken ct)
        {
            if (body.Field != "target" && body.Field != "filters")
            {
                var args = ConsoleText.Args(("field", body.Field ?? ""));
                return Results.BadRequest(new { error = ApiText.Pl("msg.api.unknown_edit_field", args), textCode = "unknown_edit_field", @params = args });
            }

            using var db = OpenDashboardDb();
            if (await db.DownloadSessions.FindAsync(new object[] { id }, ct) == null)
                return Results.NotFound(new { error = ApiText.Pl("msg.api.unknown_session", null), textCode = "unknown_session" });

            // NewValue and Diff are stored as JSON text using the serializer's default options,
            // not the web options used for filters.
            await DownloadSessionService.ApplyEditAsync(
                db,
                id,
                body.Field,
                JsonSerializer.Serialize(body.NewValue),
                JsonSerializer.Serialize(body.Diff),
                ct);
            return Results.Ok();
        }

        /// <summary>
        /// Requires a multipart form with a non-empty part named file, plus an existing track,
        /// before anything is written to disk. The upload is copied to a temporary path because the
        /// attachment service works from a file path.
        /// </summary>
        internal async Task<IResult> AttachTrackAudioAsync(long id, HttpRequest request, CancellationToken ct)
        {
            if (!request.HasFormContentType)
                return Results.BadRequest(new { error = ApiText.Pl("msg.api.multipart_file_required", null), textCode = "multipart_file_required" });

            var file = (await request.ReadFormAsync(ct)).Files["file"];
            if (file == null || file.Length == 0)
                return Results.BadRequest(new { error = ApiText.Pl("msg.api.file_missing", null), textCode = "file_missing" });

            using var db = OpenDashboardDb();
            if (await db.Tracks.FindAsync(new object[] { id }, ct) == null)
                return Results.NotFound(new { error = ApiText.Pl("msg.api.unknown_track", null), textCode = "unknown_track" });

            string sessionDirectory = await TrackSessionDirectoryResolver.ResolveAsync(db, id, quarantineRoot, ct);
            // The "N" format gives 32 hex digits without hyphens. The original extension is kept,
            // so a file named song.flac becomes a temp file ending in .flac.
            string tempPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}{Path.GetExtension(file.FileName)}");
            try
            {
                // FileMode.CreateNew throws if the path already exists, so an existing file is
                // never overwritten. The using block closes the stream before AttachAsync reads
                // the file.
                await using (var dst = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write))
                {
                    await file.CopyToAsync(dst, ct);
                }
                var attached = await ManualAttachmentService.AttachAsync(db, sessionDirectory, id, tempPath, audioRemoval, ct);
                return Results.Ok(new { blocked = attached.Blocked, blockReason = attached.BlockReason, warning = attached.Warning, sourceId = attached.SourceId });
            }
            catch (AudioLockedException ex)
            {
                // Locked audio gives a 409 listing the locked files. A failed removal is reported
                // through ReportError and returned as 500 with the file and file count.
                return Results.Json(new { code = "audio_locked", skippedLocked = ex.Files }, statusCode: 409);
            }
            catch (AudioRemovalFailedException ex)
            {
                ReportError(ex);
                return Results.Json(new { code = "audio_remove_failed", file = ex.File, fileCount = ex.FileCount }, statusCode: 500);
            }
            finally
            {
                // Runs after success and after any exception. The temp copy is removed only while
                // it still exists at that path.
                if (File.Exists(tempPath))
                    AudioRemoval.RemoveTemporary(tempPath, "plik tymczasowy przesłanego audio w katalogu systemowym");
            }
        }

        /// <summary>
        /// The session is looked up by name in the catalog, then its database snapshot is found by
        /// matching directory. If no row matches, the result is still 200 but with available false.
        /// </summary>
        internal async Task<IResult> GetSessionSnapshotAsync(string name, CancellationToken ct)
        {
            var detail = catalog.GetSession(name);
            if (detail == null)
                return Results.NotFound(new { error = ApiText.Pl("msg.api.unknown_session", null), textCode = "unknown_session" });

            using var db = OpenDashboardDb();
            var dbSession = await db.DownloadSessions.FirstOrDefaultAsync(s => s.SessionDirectory == detail.Summary.Directory, ct);
            if (dbSession == null)
                return Results.Ok(new { available = false, reason = "Ta sesja nie ma zapisanej migawki w bazie (uruchomiona spoza podstrony „Nowa sesja” albo przed KWESTIE #14+#17)." });

            // Items come from the live queue snapshot, filtered to this session's directory. An
            // item counts as processed when its state is final. For example, three items with one
            // final state give total 3 and unprocessed 2.
            var items = queue.Snapshot().Items
                .Where(i => i.SessionDirectory == detail.Summary.Directory)
                .ToList()
                .Select(i => new { id = i.Id, title = i.Title, artist = i.Artist, state = i.State.ToString(), processed = i.State.IsFinal() })
                .ToList();
            return Results.Ok(new
            {
                available = true,
                sessionId = dbSession.Id,
                total = items.Count,
                unprocessed = items.Count(r => !r.processed),
                items,
            });
        }

        /// <summary>
        /// The catalog maps the session name and file to a path, and null gives 404. The transcoder
        /// returns a playable path and content type. Range processing lets the player seek. An
        /// InvalidOperationException from the transcoder is logged and returned as 415.
        /// </summary>
        internal async Task<IResult> PlayAsync(string name, [FromQuery] string file, CancellationToken ct)
        {
            string audioPath = catalog.ResolveAudioPath(name, file);
            if (audioPath == null)
                return Results.NotFound();

            try
            {
                var (playablePath, contentType) = await transcoder.GetPlayableAsync(audioPath, ct);
                return Results.File(playablePath, contentType, enableRangeProcessing: true);
            }
            catch (InvalidOperationException ex)
            {
                queue.LogKey("msg.log.playback.failed", ("session", name), ("file", file), ("detail", ex.Message));
                return Results.Problem(ex.Message, statusCode: 415);
            }
        }

        internal IResult ChangePrefix(string name, PrefixChange change)
        {
            try
            {
                // A null prefix is treated as an empty string. ArgumentException or IOException
                // from the catalog gives 400; any other exception propagates.
                return Results.Ok(new { file = catalog.SetPrefix(name, change.File, change.Prefix ?? "") });
            }
            catch (Exception ex) when (ex is ArgumentException or IOException)
            {
                return Results.BadRequest(ApiError.Body(ex.Message, ex, "change_prefix"));
            }
        }

        /// <summary>
        /// On Windows with no file, the session directory is opened through FolderReveal.Explorer.
        /// Any other non-macOS request, including Windows with a file, gives 400. On macOS, the
        /// open command shows the directory, and with a file the path is resolved through the
        /// catalog and revealed with open -R. The handler returns as soon as the process has
        /// started, without waiting for it.
        /// </summary>
        internal IResult RevealInFolder(string name, string? file)
        {
            var detail = catalog.GetSession(name);
            if (detail == null)
                return Results.NotFound();

            if (OperatingSystem.IsWindows() && string.IsNullOrEmpty(file))
            {
                Process.Start(FolderReveal.Explorer(detail.Summary.Directory));
                return Results.Ok();
            }
            if (!OperatingSystem.IsMacOS())
                return Results.BadRequest(new { error = ApiText.Pl("msg.api.reveal_folder_macos_only", null), textCode = "reveal_folder_macos_only" });

            if (string.IsNullOrEmpty(file))
            {
                Process.Start("open", [detail.Summary.Directory]);
                return Results.Ok();
            }

            string audioPath = catalog.ResolveAudioPath(name, file);
            if (audioPath == null)
                return Results.NotFound(new { error = ApiText.Pl("msg.api.file_not_found_in_session", null), textCode = "file_not_found_in_session" });

            Process.Start("open", ["-R", audioPath]);
            return Results.Ok();
        }

        internal IResult GetQueue()
        {
            return Results.Ok(queue.Snapshot());
        }

        /// <summary>
        /// Preview creates nothing. It reports the detected encoding and separator, any refusal,
        /// the fixed limits of 5000 rows and 5 MiB (5 × 1024 × 1024 = 5,242,880 bytes), the first
        /// 10 rows, duplicate line numbers (an empty array when null), rejected lines and
        /// misencoding details.
        /// </summary>
        internal async Task<IResult> PreviewCsvAsync(CsvUpload body, CancellationToken ct)
        {
            var (parsed, failure) = ParseCsvUpload(body);
            if (failure != null)
                return failure;

            // The folder name combines today's local date with the session name, computed the same
            // way as in ImportCsvAsync. A free name is suggested only when the folder is taken.
            var date = DateOnly.FromDateTime(DateTime.Now);
            string name = CsvNameShown(body);
            string folder = ImportNames.SessionFolder(date, name);
            using var db = OpenDashboardDb();
            bool taken = await PoolImport.IsTakenAsync(db, quarantineRoot, folder, ct);
            return Results.Ok(new
            {
                encoding = parsed.EncodingUsed == PoolCsv.EncodingChoice.Utf8 ? "utf-8" : "windows-1250",
                separator = parsed.SeparatorUsed == ';' ? "semicolon" : "comma",
                refused = parsed.Refused is { } refusal ? CsvRefusalCode(refusal) : null,
                refusedValue = parsed.RefusedValue,
                rowLimit = 5000,
                sizeLimitBytes = 5L * 1024 * 1024,
                count = parsed.Rows.Count,
                firstRows = parsed.Rows.Take(10).Select(x => new { title = x.Title, artist = x.Artist, durationSeconds = x.Duration?.TotalSeconds }),
                duplicates = parsed.DuplicateLines ?? Array.Empty<int>(),
                rejected = parsed.Rejected.Select(x => new { line = x.Line, reason = x.Reason.ToString() }),
                misencodedRows = parsed.MisencodedRows,
                misencodedExample = parsed.MisencodedExample,
                sessionName = name,
                folder,
                taken,
                suggested = taken ? await PoolImport.SuggestFreeNameAsync(db, quarantineRoot, date, name, ct) : null,
            });
        }

        /// <summary>
        /// Import gives 400 when the parser refused the file or no rows survived parsing.
        /// OpenDashboardDb is passed as a factory rather than an open context, so PoolImport opens
        /// its own contexts.
        /// </summary>
        internal async Task<IResult> ImportCsvAsync(CsvUpload body, CancellationToken ct)
        {
            var (parsed, failure) = ParseCsvUpload(body);
            if (failure != null)
                return failure;

            if (parsed.Refused is { } refusal)
                return Results.BadRequest(new { code = CsvRefusalCode(refusal), value = parsed.RefusedValue });
            if (parsed.Rows.Count == 0)
                return Results.BadRequest(new { code = "nothing_to_add" });

            var date = DateOnly.FromDateTime(DateTime.Now);
            string name = CsvNameShown(body);
            var result = await PoolImport.CreateSessionFromCsvAsync(OpenDashboardDb, quarantineRoot, date, name, parsed.Rows, body.FileName ?? "", null, null, ct);
            // Created returns the folder and entry count. NameTaken gives 409 with a suggestion
            // computed in a fresh context. Any other outcome is logged, with the log key chosen by
            // NothingSaved, and returned as 500.
            switch (result.Outcome)
            {
                case PoolImport.Outcome.Created:
                    return Results.Ok(new { folder = result.FolderName, sessionName = name, entries = result.Entries });
                case PoolImport.Outcome.NameTaken:
                    using (var db = OpenDashboardDb())
                    {
                        string suggested = await PoolImport.SuggestFreeNameAsync(db, quarantineRoot, date, name, ct);
                        return Results.Conflict(new { code = "name_taken", suggested });
                    }
                default:
                    queue.LogKey(
                        result.NothingSaved ? "msg.log.csv_session.aborted_nothing_saved" : "msg.log.csv_session.aborted_folder_kept",
                        ("folder", result.FolderName),
                        ("error", result.Error));
                    return Results.Json(new { code = "create_failed", nothingSaved = result.NothingSaved }, statusCode: 500);
            }
        }
    }
}
