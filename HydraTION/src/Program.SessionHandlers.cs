/*
 * Serves the dashboard's session endpoints: listing sessions, session detail, per-file facts,
 * archive planning and execution, restore, the trace of files removed by archiving, per-file
 * prefix renames, and status, start and cancel for a prefix migration. The export handler first
 * checks that the manager service is reachable and that its backend root exists. Then, for each
 * requested file, it writes tags into the session file, copies it under that root, hashes the copy
 * and registers it with the manager. Only after a successful import does it remove the session
 * original and record the export in the database. Each per-file failure becomes an entry in the
 * returned list, so one bad file never stops the batch, and an unknown session always gets 404
 * with the unknown_session text code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using EvdaVo.HydraTION.Dashboard;
using EvdaVo.HydraTION.Dashboard.Models;
using EvdaVo.HydraTION.Dashboard.Services;
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.Export;
using EvdaVo.HydraTION.I18n;
using EvdaVo.HydraTION.Manager;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;

public partial class Program
{
    private sealed partial class EndpointHandlers
    {
        /// <summary>
        /// Gates run in a fixed order, each returning before any file is touched: export switched
        /// off (503), unknown session (404), missing manager URL (400), manager unreachable (503)
        /// or refusing (409), backend root not creatable (400). Once past them, the response is
        /// always 200 with one entry per distinct requested file.
        /// </summary>
        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> ExportToManagerAsync(string name, BulkFiles body, System.Threading.CancellationToken ct)
        {
            // When this flag is off, the handler answers with a bare machine-readable code and
            // reads neither the session nor the settings.
            if (!managerLegacyAvailable)
            {
                return Microsoft.AspNetCore.Http.Results.Json(new { code = "export_not_available" }, statusCode: 503);
            }

            // The session is checked before any network call, so a mistyped name never contacts
            // the manager.
            if (catalog.ResolveDirectory(name) == null)
            {
                return Microsoft.AspNetCore.Http.Results.NotFound(new { error = EvdaVo.HydraTION.I18n.ApiText.Pl("msg.api.unknown_session", null), textCode = "unknown_session" });
            }

            // The settings object read here is captured by the name-lookup lambdas below, so every
            // file in the batch resolves ids against the same settings.
            EvdaVo.HydraTION.Models.AppSettings settings = Settings();
            // A null Export section falls back to ExportSettings.Default(), but the manager URL
            // must still be non-blank to go further.
            EvdaVo.HydraTION.Models.ExportSettings export = settings.Export ?? EvdaVo.HydraTION.Models.ExportSettings.Default();
            if (string.IsNullOrWhiteSpace(export.ManagerBaseUrl))
            {
                return Microsoft.AspNetCore.Http.Results.BadRequest(new { error = EvdaVo.HydraTION.I18n.ApiText.Pl("msg.api.manager_url_missing", null), textCode = "manager_url_missing" });
            }

            using HttpClient http = new HttpClient();
            http.BaseAddress = new Uri(export.ManagerBaseUrl);
            // The HttpClient is disposed when the handler returns, so this ManagerClient is only
            // used within this one request.
            EvdaVo.HydraTION.Manager.ManagerClient manager = new EvdaVo.HydraTION.Manager.ManagerClient(http);
            string backendRoot;
            try
            {
                // The backend root comes from the manager itself and is the directory that
                // receives the copies; the relative path sent with each import is measured from
                // it.
                backendRoot = await manager.GetBackendRootAsync(ct);
            }
            catch (EvdaVo.HydraTION.Manager.ManagerUnavailableException ex)
            {
                return Microsoft.AspNetCore.Http.Results.Problem(ex.Message, null, 503, null, null, WithErrorText(new System.Collections.Generic.Dictionary<string, object>(), ex));
            }
            catch (EvdaVo.HydraTION.Manager.ManagerRejectedException ex)
            {
                return Microsoft.AspNetCore.Http.Results.Problem(ex.Message, null, 409, null, null, WithErrorText(new System.Collections.Generic.Dictionary<string, object>(), ex));
            }

            try
            {
                // CreateDirectory does nothing when the folder already exists; any failure, such
                // as a bad path or missing permission, returns 400 with the exception message
                // passed as the detail parameter.
                Directory.CreateDirectory(backendRoot);
            }
            catch (System.Exception ex3)
            {
                System.Collections.Generic.IReadOnlyDictionary<string, object> readOnlyDictionary = ConsoleText.Args(new System.ValueTuple<string, object>("detail", ex3.Message));
                return Microsoft.AspNetCore.Http.Results.BadRequest(new { error = EvdaVo.HydraTION.I18n.ApiText.Pl("msg.api.manager_root_failed", readOnlyDictionary), textCode = "manager_root_failed", @params = readOnlyDictionary });
            }

            // Null Fields means every entry of ExportSettings.AllFields is written. An empty list
            // stays an empty set and selects nothing, and duplicates collapse in ToHashSet. For
            // example, ["Bpm","Bpm"] becomes {"Bpm"}.
            System.Collections.Generic.List<string> fields = export.Fields;
            System.Collections.Generic.HashSet<string> hashSet;
            if (fields == null)
            {
                hashSet = null;
            }
            else
            {
                hashSet = fields.ToHashSet();
            }

            System.Collections.Generic.HashSet<string> hashSet2 = hashSet;
            System.Collections.Generic.IReadOnlySet<string> fields2;
            System.Collections.Generic.HashSet<string> hashSet3;
            if (hashSet2 != null)
            {
                fields2 = hashSet2;
            }
            else
            {
                hashSet3 = new System.Collections.Generic.HashSet<string>();
                foreach (string field in EvdaVo.HydraTION.Models.ExportSettings.AllFields)
                {
                    hashSet3.Add(field);
                }

                fields2 = hashSet3;
            }

            // Comment parts follow the same rule as fields: null selects all of AllCommentParts,
            // while a list, even an empty one, is used as given. hashSet3 is only scratch for
            // building the default set.
            System.Collections.Generic.List<string> commentParts = export.CommentParts;
            System.Collections.Generic.HashSet<string> hashSet4;
            if (commentParts == null)
            {
                hashSet4 = null;
            }
            else
            {
                hashSet4 = commentParts.ToHashSet();
            }

            System.Collections.Generic.HashSet<string> hashSet5 = hashSet4;
            System.Collections.Generic.IReadOnlySet<string> commentParts2;
            if (hashSet5 != null)
            {
                commentParts2 = hashSet5;
            }
            else
            {
                hashSet3 = new System.Collections.Generic.HashSet<string>();
                foreach (string part in EvdaVo.HydraTION.Models.ExportSettings.AllCommentParts)
                {
                    hashSet3.Add(part);
                }

                commentParts2 = hashSet3;
            }

            EvdaVo.HydraTION.Export.AudioTagWriter.Options options = new EvdaVo.HydraTION.Export.AudioTagWriter.Options(fields2, commentParts2, export.KeyFormat, export.GenreIncludesStyles);
            // Three id-to-name lookups for the tag writer. Each returns the Name of the first
            // Definition whose Id matches and null when none does; a null SetTimes list is treated
            // as empty.
            EvdaVo.HydraTION.Export.AudioTagWriter.Names names = new EvdaVo.HydraTION.Export.AudioTagWriter.Names((string id) => settings.Kreacje.FirstOrDefault((EvdaVo.HydraTION.Models.Definition k) => k.Id == id)?.Name, (string id) => (settings.SetTimes ?? new System.Collections.Generic.List<EvdaVo.HydraTION.Models.Definition>()).FirstOrDefault((EvdaVo.HydraTION.Models.Definition k) => k.Id == id)?.Name, (string id) => settings.DjingStyles.FirstOrDefault((EvdaVo.HydraTION.Models.Definition k) => k.Id == id)?.Name);
            // The session key is the last segment of the resolved folder path. It is the same key
            // ArchiveTrace uses, so removals recorded during export are filed under this session.
            string sessionKey = Path.GetFileName(catalog.ResolveDirectory(name)) ?? name;
            System.Collections.Generic.List<object> results = new System.Collections.Generic.List<object>();
            // A null file list yields an empty 200 result. Distinct uses exact, case-sensitive
            // string comparison, so "a.mp3" and "A.mp3" are both processed.
            System.Collections.Generic.List<string> requestedFiles = body.Files ?? new System.Collections.Generic.List<string>();
            foreach (string file in requestedFiles.Distinct())
            {
                // Null means the file is not in the session. Otherwise Item1 carries the artist,
                // title, Spotify id, path and duration, and Item2 is the path handed to
                // ReadOrEmpty with those values.
                System.Nullable<(EvdaVo.HydraTION.Models.MetadataQuery, string)> nullable = catalog.BuildMetadataQuery(name, file);
                if (!nullable.HasValue)
                {
                    results.Add(new { file, ok = false, error = EvdaVo.HydraTION.I18n.ApiText.Pl("msg.api.file_not_found_lowercase", null), textCode = "file_not_found_lowercase" });
                }
                else
                {
                    EvdaVo.HydraTION.Models.MetadataQuery item = nullable.Value.Item1;
                    TrackMetadata meta = TrackMetadata.ReadOrEmpty(nullable.Value.Item2, item.Artist, item.Title, item.SpotifyTrackId);
                    string baseName = DownloaderPaths.TrackBaseName(item.Artist, item.Title);
                    // The destination name comes from artist and title, not from the session file
                    // name, and keeps the original extension. For example, backend root R, a file
                    // ending ".flac" and base name N give R/N.flac, so two session files with the
                    // same artist and title map to one destination.
                    string destination = Path.Combine(backendRoot, baseName + Path.GetExtension(item.FilePath));
                    // An existing destination is never overwritten; the file is reported as
                    // manager_file_exists and the session original is left untouched.
                    if (File.Exists(destination))
                    {
                        System.Collections.Generic.IReadOnlyDictionary<string, object> readOnlyDictionary2 = ConsoleText.Args(new System.ValueTuple<string, object>("file_name", Path.GetFileName(destination)));
                        results.Add(new { file, ok = false, error = EvdaVo.HydraTION.I18n.ApiText.Pl("msg.api.manager_file_exists", readOnlyDictionary2), textCode = "manager_file_exists", @params = readOnlyDictionary2 });
                    }
                    else
                    {
                        bool copied = false;
                        try
                        {
                            // Tags are written into the session file before copying, so the copy
                            // carries them. Written and Skipped name the tags that were and were
                            // not set, and both are echoed in the log and the result.
                            EvdaVo.HydraTION.Export.AudioTagWriter.Result tagResult = AudioTagWriter.Write(item.FilePath, meta, options, names, true, false);
                            System.Collections.Generic.IReadOnlyList<string> written = tagResult.Written;
                            System.Collections.Generic.IReadOnlyList<string> skipped = tagResult.Skipped;
                            System.IO.File.Copy(item.FilePath, destination);
                            copied = true;
                            byte[] hash;
                            // The hash is taken from the copy under the backend root and sent as
                            // lowercase hex, together with the copy's byte length.
                            await using (System.IO.FileStream stream = System.IO.File.OpenRead(destination))
                            {
                                hash = await SHA256.HashDataAsync(stream, ct);
                            }

                            string relativePath = Path.GetRelativePath(backendRoot, destination);
                            ManagerImportResult imported;
                            try
                            {
                                // WithinScales adds a note here for each profile value it adjusts.
                                // The notes are printed only after the import succeeds, because a
                                // thrown import skips the loop.
                                System.Collections.Generic.List<string> exportSkipped = new System.Collections.Generic.List<string>();
                                System.Collections.Generic.List<EvdaVo.HydraTION.Manager.DjStyleProfileImport> profiles;
                                if (meta.DjingStyleProfiles == null)
                                {
                                    profiles = null;
                                }
                                else
                                {
                                    // Null profiles are sent as null rather than an empty list;
                                    // strength, energy and rate are narrowed to short? for the
                                    // request.
                                    profiles = meta.DjingStyleProfiles
                                        .Select((EvdaVo.HydraTION.Models.DjingStyleProfile p) => p.WithinScales(exportSkipped))
                                        .Select((EvdaVo.HydraTION.Models.DjingStyleProfile p) => new EvdaVo.HydraTION.Manager.DjStyleProfileImport(p.Style, (short?)p.Strength, (short?)p.Energy, (short?)p.Rate, p.SetTime))
                                        .ToList();
                                }

                                imported = await manager.ImportAsync(new EvdaVo.HydraTION.Manager.ManagerImportRequest(item.Title, item.Artist, (decimal?)meta.Bpm, item.Duration, (short?)meta.Year, Convert.ToHexStringLower(hash), relativePath, new System.IO.FileInfo(destination).Length, meta.Key, meta.KeyCamelot, meta.Genres, meta.Styles, meta.Label, meta.CatalogNumber, profiles), ct);
                                foreach (string current in exportSkipped)
                                {
                                    Console.WriteLine("[eksport do managera] " + file + ": " + current);
                                }
                            }
                            catch (System.Exception ex) when (ex is ManagerUnavailableException || ex is ManagerRejectedException)
                            {
                                // A manager error after the copy removes the copy, reports retry
                                // only for the unavailable case and continues with the next file.
                                // The original is not removed and no export is recorded.
                                AudioRemoval.RemoveTemporary(destination, "wycofanie kopii utworzonej przez nieudany eksport do managera");
                                bool retry = ex is ManagerUnavailableException;
                                ErrorOccurrence errorOccurrence = RecordError(ex);
                                results.Add(new { file, ok = false, error = ex.Message, textKey = DomainError.KeyOrNull(ex), @params = DomainError.ArgsOrNull(ex), retry, code = errorOccurrence?.Code, catalogTitle = errorOccurrence?.Title, shown = errorOccurrence?.Modal ?? false, errorId = errorOccurrence?.Id });
                                continue;
                            }

                            // The export time is taken after the import succeeds and is what the
                            // database records, whatever happens to the removal.
                            System.DateTimeOffset exportedAt = System.DateTimeOffset.UtcNow;
                            System.Collections.Generic.List<string> warnings = new System.Collections.Generic.List<string>();
                            try
                            {
                                // From here on the import has happened, so removal problems only
                                // add warnings and the entry stays ok. Blocked keeps the original
                                // in the session. Failed is thrown so it shares the catch's
                                // warning and queue-log path.
                                RemovalOutcome removalOutcome = audioRemoval.Remove(sessionKey, item.FilePath, RemovalKind.Manager);
                                if (removalOutcome.Result == RemovalResult.SkippedLocked)
                                {
                                    warnings.Add($"import do managera udany (track {imported.TrackId}); oryginał zostaje w sesji (blokada)");
                                }
                                else if (removalOutcome.Result == RemovalResult.Failed)
                                {
                                    throw new System.IO.IOException(removalOutcome.Detail ?? "file removal failed");
                                }
                            }
                            catch (System.Exception ex4)
                            {
                                string value = $"import do managera udany (track {imported.TrackId}), ale usunięcie oryginału z sesji się nie powiodło: {ex4.GetBaseException().Message}";
                                warnings.Add(value);
                                queue.Log($"[{name}] {item.Artist} - {item.Title}: {value}");
                            }

                            // A fresh database context is used per file. A failed write is
                            // reported as a warning only, since the manager already holds the
                            // track.
                            try
                            {
                                using DownloaderDbContext db = OpenDb();
                                await TrackPersistenceService.MarkExportedToManagerAsync(db, item.SpotifyTrackId, item.Title, item.Artist, imported.TrackId.ToString(), exportedAt, ct);
                            }
                            catch (System.Exception ex5)
                            {
                                string text6 = "eksport do managera udany, ale zapis do bazy się nie powiódł: " + ex5.GetBaseException().Message;
                                warnings.Add(text6);
                                queue.Log($"[{name}] {item.Artist} - {item.Title}: MarkExportedToManagerAsync nieudany: {ex5.GetBaseException().Message}");
                            }

                            queue.Log($"[{name}] {item.Artist} - {item.Title}: export → manager (track {imported.TrackId}, created={imported.Created}, tagi: {string.Join(", ", written)}{SkippedSuffix(skipped)})");
                            // Empty skipped and warnings lists are sent as null, so the client
                            // sees them only when they carry entries.
                            results.Add(new { file, ok = true, managerTrackId = imported.TrackId, created = imported.Created, written, skipped = (skipped.Count > 0) ? skipped : null, warnings = (warnings.Count > 0) ? warnings : null });
                        }
                        catch (System.Exception ex6)
                        {
                            // Covers failures before or during the import that are not manager
                            // errors: tag writing, copy, hashing, cancellation. The copy is
                            // removed if this request made it and opCode is set only when the
                            // exception carries no domain text key.
                            if (copied && File.Exists(destination))
                            {
                                AudioRemoval.RemoveTemporary(destination, "wycofanie kopii po nieudanym eksporcie do managera");
                            }

                            queue.Log($"[{name}] {item.Artist} - {item.Title}: export do managera nieudany: {ex6.GetBaseException().Message}");
                            results.Add(new { file, ok = false, error = ex6.GetBaseException().Message, textKey = DomainError.KeyOrNull(ex6), @params = DomainError.ArgsOrNull(ex6), opCode = (DomainError.KeyOrNull(ex6) == null) ? "export_to_manager" : null });
                        }
                    }
                }
            }

            return Microsoft.AspNetCore.Http.Results.Ok(results);
        }

        /// <summary>
        /// Renames each distinct file's prefix independently. A null prefix is passed as an empty
        /// string, and the result holds whatever name SetPrefix returns.
        /// </summary>
        internal Microsoft.AspNetCore.Http.IResult ChangePrefix(string name, BulkPrefix body)
        {
            if (catalog.ResolveDirectory(name) == null)
            {
                return Microsoft.AspNetCore.Http.Results.NotFound(new { error = EvdaVo.HydraTION.I18n.ApiText.Pl("msg.api.unknown_session", null), textCode = "unknown_session" });
            }

            System.Collections.Generic.List<object> results = new System.Collections.Generic.List<object>();
            System.Collections.Generic.List<string> files = body.Files ?? new System.Collections.Generic.List<string>();
            foreach (string text in files.Distinct())
            {
                try
                {
                    results.Add(new { file = text, newFile = catalog.SetPrefix(name, text, body.Prefix ?? ""), ok = true });
                }
                catch (System.Exception ex) when (ex is System.ArgumentException || ex is System.IO.IOException)
                {
                    results.Add(new { file = text, ok = false, error = ex.Message, textKey = DomainError.KeyOrNull(ex), @params = DomainError.ArgsOrNull(ex), opCode = (DomainError.KeyOrNull(ex) == null) ? "change_prefix" : null });
                }
            }

            return Microsoft.AspNetCore.Http.Results.Ok(results);
        }

        /// <summary>
        /// A missing archived flag means false, so the default listing is of sessions that are not
        /// archived.
        /// </summary>
        internal Microsoft.AspNetCore.Http.IResult ListSessions(bool? archived)
        {
            return Microsoft.AspNetCore.Http.Results.Ok(catalog.ListSessions(archived ?? false));
        }

        internal Microsoft.AspNetCore.Http.IResult PlanArchive(string name)
        {
            // Plan returns null for an unknown session, which becomes 404; otherwise the plan
            // object is returned unchanged.
            ArchivePlan archivePlan = sessionArchiver.Plan(name);
            if ((object)archivePlan == null)
            {
                return Microsoft.AspNetCore.Http.Results.NotFound(new { error = EvdaVo.HydraTION.I18n.ApiText.Pl("msg.api.unknown_session", null), textCode = "unknown_session" });
            }

            return Microsoft.AspNetCore.Http.Results.Ok(archivePlan);
        }

        internal Microsoft.AspNetCore.Http.IResult ArchiveSession(string name, ArchiveBody body)
        {
            try
            {
                // A null body or null file list becomes an empty confirmed list, so Execute always
                // receives a list. A null report means the session is unknown.
                ArchiveReport archiveReport = sessionArchiver.Execute(name, body?.Files ?? new System.Collections.Generic.List<ArchiveConfirmedFile>());
                return ((object)archiveReport != null) ? Microsoft.AspNetCore.Http.Results.Ok(archiveReport) : Microsoft.AspNetCore.Http.Results.NotFound(new { error = EvdaVo.HydraTION.I18n.ApiText.Pl("msg.api.unknown_session", null), textCode = "unknown_session" });
            }
            catch (ArchiveDownloadInProgressException ex)
            {
                // A running download blocks archiving with 409, and the body carries code
                // download_in_progress.
                return Microsoft.AspNetCore.Http.Results.Json(ApiError.Body(ex.Message, ex, "archive_session", ("code", "download_in_progress")), statusCode: 409);
            }
        }

        internal Microsoft.AspNetCore.Http.IResult ArchiveTrace(string name)
        {
            string text = catalog.ResolveDirectory(name);
            if (text == null)
            {
                return Microsoft.AspNetCore.Http.Results.NotFound(new { error = EvdaVo.HydraTION.I18n.ApiText.Pl("msg.api.unknown_session", null), textCode = "unknown_session" });
            }

            // The trace is looked up by the session folder's last path segment, the same key the
            // export handler uses when it removes originals.
            System.Collections.Generic.IReadOnlyList<ArchiveRemoval> readOnlyList = audioRemoval.ArchiveTrace(Path.GetFileName(text));
            // Counts use exact method strings, so an entry whose method is not trash, permanent or
            // unknown appears in files but in none of the three counts.
            return Microsoft.AspNetCore.Http.Results.Ok(new
            {
                trash = readOnlyList.Count((ArchiveRemoval t) => t.Method == "trash"),
                permanent = readOnlyList.Count((ArchiveRemoval t) => t.Method == "permanent"),
                unknown = readOnlyList.Count((ArchiveRemoval t) => t.Method == "unknown"),
                platformUsesTrash = sessionArchiver.PlatformUsesTrash,
                files = readOnlyList.Select((ArchiveRemoval t) =>
                {
                    // A negative recorded size is sent as null. For example, Size -1 gives size
                    // null and Size 0 stays 0.
                    long? size = ((!(t.Size >= 0)) ? ((long?)null) : new long?(t.Size));
                    return new { file = t.FileName, size, method = t.Method, removedAtUtc = t.RemovedAt };
                })
            });
        }

        internal Microsoft.AspNetCore.Http.IResult PrefixMigrationStatus()
        {
            // The migration host's status, start and cancel results are returned as they are,
            // always with 200.
            return Microsoft.AspNetCore.Http.Results.Ok(prefixMigrationHost.Status());
        }

        internal Microsoft.AspNetCore.Http.IResult StartPrefixMigration()
        {
            return Microsoft.AspNetCore.Http.Results.Ok(prefixMigrationHost.Start());
        }

        internal Microsoft.AspNetCore.Http.IResult CancelPrefixMigration()
        {
            return Microsoft.AspNetCore.Http.Results.Ok(prefixMigrationHost.Cancel());
        }

        /// <summary>
        /// An unknown session gives 404. If Restore returns false the session exists but is not
        /// archived, which gives 409 with code session_not_archived.
        /// </summary>
        internal Microsoft.AspNetCore.Http.IResult RestoreSession(string name)
        {
            if (catalog.ResolveDirectory(name) == null)
            {
                return Microsoft.AspNetCore.Http.Results.NotFound(new { error = EvdaVo.HydraTION.I18n.ApiText.Pl("msg.api.unknown_session", null), textCode = "unknown_session" });
            }

            if (!sessionArchive.Restore(name))
            {
                return Microsoft.AspNetCore.Http.Results.Conflict(new { error = EvdaVo.HydraTION.I18n.ApiText.Pl("msg.api.session_not_archived", null), textCode = "session_not_archived", code = "session_not_archived" });
            }

            return Microsoft.AspNetCore.Http.Results.Ok(new { restored = true });
        }

        internal Microsoft.AspNetCore.Http.IResult GetSession(string name)
        {
            // GetSession returns null for an unknown session, which becomes 404.
            SessionDetail sessionDetail = catalog.GetSession(name);
            if ((object)sessionDetail == null)
            {
                return Microsoft.AspNetCore.Http.Results.NotFound(new { error = EvdaVo.HydraTION.I18n.ApiText.Pl("msg.api.unknown_session", null), textCode = "unknown_session" });
            }

            return Microsoft.AspNetCore.Http.Results.Ok(sessionDetail);
        }

        internal Microsoft.AspNetCore.Http.IResult GetFileInfo(string name, string? file)
        {
            // An empty or null file name skips the lookup and goes straight to 404, the same
            // answer as a file missing from the session.
            if (!string.IsNullOrEmpty(file))
            {
                SessionFileInfo sessionFileInfo = catalog.GetFileInfo(name, file);
                if ((object)sessionFileInfo != null)
                {
                    // canReveal is true only when the server runs on macOS; the other fields are
                    // copied from the file info.
                    return Microsoft.AspNetCore.Http.Results.Ok(new { sessionFileInfo.Facts, sessionFileInfo.Path, sessionFileInfo.Source, sessionFileInfo.DownloadedAtUtc, canReveal = OperatingSystem.IsMacOS() });
                }
            }

            return Microsoft.AspNetCore.Http.Results.NotFound(new { error = EvdaVo.HydraTION.I18n.ApiText.Pl("msg.api.file_not_found_in_session", null), textCode = "file_not_found_in_session" });
        }

        internal Microsoft.AspNetCore.Http.IResult ListFileFacts(string name)
        {
            // A null list means the session is unknown; an existing session with no files returns
            // an empty list under files.
            System.Collections.Generic.IReadOnlyList<SessionRowFacts> readOnlyList = catalog.ListFileFacts(name);
            if (readOnlyList == null)
            {
                return Microsoft.AspNetCore.Http.Results.NotFound(new { error = EvdaVo.HydraTION.I18n.ApiText.Pl("msg.api.unknown_session", null), textCode = "unknown_session" });
            }

            return Microsoft.AspNetCore.Http.Results.Ok(new { files = readOnlyList });
        }
    }
}
