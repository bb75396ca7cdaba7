/*
 * Serves dashboard HTTP actions, each checking its preconditions in order and returning an IResult
 * whose JSON carries either ok or an error text with a textCode. The report-mail and reveal
 * handlers look up an occurrence in errorJournal and pass a mail draft URL or a report path to the
 * system opener. RedownloadAsync resolves a session folder and may start a track restore. It then
 * takes its tracks from a CSV pool or the playlist URL, records a selection session in the
 * database and enqueues a DownloadRequest. PrintStartupBanner writes startup details to the
 * console and may open the browser.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using EvdaVo.HydraTION.Dashboard.DTO;
using EvdaVo.HydraTION.Dashboard.Services;
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.I18n;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;

public partial class Program
{
    private sealed partial class QueueJournalHandlers
    {
        internal IResult OpenReportMail(string id, HttpRequest request)
        {
            // When anf() is false the request ends here with 404 mail_macos_app_only, before the
            // origin check or the journal lookup.
            if (!Program.IsMacDesktopApp()) return Results.NotFound(new { error = ApiText.Pl("msg.api.mail_macos_app_only"), textCode = "mail_macos_app_only" });
            // A request failing IsSameOriginLocal gets 403; the Host/Origin reason goes only to
            // the console, and the client sees the same manual-copy message used when opening
            // fails.
            if (!ExternalLinks.IsSameOriginLocal(request))
            {
                Console.WriteLine("[report/mail] odmowa: żądanie spoza okna aplikacji (Host/Origin/Sec-Fetch-Site)");
                return Results.Json(new { error = "Nie udało się otworzyć programu pocztowego. Szkic i adres są w oknie: zaznacz je, skopiuj i wyślij wiadomość ręcznie." }, statusCode: 403);
            }

            var occurrence = errorJournal.Find(id);
            if (occurrence is null) return Results.NotFound(new { error = ApiText.Pl("msg.api.unknown_occurrence"), textCode = "unknown_occurrence" });

            // The draft is built from the occurrence and the display release version, and only its
            // Url is used here.
            var url = AdminReportWriter.MailDraftFor(occurrence, AppReleaseVersion.ForDisplay).Url;
            // A false return from OpenWithSystem becomes 502, which keeps a failed open apart from
            // a refused request (403).
            if (!ExternalLinksEndpoint.OpenWithSystem(url))
            {
                Console.WriteLine("[report/mail] system nie otworzył szkicu (kod wyjścia open ≠ 0)");
                return Results.Json(new { error = "Nie udało się otworzyć programu pocztowego. Szkic i adres są w oknie: zaznacz je, skopiuj i wyślij wiadomość ręcznie." }, statusCode: 502);
            }

            return Results.Ok(new { ok = true });
        }

        internal IResult OpenExternalLink(OpenExternalBody body, HttpRequest request)
        {
            // All link-id checks happen in ExternalLinksEndpoint.Handle; this passes in the anf()
            // result, the shared openRateLimiter, the same system opener used for report mail, and
            // Console.WriteLine as its logger.
            return ExternalLinksEndpoint.Handle(body.Id, body.Param, request, Program.IsMacDesktopApp(), openRateLimiter,
                ExternalLinksEndpoint.OpenWithSystem, Console.WriteLine);
        }

        internal IResult RevealReportFile(string id)
        {
            // The gate here is the plain OS check rather than anf(), and this handler makes no
            // same-origin check.
            if (!OperatingSystem.IsMacOS()) return Results.NotFound(new { error = ApiText.Pl("msg.api.reveal_file_macos_only"), textCode = "reveal_file_macos_only" });

            var occurrence = errorJournal.Find(id);
            if (occurrence is null) return Results.NotFound(new { error = ApiText.Pl("msg.api.unknown_occurrence"), textCode = "unknown_occurrence" });

            // The path is rebuilt from adminReports.Directory and the occurrence's file name, so a
            // journal entry whose file was deleted yields 404 report_file_missing.
            var reportPath = Path.Combine(adminReports.Directory, AdminReportWriter.FileNameFor(occurrence));
            if (!File.Exists(reportPath)) return Results.NotFound(new { error = ApiText.Pl("msg.api.report_file_missing"), textCode = "report_file_missing" });

            // ArgumentList passes the path as a single argument, so spaces need no quoting; -R
            // makes open reveal the file in Finder instead of opening it.
            var startInfo = new ProcessStartInfo("/usr/bin/open") { UseShellExecute = false };
            startInfo.ArgumentList.Add("-R");
            startInfo.ArgumentList.Add(reportPath);
            // The process handle is disposed at once and its exit code is never read, so the
            // response is ok even if open later fails.
            using (Process.Start(startInfo))
                return Results.Ok(new { ok = true });
        }

        internal void PrintStartupBanner()
        {
            var url = app.Urls.FirstOrDefault() ?? "http://localhost:5151";
            Console.WriteLine();
            Console.WriteLine("  Dashboard EvdaVo.HydraTION: " + url);
            Console.WriteLine("  Kwarantanna: " + quarantineRoot);
            // fdLimit is an optional pair, and the line prints only when it has a value; soft 256
            // and hard 10240 print as "256 → 10240".
            if (fdLimit is var (soft, hard))
                Console.WriteLine($"  Limit otwartych plików: {soft} → {hard}");
            // A non-null credentialsStore.Current is reported as ready for downloads from the UI;
            // null is reported as browse-only.
            Console.WriteLine(credentialsStore.Current != null
                ? "  Sekrety: OK — można odpalać pobieranie z UI."
                : "  Sekrety: BRAK — tylko przegląd. Uzupełnij je w Ustawieniach dashboardu.");
            var keychainLine = credentialsStore.KeychainStartupLine();
            if (keychainLine != null)
                Console.WriteLine("  " + keychainLine);
            Console.WriteLine();
            // The browser opens only on macOS without --no-browser, and any exception from
            // Process.Start is swallowed so startup continues.
            if (OperatingSystem.IsMacOS() && !args.Contains("--no-browser"))
            {
                try { System.Diagnostics.Process.Start("open", new[] { url }); }
                catch { /* brak przeglądarki nie zatrzymuje dashboardu */ }
            }
        }

        internal void LogAudioRemovalFailed(EvdaVo.HydraTION.Services.AudioRemovalFailedException failed)
        {
            // Kind, File and FileCount are logged as structured properties, with the exception
            // message as Detail.
            app.Logger.LogError("audio_remove_failed kind={Kind} file={File} fileCount={Count}: {Detail}",
                failed.Kind, failed.File, failed.FileCount, failed.Message);
        }

        internal async Task<IResult> RedownloadAsync(string name, RedownloadBody body, CancellationToken ct)
        {
            // An unresolvable folder always gives 404, but with textCode unknown_session for a
            // whole-session request and session_folder_unavailable when a track was given.
            var sessionDirectory = catalog.ResolveDirectory(name);
            if (sessionDirectory == null)
            {
                return body?.Track == null
                    ? Results.NotFound(new { error = ApiText.Pl("msg.api.unknown_session"), textCode = "unknown_session" })
                    : Results.NotFound(new { error = ApiText.Pl("msg.api.session_folder_unavailable"), textCode = "session_folder_unavailable" });
            }

            var restoring = false;
            var track = body?.Track;
            if (track != null)
            {
                // A missing title becomes "" here, in BeginRestore and in amw, so all three calls
                // see the same key. A non-null blockedReason maps to 409: search_exported and
                // search_waiting keep their codes, and any other reason becomes search_protected.
                var (canRestore, blockedReason) = catalog.SearchAgainState(name, track.SpotifyId, track.Artist, track.Title ?? "");
                if (blockedReason != null)
                {
                    var conflict = blockedReason switch
                    {
                        "search_exported" => new { error = ApiText.Pl("msg.api.search_exported"), textCode = "search_exported" },
                        "search_waiting" => new { error = ApiText.Pl("msg.api.search_waiting"), textCode = "search_waiting" },
                        _ => new { error = ApiText.Pl("msg.api.search_protected"), textCode = "search_protected" }
                    };
                    return Results.Conflict(conflict);
                }

                restoring = canRestore;
                // BeginRestore runs before the playlist, scope and filter checks below, and
                // restoring is carried into the DownloadRequest.
                if (restoring)
                    catalog.BeginRestore(name, track.SpotifyId, track.Artist, track.Title ?? "");
            }

            // First throws when no listed session has this name; this line is outside both try
            // blocks.
            var session = catalog.ListSessions(false).First(s => s.Name == name);

            PoolReader.CsvPool? csvPool = null;
            // A pool is loaded only when there is no playlist URL but there is a CSV file name.
            // The folder key selects the pool, and a missing key leaves csvPool null.
            if (session.PlaylistUrl == null && session.CsvFileName != null)
            {
                using (var db = OpenDb())
                    csvPool = PoolReader.LoadCsvPools(db, PoolSeeder.FolderKeyOf(sessionDirectory)).GetValueOrDefault(PoolSeeder.FolderKeyOf(sessionDirectory));
            }

            // Either a playlist URL or a pool with at least one entry is required, so an empty
            // pool counts as no source.
            if (session.PlaylistUrl == null && csvPool?.Entries is not { Count: > 0 })
                return Results.BadRequest(new { error = ApiText.Pl("msg.api.session_no_playlist_link"), textCode = "session_no_playlist_link" });

            // The playlist-id check applies only when no CSV pool is used.
            if (csvPool == null && !SpotifyPlaylistService.TryExtractPlaylistId(session.PlaylistUrl, out _))
                return Results.BadRequest(new { error = new PlaylistAddressException().Message });

            // Scope defaults to all-candidates; any other value except missing gets 400, with both
            // allowed values echoed in params.
            var scope = body?.Scope ?? "all-candidates";
            if (scope != "missing" && scope != "all-candidates")
            {
                var scopeArgs = ConsoleText.Args(("scope", scope ?? ""), ("missing", "missing"), ("all", "all-candidates"));
                return Results.BadRequest(new { error = ApiText.Pl("msg.api.unknown_redownload_scope", scopeArgs), textCode = "unknown_redownload_scope", @params = scopeArgs });
            }

            // The database filter snapshot is fetched only when SessionInfo.Read returns null. An
            // ArgumentException from Resolve becomes 400.
            var info = SessionInfo.Read(sessionDirectory);
            RedownloadParams resolved;
            try
            {
                string? filtersSnapshot = null;
                if (info == null)
                {
                    using (var db = OpenDb())
                        filtersSnapshot = await DownloadSessionService.LatestFiltersSnapshotAsync(db, sessionDirectory, ct);
                }
                resolved = RedownloadParams.Resolve(info, filtersSnapshot);
            }
            catch (ArgumentException invalid)
            {
                return Results.BadRequest(ApiError.Body(invalid.Message, invalid, "redownload"));
            }

            var filter = resolved.Filter;
            try
            {
                // The body value wins, then the resolved value, then 3, and the result is clamped
                // to 1..8; for example, 12 becomes 8 and 0 becomes 1.
                var parallelism = Math.Clamp(body?.Parallelism ?? resolved.Parallelism ?? 3, 1, 8);
                long? selectionSessionId = null;
                using (var db = OpenDb())
                {
                    List<SelectionItem> items;
                    string? failure;
                    // CSV entries become items with null first and fourth fields; otherwise bzm
                    // fetches the playlist, and a non-null failure only skips creating the
                    // selection session.
                    if (csvPool != null)
                    {
                        items = csvPool.Entries.Select(e => new SelectionItem(null, e.Title, e.Artist, null, e.DurationMs)).ToList();
                        failure = null;
                    }
                    else
                    {
                        (items, failure, _) = await ResolveTargetAsync("playlist", JsonSerializer.SerializeToElement(new { playlistUrl = session.PlaylistUrl }), ct);
                    }

                    if (failure == null)
                    {
                        // The selection stores the serialized filter and the session folder, and
                        // its Id is read only after SaveChangesAsync.
                        var selection = await DownloadSessionService.CreateAsync(db, null, JsonSerializer.Serialize(filter), items, ct);
                        selection.SessionDirectory = sessionDirectory;
                        await db.SaveChangesAsync(ct);
                        selectionSessionId = selection.Id;
                    }
                }

                // tracks is set only for CSV sessions, which then enqueue with an empty playlist
                // URL.
                var tracks = csvPool?.ToTracks(PoolReader.SessionNameFor(info, session.Label), "");
                var result = await queue.EnqueueAsync(new DownloadRequest(
                    session.PlaylistUrl ?? "",
                    session.Label,
                    filter,
                    sessionDirectory,
                    parallelism,
                    KreacjeIdsOf(body?.DefaultKreacje ?? resolved.DefaultKreacje),
                    selectionSessionId,
                    scope,
                    tracks,
                    body?.Track is { } retried ? Program.TrackMatcher(retried.SpotifyId, retried.Artist, retried.Title ?? "") : null,
                    restoring), ct);
                return Results.Ok(result);
            }
            catch (PlaylistAddressException badAddress)
            {
                // PlaylistAddressException maps to 400 under the redownload context.
                return Results.BadRequest(ApiError.Body(badAddress.Message, badAddress, "redownload"));
            }
            catch (InvalidOperationException busy)
            {
                // InvalidOperationException from the service or queue calls maps to 409 Conflict.
                return Results.Conflict(ApiError.Body(busy.Message, busy, "redownload"));
            }
        }
    }
}
