/*
 * Route handlers for one session's tracks and for the export folder. Metadata handlers first check
 * that the session exists. For each file, catalog.BuildMetadataQuery gives a lookup query plus the
 * file's path on disk, or null when the file can't be resolved. The bulk handlers read the current
 * tags, apply a patch, write them back and collect scale warnings marked with the file name. These
 * warnings go to Note once, after the loop. Export handlers check exportAvailable first, then read
 * the export section of the settings and fall back to ExportSettings.Default(). The start creates one
 * instance with the objects the handlers read.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using EvdaVo.HydraTION.Dashboard.Models;
using EvdaVo.HydraTION.Dashboard.Services;
using EvdaVo.HydraTION.I18n;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;
using EvdaVo.HydraTION.Tags;

namespace EvdaVo.HydraTION.Dashboard;

public partial class Program
{
    internal sealed partial class RouteHandlers
    {
        private readonly SessionCatalog catalog;
        private readonly QueueHost queue;
        private readonly Export.ExportFoldersService exportFolders;
        private readonly bool exportAvailable;
        private readonly int exportBlockMaxBytesUtf8;
        private readonly int exportCommentsBudgetChars;
        private readonly Func<AppSettings> ReadSettings;

        internal RouteHandlers(SessionCatalog catalog, QueueHost queue, Export.ExportFoldersService exportFolders,
            bool exportAvailable, int exportBlockMaxBytesUtf8, int exportCommentsBudgetChars, Func<AppSettings> readSettings)
        {
            this.catalog = catalog;
            this.queue = queue;
            this.exportFolders = exportFolders;
            this.exportAvailable = exportAvailable;
            this.exportBlockMaxBytesUtf8 = exportBlockMaxBytesUtf8;
            this.exportCommentsBudgetChars = exportCommentsBudgetChars;
            ReadSettings = readSettings;
        }

        /// <summary>
        /// Builds one MetadataJob per track that passes the filters and hands them all to the queue
        /// in one call. The response reports what the queue returned (added) and how many jobs were
        /// built (considered).
        /// </summary>
        internal IResult QueueMetadata(string name, MetadataQueueBody body)
        {
            SessionDetail session = catalog.GetSession(name);

            if (session == null)
            {
                return Results.NotFound(new { error = ApiText.Pl("msg.api.unknown_session"), textCode = "unknown_session", });
            }

            // Tylko fizyczne pliki sesji (pomijamy rozpoznane osierocone). Tryb
            // missing/all + ewentualnie wskazane pliki (body.Files) zawężają zestaw.
            IEnumerable<SessionTrack> query = session.Tracks.Where(t => t.FileName != null && t.Prefix != "X");

            // Files must be non-null and non-empty to filter, so an empty list means no file
            // filter, not no files. For example, Files = [] keeps every track.
            if (body.Files is { Count: > 0 })
            {
                query = query.Where(t => body.Files.Contains(t.FileName));
            }

            // Any mode other than "missing", including null or "all", leaves the set unfiltered.
            if (body.Mode == "missing")
            {
                query = query.Where(SessionCatalog.LacksMetadata);
            }

            var jobs = new List<MetadataJob>();

            foreach (SessionTrack t in query)
            {
                (MetadataQuery Query, string FilePath)? built = catalog.BuildMetadataQuery(name, t.FileName);

                // Tracks the catalog can't resolve are skipped quietly and are not counted in
                // considered.
                if (built == null)
                {
                    continue;
                }

                // A missing duration becomes TimeSpan.Zero and a missing Spotify id becomes an
                // empty string. The job carries both the query's FilePath and the resolved path.
                jobs.Add(new MetadataJob(session.Summary.Directory, built.Value.Query.FilePath, new PlaylistTrack(built.Value.Query.Title, [built.Value.Query.Artist], built.Value.Query.Duration ?? TimeSpan.Zero, built.Value.Query.SpotifyTrackId ?? "", "", ""), built.Value.FilePath));
            }

            // Only the enqueue is guarded; an InvalidOperationException from the queue becomes a
            // 409 with its message.
            try
            {
                return Results.Ok(new { added = queue.EnqueueMetadata(jobs), considered = jobs.Count, });
            }
            catch (InvalidOperationException ex)
            {
                return Results.Conflict(ApiError.Body(ex.Message, ex, "queue_metadata"));
            }
        }

        internal IResult BulkPatchMetadata(string name, BulkPatch body)
        {
            if (catalog.ResolveDirectory(name) == null)
            {
                return Results.NotFound(new { error = ApiText.Pl("msg.api.unknown_session"), textCode = "unknown_session", });
            }

            // Only tags the patch adds are checked against the configured tags. The first invalid
            // one rejects the whole request before any file is touched.
            if (TagNameValidation.FirstInvalidNew(body.Patch?.AddTags, ReadSettings().Tags) is { } badTag)
            {
                return global::Program.TagNameRejected(badTag);
            }

            int updated = 0;

            var missing = new List<string>();

            var warnings = new List<ScaleWarning>();

            // Distinct stops a file listed twice from being patched and counted twice. A null
            // Files list processes nothing and returns updated = 0.
            foreach (string file in (body.Files ?? []).Distinct())
            {
                (MetadataQuery Query, string FilePath)? built = catalog.BuildMetadataQuery(name, file);

                if (built == null)
                {
                    missing.Add(file);

                    continue;
                }

                MetadataQuery q = built.Value.Query;

                TrackMetadata existing = TrackMetadata.ReadOrEmpty(built.Value.FilePath, q.Artist, q.Title, q.SpotifyTrackId);

                // A null patch is replaced by an empty MetadataPatch, so each file is still read
                // and can still be rewritten.
                TrackMetadata patched = existing.ApplyPatch(body.Patch ?? new MetadataPatch(), out IReadOnlyList<ScaleWarning> w);

                // Each warning is copied with File set, so the response shows which file produced
                // it.
                warnings.AddRange(w.Select(warn => warn with {File = file,}));

                // onlyExisting: nie przepisuj plików, które nie zmieniają się w niczym merytorycznym.
                if (body.Patch is not { OnlyExisting: true } || !existing.SameValuesAs(patched))
                {
                    // The write is skipped only when OnlyExisting is true and the values are
                    // unchanged. Without OnlyExisting, every resolved file is rewritten and
                    // counted even if nothing changed.
                    patched.Write(built.Value.FilePath);

                    updated++;
                }
            }

            // Unresolved names are returned in missing rather than failing the call, so a partly
            // successful batch still returns 200.
            global::Program.LogScaleWarnings("metadane masowo", warnings);

            return Results.Ok(new { updated, missing, scaleWarnings = warnings, });
        }

        // Dla każdego pliku dodaje (lub — dla istniejącego stylu — zastępuje)
        // jeden profil DJ-a i zapisuje. Reszta metadanych nietknięta.
        internal IResult BulkApplyDjProfile(string name, BulkDjProfile body)
        {
            // The session is checked before the profile, so an unknown session gives 404 even when
            // the profile is invalid.
            if (catalog.ResolveDirectory(name) == null)
            {
                return Results.NotFound(new { error = ApiText.Pl("msg.api.unknown_session"), textCode = "unknown_session", });
            }

            DjingStyleProfile? incoming = body.Profile;

            // A style that is only whitespace counts as missing.
            if (incoming == null || string.IsNullOrWhiteSpace(incoming.Style))
            {
                return Results.BadRequest(new { error = ApiText.Pl("msg.api.style_required"), textCode = "style_required", });
            }

            int updated = 0;

            var missing = new List<string>();

            var warnings = new List<ScaleWarning>();

            foreach (string file in (body.Files ?? []).Distinct())
            {
                (MetadataQuery Query, string FilePath)? built = catalog.BuildMetadataQuery(name, file);

                if (built == null)
                {
                    missing.Add(file);

                    continue;
                }

                MetadataQuery q = built.Value.Query;

                TrackMetadata existing = TrackMetadata.ReadOrEmpty(built.Value.FilePath, q.Artist, q.Title, q.SpotifyTrackId);

                // Styl znany z definicji jest z nią wiązany; inaczej profil idzie bez zmian.
                DjingStyleProfile normalized = TrackMetadata.Definitions?.Invoke()?.Bind(incoming with {IsDefault = false,}) ?? (incoming with {IsDefault = false});

                // The incoming profile always has IsDefault cleared. If Definitions or its result
                // is null, the unbound copy is used.
                List<DjingStyleProfile> current = existing.DjingStyleProfiles?.ToList() ?? [];

                // Matching is by IdentityKey. A replacement keeps the old entry's IsDefault.
                // Example: for [A(default), B] with incoming A', the result is [A'(default), B];
                // with no match it is [A, B, new], and new is not the default.
                int at = current.FindIndex(p => p.IdentityKey() == normalized.IdentityKey());

                List<DjingStyleProfile> profiles;

                if (at < 0)
                {
                    profiles = [.. current, normalized];
                }
                else
                {
                    profiles = current.Select((p, i) => i == at ? normalized with {IsDefault = p.IsDefault} : p).ToList();
                }

                // The patch sets only DjingStyleProfiles. There is no OnlyExisting check here, so
                // every resolved file is written and counted.
                TrackMetadata patched = existing.ApplyPatch(new MetadataPatch(DjingStyleProfiles: profiles), out IReadOnlyList<ScaleWarning> w);

                patched.Write(built.Value.FilePath);

                warnings.AddRange(w.Select(warn => warn with {File = file,}));

                updated++;
            }

            global::Program.LogScaleWarnings("profil DJ masowo", warnings);

            return Results.Ok(new { updated, missing, scaleWarnings = warnings, });
        }

        // Nazwa katalogu sesji (null dla nieznanej sesji).
        internal string? SessionFolderName(string session)
        {
            string? path = catalog.ResolveDirectory(session);

            // Only the last path segment is returned, never the full directory path.
            return path == null ? null : Path.GetFileName(path);
        }

        // Żądanie eksportu z ustawień: pola, części komentarza, folder zbiorczy,
        // nazwy definicji i uprawnienie do tagów osobistych; albo błąd.
        internal async Task<(IResult? Error, Export.ExportRequest Request)> BuildExportRequestAsync(string session, CancellationToken ct)
        {
            // Every error path returns null! as the request, so callers must check Error before
            // using Request.
            if (!exportAvailable)
            {
                return (Results.Json(new { code = "export_not_available", }, (JsonSerializerOptions?)null, null, StatusCodes.Status503ServiceUnavailable), null!);
            }

            AppSettings settings = ReadSettings();

            ExportSettings export = settings.Export ?? ExportSettings.Default();

            // A null Fields list means all fields, while an explicit empty list is rejected as
            // no_fields.
            if (export.Fields is { Count: 0 })
            {
                return (Results.BadRequest(new { code = "no_fields", }), null!);
            }

            if (string.IsNullOrWhiteSpace(export.CollectionDirectory))
            {
                return (Results.BadRequest(new { code = "no_export_folder", }), null!);
            }

            // Sesja musi istnieć.
            if (catalog.ResolveDirectory(session) == null)
            {
                return (Results.NotFound(new { code = "unknown_session", }), null!);
            }

            // The collection folder is validated in the CommonSpot role. Only the severity and
            // code of each finding are sent back.
            Export.FolderValidation validation = await exportFolders.ValidateAsync(export.CollectionDirectory, Export.FolderRole.CommonSpot, false, null, ct);

            if (validation.HasError)
            {
                return (Results.BadRequest(new { code = "export_folder_invalid", findings = validation.Findings.Select(f => new { f.Severity, f.Code, }), }), null!);
            }

            // Comment parts follow the same rule: null selects all of them, as fields do.
            HashSet<string> fields = export.Fields?.ToHashSet() ?? [.. ExportSettings.AllFields];

            HashSet<string> parts = export.CommentParts?.ToHashSet() ?? [.. ExportSettings.AllCommentParts];

            var options = new Export.AudioTagWriter.Options(fields, parts, export.KeyFormat, export.GenreIncludesStyles);

            // Nazwy kreacji, pór setu i stylów DJ-a z ustawień.
            var names = new Export.AudioTagWriter.Names(id => settings.Kreacje.FirstOrDefault(k => k.Id == id)?.Name, id => (settings.SetTimes ?? []).FirstOrDefault(k => k.Id == id)?.Name, id => settings.DjingStyles.FirstOrDefault(k => k.Id == id)?.Name);

            // The folder info, together with the collection directory, decides whether personal
            // tags are allowed.
            Export.ExportFoldersInfo info = await exportFolders.InfoAsync(ct);

            // Stan sesji-właściciela: zarchiwizowana, brakująca albo (null) istniejąca.
            string? ownerState(string owner) => catalog.IsArchived(owner) ? "archived" : catalog.ResolveDirectory(owner) != null ? null : "missing";

            // ownerState goes into the request as a delegate, so the catalog is queried when it is
            // called, not here. Archived is checked first, so an archived owner reports "archived"
            // without a directory lookup. The set-time colour table uses an empty list when
            // SetTimes is null.
            return (null, new Export.ExportRequest(export.CollectionDirectory, options, names, Export.ExportRunner.PersonalTagsAllowed(info, export.CollectionDirectory), exportBlockMaxBytesUtf8, exportCommentsBudgetChars, Export.RekordboxXmlGenerator.SetTimeColourTable(settings.SetTimes ?? []), ownerState));
        }

        // Pokazanie folderu zbiorczego w Finderze; poza macOS → 400.
        internal IResult RevealExportFolder()
        {
            if (!exportAvailable)
            {
                return Results.Json(new { code = "export_not_available", }, (JsonSerializerOptions?)null, null, StatusCodes.Status503ServiceUnavailable);
            }

            // Checks run in a fixed order: availability (503), then platform (400), then folder
            // (404).
            if (!OperatingSystem.IsMacOS())
            {
                return Results.BadRequest(new { code = "reveal_not_supported", });
            }

            ExportSettings export = ReadSettings().Export ?? ExportSettings.Default();

            // The folder must exist on disk, not just be set in the settings.
            if (string.IsNullOrWhiteSpace(export.CollectionDirectory) || !Directory.Exists(export.CollectionDirectory))
            {
                return Results.NotFound(new { code = "no_export_folder", });
            }

            // The path goes to open as a single argument, so spaces are not split. The handler
            // returns 200 as soon as the process has started, without waiting for it.
            using System.Diagnostics.Process? opened = System.Diagnostics.Process.Start("open", new[] { export.CollectionDirectory });

            return Results.Ok();
        }
    }
}
