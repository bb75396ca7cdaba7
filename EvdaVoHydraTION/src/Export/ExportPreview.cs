/*
 * A read-only rehearsal of a Rekordbox export: for each requested file it walks the same checks
 * ExportRunner makes, in the same order (source on disk, session review, audio-stream hash, target
 * folder, source inside the target folder, the track guard against the recorded rows, then the
 * main destination's own row: modified copy, another session's copy, re-tag or nothing new, then
 * the new row another track's row refuses and a foreign file already at the destination), and
 * files that would be written get the flags the tag writer would produce for them: rating written
 * or not and why not, comment-block fields cut, selected fields without a value, the foreign-block
 * marker, several styles, and the alias copies the styles add. Files of one batch that would meet
 * at one destination are judged against each other as the runner would find them one after the
 * other. Nothing is copied, tagged or saved.
 */
using Microsoft.EntityFrameworkCore;
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Export;

public static class ExportPreview
{
    /// <summary>One requested file as the export would receive it.</summary>
    /// <param name="File">The file name as requested.</param>
    /// <param name="FilePath">The file on disk, or null when the catalog could not resolve it.</param>
    /// <param name="Session">The session the export runs for (owner of the rows).</param>
    /// <param name="TakeOver">Take over a copy owned by another session.</param>
    public sealed record Input(string File, string? FilePath, string Artist, string Title,
        string? SpotifyTrackId, TrackMetadata Meta, string? Session, bool TakeOver);

    /// <summary>A file the export would write, with what its tags would carry.</summary>
    public sealed record Item(string File, string Extension, long SizeBytes, bool HasRating,
        bool RatingNotWritten, string? UnratedReason, bool UnratedMain, bool UnratedMainOtherRated,
        IReadOnlyList<string> BlockDropped, IReadOnlyList<string> Missing, bool CommentMarker,
        bool MultiStyle, bool Retag, int AliasEntries);

    /// <summary>A file the export would not write: the runner's code and reason; Batch names the
    /// earlier file of the same request that it would meet at its destination.</summary>
    public sealed record Skip(string File, string Code, string? Reason, string Extension,
        OtherSessionInfo? OtherSession = null, IReadOnlyList<string>? Files = null, string? Batch = null);

    public sealed record Result(int Selected, IReadOnlyList<Item> Export, long SizeBytes,
        int AliasEntries, long AliasCopyBytes, IReadOnlyList<Skip> Skipped);

    /// <summary>Fields the tag writer sets only when the metadata has a value.</summary>
    private static readonly string[] ValueFields = ["album", "genre", "bpm", "key", "label", "year", "isrc"];

