/*
 * Handles the dashboard's HTTP requests for session pools, aliases, CSV export, the download
 * queue, the live event stream, the error journal, admin reports and messages to the creator. Each
 * handler checks its input and resolves the session where one is needed. It then hands the work to
 * PoolEdit, AliasApi, the queue, the error journal or the message and report services, and turns
 * the result into an IResult. The queue and error journal fields are shared: queue handlers change
 * the queue and answer with its snapshot, and the event stream subscribes to both for live
 * updates.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Net.Sockets;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using Soulseek;
using EvdaVo.HydraTION;
using EvdaVo.HydraTION.Dashboard;
using EvdaVo.HydraTION.Dashboard.DTO;
using EvdaVo.HydraTION.Dashboard.Models;
using EvdaVo.HydraTION.Dashboard.Services;
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.I18n;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;
using EvdaVo.HydraTION.Web;
using ServerSessionCatalog = EvdaVo.HydraTION.Dashboard.Services.SessionCatalog;
using ServerSessionService = EvdaVo.HydraTION.Data.DownloadSessionService;

public partial class Program
{
    private sealed partial class QueueJournalHandlers
    {
        /// <summary>
        /// The callback given to cao receives directory, key, hold and options. Its PoolEdit result
        /// goes through Program.anc, so this handler shapes the response the same way as add and
        /// duplicate.
        /// </summary>
        internal Task<IResult> RestorePoolEntryAsync(string name, long id, CancellationToken ct)
        {
            return WriteUnderPoolHoldAsync(name, "restore", ct, async (directory, key, hold, options) =>
            {
                // The restored track goes back into the hold ahead of the enabled entries that
                // follow it in the pool.
                Func<PlaylistTrack, bool> followers = await Program.RestoredFollowersMatcherAsync(id, ct);
                PoolEdit.EditResult result = await PoolEdit.SetDisabledAsync(
                    () => OpenDb(),
                    key,
                    id,
                    false,
                    Program.EntryGuardFor(name),
                    new PoolEdit.EntryState(e => hold.InFlight(Program.TrackMatcher(e.SpotifyId, e.Artist, e.Title))),
                    null,
                    options(
                        (e, __) =>
                        {
                            // The snapshot argument is ignored; the track put back is built from
                            // the directory and the restored entry.
                            hold.Insert(Program.PoolTrackShape(directory, e), followers);
                        }),
                    ct);
                // Shaped as an add result: the restored entry's id, or the clashing entry's.
                return Program.AddResultOut(new PoolEdit.AddResult(
                    result.Outcome, result.ConflictId ?? result.Entry?.Id, result.ConflictTitle, result.ConflictArtist, result.Entry));
            });
        }

        /// <summary>
        /// Manual append of a track to the session pool. No download happens here.
        /// </summary>
        internal Task<IResult> AddPoolEntryAsync(string name, PoolEntryAdd body, CancellationToken ct)
        {
            // The duration is checked before cao runs, so a bad value returns 400 invalid_duration
            // without any session lookup. The accepted value then goes through Program.amy before
            // it reaches PoolEdit.
            if (!Program.DurationOk(body.DurationSeconds)) return Task.FromResult<IResult>(Results.BadRequest(new { code = "invalid_duration" }));
            return WriteUnderPoolHoldAsync(name, "add", ct, async (directory, key, hold, options) =>
            {
                return Program.AddResultOut(await PoolEdit.AddManualAsync(
                    () => OpenDb(),
                    key,
                    body.Title,
                    body.Artist,
                    Program.DurationMs(body.DurationSeconds),
                    null,
                    options(
                        (e, __) => hold.Insert(Program.PoolTrackShape(directory, e), track => false)),
                    ct));
            });
        }

        /// <summary>
        /// Runs an alias call for a pool session: the session key is resolved in a DbContext that is disposed
        /// before the call; write failures are logged and answered with 500.
        /// </summary>
        internal async Task<IResult> RunAliasCallAsync(string name, CancellationToken ct, Func<string, int, Task<ApiResult>> call)
        {
            // Only the session key leaves the inner block. Each AliasApi call gets the btu factory
            // and opens its own context rather than reusing this one.
            string folder;
            {
                using var db = OpenDb();
                // A non-null err from cak is returned as is, so lookup failures reach the client
                // exactly as cak built them.
                var (sessionKey, _, err) = await ResolveSeededPoolAsync(name, db, ct);
                if (err != null) return err;
                folder = sessionKey;
            }
            // The exception filter lets a cancellation from the request token propagate. Any other
            // exception, including an OperationCanceledException from another token, is logged and
            // answered with 500 alias_write_failed.
            try
            {
                // The folder key comes from PoolSeeder.FolderKeyOf, the same derivation
                // ExportPoolCsvAsync uses. aliasMaxPerTrack is always passed, and calls that do
                // not cap simply ignore it.
                var res = await call(PoolSeeder.FolderKeyOf(folder), aliasMaxPerTrack);
                // The alias API picks both the status code and the body; nothing is remapped here.
                return Results.Json(res.Body, statusCode: res.Status);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException && ct.IsCancellationRequested))
            {
                app.Logger.LogWarning(ex, "alias write failed for session {Session}", name);
                return Results.Json(new { code = "alias_write_failed" }, statusCode: 500);
            }
        }

        /// <summary>Lists the alias prompts of a pool session.</summary>
        internal Task<IResult> ListAliasPromptsAsync(string name, CancellationToken ct) => RunAliasCallAsync(name, ct, (key, _) => AliasApi.PromptsAsync(() => OpenDb(), key, ct));
        /// <summary>Returns the alias options.</summary>
        internal Task<IResult> GetAliasOptionsAsync(string name, CancellationToken ct) => RunAliasCallAsync(name, ct, (_, __) => Task.FromResult(AliasApi.Options()));
        /// <summary>Lists the aliases of a pool line, limited to the maximum per track.</summary>
        internal Task<IResult> ListAliasesAsync(string name, long id, CancellationToken ct) => RunAliasCallAsync(name, ct, (key, max) => AliasApi.ListAsync(() => OpenDb(), key, id, max, ct));
        /// <summary>Adds an alias to a pool line, limited to the maximum per track.</summary>
        internal Task<IResult> AddAliasAsync(string name, long id, AliasApi.AliasBody body, CancellationToken ct)
            => RunAliasCallAsync(name, ct, (key, max) => AliasApi.AddAsync(() => OpenDb(), key, id, body, max, ct));
        /// <summary>Edits an alias.</summary>
        internal Task<IResult> EditAliasAsync(string name, long aliasId, AliasApi.AliasBody body, CancellationToken ct)
            => RunAliasCallAsync(name, ct, (key, _) => AliasApi.EditAsync(() => OpenDb(), key, aliasId, body, ct));
        /// <summary>Enables or disables an alias without deleting it.</summary>
        internal Task<IResult> EnableAliasAsync(string name, long aliasId, CancellationToken ct) => RunAliasCallAsync(name, ct, (key, _) => AliasApi.SetEnabledAsync(() => OpenDb(), key, aliasId, true, ct));
        /// <summary>
        /// Shares SetEnabledAsync with EnableAliasAsync and differs only in passing false, so an
        /// alias is switched off but kept.
        /// </summary>
        internal Task<IResult> DisableAliasAsync(string name, long aliasId, CancellationToken ct) => RunAliasCallAsync(name, ct, (key, _) => AliasApi.SetEnabledAsync(() => OpenDb(), key, aliasId, false, ct));
        /// <summary>Deletes an alias.</summary>
        internal Task<IResult> RemoveAliasAsync(string name, long aliasId, CancellationToken ct) => RunAliasCallAsync(name, ct, (key, _) => AliasApi.RemoveAsync(() => OpenDb(), key, aliasId, ct));
        /// <summary>Applies a prompt action to a pool line.</summary>
        internal Task<IResult> PromptAliasAsync(string name, long id, string action, CancellationToken ct) => RunAliasCallAsync(name, ct, (key, _) => AliasApi.PromptAsync(() => OpenDb(), key, id, action, ct));
        /// <summary>
        /// Adds a duplicate of a pool line.
        /// </summary>
        internal Task<IResult> DuplicatePoolEntryAsync(string name, long id, PoolEntryAdd body, CancellationToken ct)
        {
            // Same duration check as AddPoolEntryAsync, done before the session is touched.
            if (!Program.DurationOk(body.DurationSeconds)) return Task.FromResult<IResult>(Results.BadRequest(new { code = "invalid_duration" }));
            return WriteUnderPoolHoldAsync(name, "duplicate", ct, async (directory, key, hold, options) =>
            {
                // The source id plus the new title, artist and duration go to DuplicateAsync. The
                // new entry goes into hold in the same way as a manual add.
                return Program.AddResultOut(await PoolEdit.DuplicateAsync(
                    () => OpenDb(),
                    key,
                    id,
                    body.Title,
                    body.Artist,
                    Program.DurationMs(body.DurationSeconds),
                    null,
                    options(
                        (e, __) => hold.Insert(Program.PoolTrackShape(directory, e), track => false)),
                    ct));
            });
        }

        /// <summary>
        /// Exports the pool to CSV; the file name is taken from the session label, or the session name.
        /// </summary>
        internal async Task<IResult> ExportPoolCsvAsync(string name, CancellationToken ct)
        {
            // Unlike RunAliasCallAsync, the context stays open for the whole export because
            // ExportRowsAsync reads through it directly.
            using var db = OpenDb();
            var (sessionKey, _, err) = await ResolveSeededPoolAsync(name, db, ct);
            if (err != null) return err;
            // A null row set becomes an empty array, so an empty pool still yields a CSV download
            // rather than an error.
            var rows = await PoolEdit.ExportRowsAsync(db, PoolSeeder.FolderKeyOf(sessionKey), ct) ?? Array.Empty<PoolCsv.Row>();
            // The label falls back to the route name when the catalog has no such session or the
            // summary has no label.
            var label = catalog.GetSession(name)?.Summary.Label ?? name;
            return Results.File(PoolCsv.WriteBytes(rows), "text/csv; charset=utf-8", PoolCsv.ExportFileName(label));
        }

        internal async Task<IResult> StartPlaylistAsync(StartRun body, CancellationToken ct)
        {
            // A blank or whitespace-only link is rejected before any filter is built or any
            // database work starts.
            if (string.IsNullOrWhiteSpace(body.Playlist))
                return Results.BadRequest(new { error = ApiText.Pl("msg.api.playlist_link_required"), textCode = "playlist_link_required" });
            QualityFilter filter;
            try
            {
                // The four override lists each pass through Program.ank. An ArgumentException from
                // FromOverrides becomes 400 with the queue_playlist context.
                filter = QualityFilter.FromOverrides(
                    Program.NormalizeOptional(body.PreferPhrases), Program.NormalizeOptional(body.RejectPhrases), Program.NormalizeOptional(body.PreferQuality), Program.NormalizeOptional(body.RejectQuality));
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(ApiError.Body(ex.Message, ex, "queue_playlist"));
            }
            try
            {
                using var db = OpenDb();
                // The selection is built from the trimmed link. If selectionError is set, no
                // database session is created, but the download is still enqueued with a null
                // session id.
                var (selection, selectionError, _) = await ResolveTargetAsync(
                    "playlist", JsonSerializer.SerializeToElement(new
                    {
                        playlistUrl = body.Playlist.Trim()
                    }), ct).ConfigureAwait(false);
                DownloadSession? dbSession = selectionError != null ? null : await ServerSessionService.CreateAsync(
                    db, null, JsonSerializer.Serialize(filter, this.webJson), selection, ct).ConfigureAwait(false);
                // Parallelism defaults to 3 and is clamped to 1..8: 12 becomes 8 and 0 becomes 1.
                // The remaining values, including "all-candidates", are passed by position.
                EnqueueResult result = await this.queue.EnqueueAsync(
                    new DownloadRequest(
                        body.Playlist.Trim(),
                        Program.NormalizeOptional(body.SessionName),
                        filter,
                        null,
                        Math.Clamp(body.Parallelism ?? 3, 1, 8),
                        KreacjeIdsOf(body.DefaultKreacje),
                        dbSession?.Id,
                        "all-candidates",
                        null,
                        null,
                        false), ct).ConfigureAwait(false);
                // the session directory is written back to the persisted session
                if (dbSession != null)
                {
                    // The session directory is known only after enqueueing, so it is saved to the
                    // already created session in a second SaveChanges.
                    dbSession.SessionDirectory = result.SessionDirectory;
                    await db.SaveChangesAsync(ct).ConfigureAwait(false);
                }
                return Results.Ok(result);
            }
            catch (SessionArchivedException ex)
            {
                // SessionArchivedException is caught first, so it gets its own code and the
                // session name instead of the general conflict body.
                return Results.Conflict(ApiError.Body(
                    ex.Message, ex, "queue_playlist",
                    ("code", "session_archived"),
                    ("session", ex.SessionName)));
            }
            catch (InvalidOperationException ex)
            {
                return Results.Conflict(ApiError.Body(ex.Message, ex, "queue_playlist"));
            }
            catch (Exception ex)
            {
                // Any other failure returns 400 with the innermost exception's message, localized
                // through I18n().
                return Results.BadRequest(ApiError.Localized(
                    ApiError.Body(ex.GetBaseException().Message, ex, "queue_playlist"),
                    ex,
                    I18n()));
            }
        }

        /// <summary>
        /// Cancel, MoveToTop and Move all return false for an id the queue rejects, which becomes
        /// 404.
        /// </summary>
        internal IResult CancelQueueItem(string id)
            => this.queue.Cancel(id) ? Results.Ok() : Results.NotFound();

        internal IResult MoveQueueItemToTop(string id)
            => this.queue.MoveToTop(id) ? Results.Ok() : Results.NotFound();

        internal IResult MoveQueueItem(string id, MoveBody body)
            => this.queue.Move(id, body.Position) ? Results.Ok() : Results.NotFound();

        /// <summary>
        /// A false result from Remove is answered with remove_only_finished rather than 404.
        /// </summary>
        internal IResult RemoveQueueItem(string id)
            => this.queue.Remove(id) ? Results.Ok() : Results.BadRequest(new { error = ApiText.Pl("msg.api.remove_only_finished"), textCode = "remove_only_finished" });

        internal CreatorMessageTarget GetCreatorMessageTarget()
            => this.credentialsStore.CreatorMessageTarget;

        internal async Task<IResult> SubmitCreatorMessageAsync(MessageToCreatorBody body, CancellationToken ct)
        {
            var result =
                await this.creatorMessages.SubmitAsync(body.Message, body.Contact, ct)
                    .ConfigureAwait(false);
            // Only the Invalid state gives 400. Any other state, including a message that was not
            // sent, returns 200 with sent, reason, retryable and the log path so the client can
            // tell what happened.
            return result.State == CreatorMessageState.Invalid
                ? Results.BadRequest(new { error = ApiText.Pl("msg.api.message_length"), textCode = "message_length" })
                : Results.Ok(new
                {
                    ok = true,
                    sent = result.State == CreatorMessageState.Sent,
                    reason = result.Reason,
                    retryable = result.Retryable,
                    file = this.creatorMessages.LogPath
                });
        }

        /// <summary>
        /// Stops the whole queue and returns the current snapshot.
        /// </summary>
        internal IResult CancelAllQueueItems()
        {
            // CancelAll runs before Snapshot, so the returned snapshot already reflects the
            // cancellation.
            this.queue.CancelAll();
            return Results.Ok(this.queue.Snapshot());
        }

        /// <summary>
        /// A false result from Resume means the queue was not paused and gives 409.
        /// </summary>
        internal IResult ResumeQueue()
            => this.queue.Resume() ? Results.Ok(this.queue.Snapshot()) : Results.Conflict(new { error = ApiText.Pl("msg.api.queue_not_paused"), textCode = "queue_not_paused" });

        internal IResult ClearFinishedQueueItems()
        {
            this.queue.ClearFinished();
            return Results.Ok(this.queue.Snapshot());
        }

        internal IResult UpdateQueueSettings(QueueSettings body)
        {
            // Null fields are left unchanged, so a body may update either setting alone; when both
            // are set, parallelism is applied first.
            if (body.Parallelism is { } p)
                this.queue.SetParallelism(p);

            if (body.AutoMetadata is { } auto)
                this.queue.SetAutoMetadata(auto);

            return Results.Ok(this.queue.Snapshot());
        }

        internal async Task StreamQueueEventsAsync(HttpContext ctx, IHostApplicationLifetime lifetime, CancellationToken requestCt)
        {
            // These headers make the response a server-sent event stream that is not cached and
            // keeps the connection open.
            ctx.Response.Headers.ContentType = "text/event-stream";
            ctx.Response.Headers.CacheControl = "no-cache";
            ctx.Response.Headers.Connection = "keep-alive";
            // The linked token ends the stream when the client disconnects or the application
            // begins stopping.
            using var linked =
                CancellationTokenSource.CreateLinkedTokenSource(requestCt, lifetime.ApplicationStopping);
            var ct = linked.Token;
            // Both subscriptions are made before the loop and released in finally, so no
            // subscriber outlives the request.
            ChannelReader<QueueSnapshot> reader = this.queue.Subscribe(out Action unsubscribe);
            System.Threading.Channels.ChannelReader<string> errors = this.errorJournal.Subscribe(out Action unsubscribeErrors);
            // Web defaults plus the string enum converter give camelCase names and enums written
            // as names in each snapshot.
            JsonSerializerOptions jsonOptions =
                new(JsonSerializerDefaults.Web)
                {
                    Converters = { new JsonStringEnumConverter() }
                };
            try
            {
                // One pending wait per channel is kept across iterations. Only the one that
                // finished is replaced, so the other stays armed and no signal is lost.
                Task<bool> queueWait = reader.WaitToReadAsync(ct).AsTask();
                Task<bool> errorWait = errors.WaitToReadAsync(ct).AsTask();
                for (; ; )
                {
                    // If both waits are already done, the queue branch runs first; errorWait stays
                    // completed, so the error branch runs on the next pass.
                    Task done = await Task.WhenAny(queueWait, errorWait).ConfigureAwait(false);
                    if (done == queueWait)
                    {
                        // A false result means the queue channel completed, which ends the whole
                        // stream.
                        if (!await queueWait.ConfigureAwait(false)) break;
                        // Every snapshot already buffered is drained and sent as its own data
                        // frame, each ending with a blank line.
                        while (reader.TryRead(out QueueSnapshot? snapshot))
                        {
                            await ctx.Response.WriteAsync(
                                "data: " + JsonSerializer.Serialize(snapshot, jsonOptions) + "\n\n",
                                ct).ConfigureAwait(false);
                        }

                        queueWait = reader.WaitToReadAsync(ct).AsTask();
                    }
                    else
                    {
                        if (!await errorWait.ConfigureAwait(false)) break;
                        while (errors.TryRead(out string? id))
                        {
                            // Error ids go out as the named event wystapienie, so clients can tell
                            // them apart from the unnamed queue frames.
                            await ctx.Response.WriteAsync("event: wystapienie\ndata: " + id + "\n\n", ct)
                                .ConfigureAwait(false);
                        }

                        errorWait = errors.WaitToReadAsync(ct).AsTask();
                    }

                    // Flushing after each batch pushes frames to the browser right away instead of
                    // leaving them in the response buffer.
                    await ctx.Response.Body.FlushAsync(ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                /* browser disconnected / graceful shutdown */
            }
            finally
            {
                unsubscribe();
                unsubscribeErrors();
            }
        }

        internal IResult GetErrorJournal()
            => Results.Ok(this.errorJournal.View());

        internal IResult SaveErrorUserInput(string id, ErrorUserInputBody body)
            => this.errorJournal.SaveUserInput(id, body.Kind, body.Description)
                ? Results.Ok(new { ok = true })
                : Results.BadRequest(new { error = ApiText.Pl("msg.api.unknown_occurrence_or_kind"), textCode = "unknown_occurrence_or_kind" });

        /// <summary>
        /// Always 200; ok carries whether Dismiss found something to dismiss.
        /// </summary>
        internal IResult DismissError(string id)
            => Results.Ok(new { ok = this.errorJournal.Dismiss(id) });

        /// <summary>
        /// Sends the signal with a null contact and returns the raw result to the caller instead of
        /// an HTTP response.
        /// </summary>
        internal Task<CreatorMessageResult> SendCreatorSignalAsync(string signal, CancellationToken ct)
        {
            return this.creatorMessages.SendAsync(signal, null, ct);
        }

        /// <summary>
        /// Peer noise counters (total and last minute) from a snapshot of the error journal.
        /// </summary>
        internal PeerNoiseStats GetPeerNoiseStats()
        {
            // Both counters come from one View call, so the total and the last-minute count belong
            // to the same moment.
            var view = this.errorJournal.View();
            return new PeerNoiseStats(view.PeerNoiseTotal, view.PeerNoiseLastMinute);
        }

        /// <summary>
        /// Writes an admin report for an error occurrence and returns the mail draft and the report outcome.
        /// Reports are refused when this instance does not own the data root.
        /// </summary>
        internal async Task<IResult> ReportErrorToAdminAsync(string id, CancellationToken ct)
        {
            var occurrence = this.errorJournal.Find(id);
            // An unknown id gives 404 before the data-root check, so a second instance still
            // reports missing occurrences as not found.
            if (occurrence is null)
            {
                return Results.NotFound(new { error = ApiText.Pl("msg.api.unknown_occurrence"), textCode = "unknown_occurrence" });
            }

            if (!this.errorJournal.OwnsDataRoot)
            {
                return Results.Json(
                    new
                    {
                        error = ApiText.Pl("msg.api.reports_disabled_second_instance"),
                        textCode = "reports_disabled_second_instance"
                    },
                    statusCode: StatusCodes.Status409Conflict);
            }

            AdminReportOutcome outcome;
            AdminReportWriter.MailDraft draft;
            try
            {
                // Only IOException and UnauthorizedAccessException become a Problem response; any
                // other exception propagates.
                outcome = await this.adminReportService.ReportAsync(
                    occurrence, DateTimeOffset.UtcNow, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return Results.Problem("Nie udało się zapisać zgłoszenia: " + ex.Message);
            }

            // The mail draft is built only after the report is written and uses the display
            // version of the release.
            draft = AdminReportWriter.MailDraftFor(
                occurrence, AppReleaseVersion.ForDisplay);

            // Only the report's file name is returned, with the folder given separately. already
            // is true when the report was not newly created, and canReveal is true only on macOS.
            return Results.Ok(new
            {
                ok = true,
                file = Path.GetFileName(outcome.Path),
                folder = this.adminReports.Directory,
                canReveal = OperatingSystem.IsMacOS(),
                canOpenMail = Program.IsMacDesktopApp(),
                mail = new
                {
                    to = draft.To,
                    subject = draft.Subject,
                    body = draft.Body
                },
                already = !outcome.Created,
                configured = outcome.Configured,
                sent = outcome.Sent,
                notifiedNow = outcome.NotifiedNow,
                reason = outcome.Reason,
                retryable = outcome.Retryable
            });
        }
    }
}