    public static async Task<Result> EvaluateAsync(Func<DownloaderDbContext> dbFactory,
        IReadOnlyList<Input> inputs, ExportRequest req, CancellationToken ct)
    {
        var export = new List<Item>();
        var skipped = new List<Skip>();
        var review = new SessionReview(dbFactory);
        // What earlier files of this request would leave behind: per destination and per track.
        var atDestination = new Dictionary<string, (string File, string TrackKey, string AudioHash)>(StringComparer.Ordinal);
        var trackAt = new Dictionary<string, (string File, string Destination)>(StringComparer.Ordinal);

        foreach (var input in inputs)
        {
            var extension = Path.GetExtension(input.FilePath ?? input.File).TrimStart('.').ToLowerInvariant();
            Skip Skipped(string code, string? reason = null, OtherSessionInfo? other = null,
                IReadOnlyList<string>? files = null, string? batch = null)
                => new(input.File, code, reason, extension, other, files, batch);

            // The runner's entry checks, in its order; the first failure wins.
            if (input.FilePath is null || !File.Exists(input.FilePath))
            {
                skipped.Add(Skipped("missing_file"));
                continue;
            }
            if (!review.IsExportable(input.FilePath))
            {
                skipped.Add(Skipped("not_exportable_prefix"));
                continue;
            }
            var sourceStream = AudioStreamHash.Compute(input.FilePath);
            if (!sourceStream.Ok)
            {
                skipped.Add(sourceStream.ErrorCode == "format_not_supported"
                    ? Skipped("format_not_supported")
                    : Skipped("failed", sourceStream.ErrorCode));
                continue;
            }
            var destination = Path.Combine(req.TargetDirectory,
                DownloaderPaths.TrackBaseName(input.Artist, input.Title) + Path.GetExtension(input.FilePath));
            if (!Directory.Exists(req.TargetDirectory))
            {
                skipped.Add(Skipped("failed", "target_directory_missing"));
                continue;
            }
            if (ExportLocation.Normalize(Path.GetDirectoryName(Path.GetFullPath(input.FilePath)) ?? "")
                == ExportLocation.Normalize(req.TargetDirectory))
            {
                skipped.Add(Skipped("failed", "source_in_export_folder"));
                continue;
            }

            var locationNorm = ExportLocation.Normalize(destination);
            var trackKey = ExportTrackGuard.TrackKey(input.SpotifyTrackId, input.Artist, input.Title);
            var item = new ExportItem(input.FilePath, input.Artist, input.Title, input.SpotifyTrackId,
                input.Meta, input.Session, input.TakeOver);
            // The main leg renders the main view with the identity fallback, as RunLockedAsync does.
            var meta = StyleEntries.MainView(input.Meta).WithIdentityFallback(input.Artist, input.Title);
            var snapshot = ExportSnapshot.Compute(meta, req);
            var aliases = req.PersonalTags ? StyleEntries.Aliases(input.Meta) : [];

            // An earlier file of this request would already sit at this destination, or this
            // track elsewhere in the folder: the runner would meet it as a recorded copy (another
            // track's row there refuses the insert, as below).
            if (atDestination.TryGetValue(locationNorm, out var earlier))
            {
                skipped.Add(earlier.TrackKey != trackKey
                    ? Skipped("failed", "exception:DbUpdateException", batch: earlier.File)
                    : earlier.AudioHash != sourceStream.Hash
                        ? Skipped("needs_decision", "source_changed", files: [destination], batch: earlier.File)
                        : Skipped("already_exported", batch: earlier.File));
                continue;
            }
            if (trackAt.TryGetValue(trackKey, out var placed))
            {
                skipped.Add(Skipped("needs_decision", "other_copy", files: [placed.Destination], batch: placed.File));
                continue;
            }

            var retag = false;
            var fresh = true;
            using (var db = dbFactory())
            {
                var trackId = await ExportTrackGuard.FindTrackIdAsync(db, input.SpotifyTrackId, input.Artist, input.Title, ct);
                if (trackId is not null)
                {
                    // The guard, judged exactly as GuardAsync plans it; its cancellations are not made.
                    var rows = ExportTrackGuard.Rows(db.ExportRecords, trackId.Value, ExportLocation.Normalize(req.TargetDirectory));
                    var verdict = ExportTrackGuard.Evaluate(rows,
                        new ExportTrackGuard.Planned(destination, sourceStream.Hash, aliases, snapshot), item, req);
                    if (verdict.Blocked is { } blocked)
                    {
                        skipped.Add(Skipped(blocked.Code, blocked.Reason, blocked.OtherSession, blocked.Files));
                        continue;
                    }

                    // The main destination's own row, as Decide finds it: the newest ready row, or a
                    // tagged one whose bytes already reached the destination.
                    var head = rows
                        .Where(r => r.LocationNorm == locationNorm && !verdict.Gone.Contains(r))
                        .OrderByDescending(r => r.UpdatedAt)
                        .FirstOrDefault(r => r.State == ExportState.ReadyForImport
                            || ExportRunner.ReachedDestination(r, destination));
                    if (head is not null && File.Exists(destination))
                    {
                        fresh = false;
                        if (!ExportCopyCheck.Unchanged(head, destination, null))
                        {
                            skipped.Add(Skipped("needs_decision", "target_modified"));
                            continue;
                        }
                        if (ExportRunner.JudgeOwner(head, input.Session, snapshot, input.TakeOver) == ExportRunner.OwnerVerdict.Other)
                        {
                            skipped.Add(Skipped("needs_decision", "other_session", ExportRunner.DescribeOwner(head, snapshot, req)));
                            continue;
                        }
                        retag = ExportRunner.NeedsRetag(head, snapshot);
                        // Nothing new when every style already has its ready copy here, as the
                        // alias legs would find them.
                        if (!retag && aliases.All(a => rows.Any(r => r.AliasStyleId != 0 && r.StyleKey == a.StyleKey
                                && r.State == ExportState.ReadyForImport && File.Exists(r.Location))))
                        {
                            skipped.Add(Skipped("already_exported"));
                            continue;
                        }
                    }
                }

                // A fresh export inserts a planned row: another track's active row at this place
                // refuses it, and a file there that no row of this track names is left to the user.
                if (fresh && db.ExportRecords.AsNoTracking()
                        .Where(r => r.Target == "rekordbox" && r.LocationNorm == locationNorm && r.AliasStyleId == 0
                            && r.TrackId != (trackId ?? 0)).ToList()
                        .Any(r => ExportState.Active.Contains(r.State)))
                {
                    skipped.Add(Skipped("failed", "exception:DbUpdateException"));
                    continue;
                }
                if (fresh && File.Exists(destination))
                {
                    skipped.Add(Skipped("needs_decision", "destination_exists_foreign", files: [destination]));
                    continue;
                }
            }

            atDestination[locationNorm] = (input.File, trackKey, sourceStream.Hash!);
            trackAt[trackKey] = (input.File, destination);
            export.Add(Flags(input, meta, snapshot, aliases, req, extension, new FileInfo(input.FilePath).Length, retag));
        }

        return new Result(inputs.Count, export, export.Sum(i => i.SizeBytes),
            export.Sum(i => i.AliasEntries), export.Sum(i => i.SizeBytes * i.AliasEntries), skipped);
    }

    /// <summary>What AudioTagWriter would write into the main copy of one file.</summary>
    private static Item Flags(Input input, TrackMetadata meta, ExportSnapshot snapshot,
        IReadOnlyList<StyleEntries.Alias> aliases, ExportRequest req, string extension, long size, bool retag)
    {
        var o = req.Options;
        // The writer drops out-of-scale levels before it writes anything.
        var scaled = meta with { DjingStyleProfiles = meta.DjingStyleProfiles?.Select(p => p.WithinScales()).ToList() };
        var mainRated = scaled.DjingStyleProfiles is { Count: > 0 } profiles && profiles[0].Rate is not null;
        var hasRating = snapshot.Rating is not null;
        string? unratedReason = hasRating ? null
            : !req.PersonalTags ? "no_consent"
            : !o.Fields.Contains("rating") ? "field_off"
            : "no_main_rating";

        IReadOnlyList<string> blockDropped = [];
        var commentMarker = false;
        if (req.PersonalTags && o.Fields.Contains("comment"))
        {
            var block = LandalorCommentBlock.Build(scaled, o.CommentParts, id => req.Names.KreacjaName(id), req.BlockMaxBytesUtf8);
            blockDropped = block.Dropped;
            var comments = CommentsLine.Compose(scaled, o.CommentParts, id => req.Names.KreacjaName(id), req.CommentsBudgetChars).Comments;
            commentMarker = block.Text is null && LandalorCommentBlock.StartsWithBlockOpen(comments);
        }

        var genres = (meta.Genres ?? []).Concat(o.GenreIncludesStyles ? meta.Styles ?? [] : []);
        var missing = ValueFields.Where(o.Fields.Contains).Where(f => f switch
        {
            "album" => meta.Album is null,
            "genre" => !genres.Any(),
            "bpm" => meta.Bpm is null,
            "key" => meta.Key is null || (o.KeyFormat == "camelot" ? meta.KeyCamelot ?? AudioTagWriter.ClassicKey(meta.Key) : AudioTagWriter.ClassicKey(meta.Key)) is null,
            "label" => meta.Label is null,
            "year" => meta.Year is null,
            _ => meta.Isrc is null,
        }).ToList();

        return new Item(input.File, extension, size, hasRating,
            hasRating && !RatingWritable(input.FilePath!),
            unratedReason, !mainRated,
            !mainRated && (input.Meta.DjingStyleProfiles ?? []).Skip(1).Any(p => p.WithinScales().Rate is not null),
            blockDropped, missing, commentMarker,
            (input.Meta.DjingStyleProfiles?.Count ?? 0) > 1, retag, aliases.Count);
    }

    /// <summary>
    /// Whether a shared copy of this file can carry a rating: AudioTagWriter writes none into
    /// FLAC/Ogg copies and only into files that take an ID3v2 tag. The tag is made in memory only.
    /// </summary>
    private static bool RatingWritable(string path)
    {
        try
        {
            using var file = TagLib.File.Create(path);
            return file is not (TagLib.Flac.File or TagLib.Ogg.File)
                && file.GetTag(TagLib.TagTypes.Id3v2, create: true) is TagLib.Id3v2.Tag;
        }
        catch (Exception ex) when (ex is TagLib.CorruptFileException or TagLib.UnsupportedFormatException
                                       or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
