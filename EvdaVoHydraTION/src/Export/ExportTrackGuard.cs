/*
 * Decides, once per track, whether an export may write to its planned destination. It looks up the
 * track's stored id, either by Spotify id or by artist and title, and then judges the track's
 * export records against a plan frozen when the plan was computed. Evaluate returns at most one
 * blocking outcome that asks the user to decide, along with every ready copy whose file has
 * vanished. A modified copy is checked first, then ownership of the main destination by another
 * session, then displaced or source-changed copies. Rows lists the track's rows in one folder.
 */
using Microsoft.EntityFrameworkCore;
using EvdaVo.HydraTION.Data;

namespace EvdaVo.HydraTION.Export;

/// <summary>
/// The whole-track checks that run once per track — shared by live export and
/// recovery so both decide a blocked track the same way (design §3):
/// recognising the track across sessions, reading its rows, and judging the
/// <em>target</em> — is what is already at the main destination ours, or
/// somebody's? That judgement is not part of the source's fingerprint.
/// </summary>
internal static class ExportTrackGuard
{
    /// <summary>
    /// The track key every command writes and reads (<see cref="ExportTrackId"/>).
    /// A Spotify id wins; without one the key is the artist/title pair, so a
    /// source without Spotify metadata is still recognised the next time.
    /// </summary>
    public static string TrackKey(string? spotifyTrackId, string artist, string title)
        => spotifyTrackId is not null ? $"s:{spotifyTrackId}" : $"n:{artist}\n{title}";

    /// <summary>
    /// The Brain's track id for this track, or null when it has none yet — in
    /// which case there can be no record, so the caller has nothing to check.
    /// </summary>
    public static async Task<long?> FindTrackIdAsync(DownloaderDbContext db,
        string? spotifyTrackId, string artist, string title, CancellationToken ct)
        => spotifyTrackId is not null
            ? await db.Tracks.AsNoTracking().Where(t => t.SpotifyId == spotifyTrackId).Select(t => (long?)t.Id).FirstOrDefaultAsync(ct)
            : await db.Tracks.AsNoTracking().Where(t => t.SpotifyId == null && t.Title == title && t.Artist == artist).Select(t => (long?)t.Id).FirstOrDefaultAsync(ct);

    /// <summary>
    /// Every Rekordbox export row of the track whose file lies directly in the folder, in any
    /// state, tracked by the context so the caller can change and save them.
    /// </summary>
    public static IReadOnlyList<ExportRecord> Rows(DbSet<ExportRecord> records, long trackId, string folderNorm)
    {
        var folder = folderNorm.TrimEnd(Path.DirectorySeparatorChar);
        return records.Where(r => r.TrackId == trackId && r.Target == "rekordbox").ToList()
            .Where(r => string.Equals(Path.GetDirectoryName(r.LocationNorm)?.TrimEnd(Path.DirectorySeparatorChar),
                folder, StringComparison.Ordinal))
            .ToList();
    }

    /// <summary>
    /// What the plan showed this track, frozen at computation time — everything
    /// <see cref="Evaluate"/> must judge against, and only that, so a fresher
    /// read cannot blame the plan for what happened after it.
    /// </summary>
    public sealed record Planned(string MainDestination, string? SourceAudioHash,
        IReadOnlyList<StyleEntries.Alias> Aliases, ExportSnapshot Snapshot);

    /// <summary>The judgement on one track — the move to refuse, if any, and
    /// every copy that has gone missing.</summary>
    public sealed record Verdict(ExportOutcome? Blocked, IReadOnlyList<ExportRecord> Gone);

    /// <summary>
    /// What is at the main destination, and whether it is ours (design §3).
    /// Nothing there yet is fine. Something there that is not ours asks the
    /// user once for the whole track — it is not a per-style answer.
    /// </summary>
    public static Verdict Evaluate(IReadOnlyList<ExportRecord> rows, Planned plan,
        ExportItem item, ExportRequest req)
    {
        // Normalised once so it can be compared with each record's LocationNorm.
        string mainNorm = ExportLocation.Normalize(plan.MainDestination);
        // The planned container extension: a record whose file has a different extension, ignoring
        // case, counts as off-plan.
        string extension = Path.GetExtension(plan.MainDestination);
        // Holds each alias's style key plus its profile's name-only key, so a replaced row written
        // under either form of key is still recognised as wanted.
        HashSet<string> styles = plan.Aliases.SelectMany(a => new[] { a.StyleKey, StyleEntries.NameOnlyKey(a.Profile) }).ToHashSet(StringComparer.Ordinal);

        // Only rows in the ready_for_import state count as live copies for the gone, present and
        // modified checks.
        List<ExportRecord> copies = rows.Where(r => r.State == "ready_for_import").ToList();

        // This is true if any ready main copy (AliasStyleId 0) was recorded somewhere other than
        // the planned main destination. Missing uses it for style copies.
        bool mainMoved = copies.Any(r => r.AliasStyleId == 0 && r.LocationNorm != mainNorm);

        // A copy in a different container than the plan's is off-plan.
        bool OffPlan(ExportRecord r) => !string.Equals(Path.GetExtension(r.Location), extension, StringComparison.OrdinalIgnoreCase);
        // The source's fingerprint differs from the one the copy was made from.
        bool SourceChanged(ExportRecord r) => plan.SourceAudioHash is not null && r.SourceAudioHash is not null && r.SourceAudioHash != plan.SourceAudioHash;
        bool MainMoved(ExportRecord r) => r.AliasStyleId == 0 && r.LocationNorm != mainNorm;
        // A vanished file is reported only when its place no longer matches the plan. For example,
        // a style copy deleted while the main copy still sits at mainNorm with the planned
        // extension is not reported.
        bool Missing(ExportRecord r) => !File.Exists(r.Location) && (OffPlan(r) || (r.AliasStyleId == 0 ? MainMoved(r) : mainMoved));
        // Replaced rows are never displaced, so a restored copy that is wanted back can only
        // conflict through SourceChanged.
        bool Displaced(ExportRecord r) => r.State != "replaced" && (OffPlan(r) || MainMoved(r));

        List<ExportRecord> gone = copies.Where(Missing).ToList();
        List<ExportRecord> present = copies.Where(r => File.Exists(r.Location)).ToList();
        // Existing copies whose file no longer passes ExportCopyCheck.Unchanged. These are kept
        // out of the candidates and can block the track with target_modified.
        List<ExportRecord> modified = present.Where(r => !ExportCopyCheck.Unchanged(r, r.Location, null)).ToList();

        // Replaced style copies the plan wants back: the newest record per
        // place, while nothing active sits there and the file is untouched.
        HashSet<string> activeAt = rows.Where(r => r.State != "replaced").Select(r => r.LocationNorm).ToHashSet(StringComparer.Ordinal);
        // Only the newest record per location is checked with Unchanged, so an older untouched
        // record cannot stand in for a newer one.
        IEnumerable<ExportRecord> wantedBack = rows.Where(r => r.State == "replaced" && r.AliasStyleId != 0 && styles.Contains(r.StyleKey)
                && !activeAt.Contains(r.LocationNorm) && File.Exists(r.Location))
            .GroupBy(r => r.LocationNorm)
            .Select(g => g.OrderByDescending(r => r.UpdatedAt).First())
            .Where(r => ExportCopyCheck.Unchanged(r, r.Location, null));

        // Collects copies that are still ours: unmodified ready copies, tagged files whose hash
        // still equals TargetHash (an empty TargetHash never matches), and replaced copies that
        // are wanted back.
        List<ExportRecord> candidates = present.Except(modified)
            .Concat(rows.Where(r => r.State == "tagged" && r.TargetHash.Length > 0 && File.Exists(r.Location)
                && AudioStreamHash.FileHash(r.Location) == r.TargetHash))
            .Concat(wantedBack)
            .ToList();

        // SourceChanged needs both fingerprints, so a null hash on either the plan or the record
        // never raises a conflict.
        List<ExportRecord> conflicts = candidates.Where(r => Displaced(r) || SourceChanged(r)).ToList();

        // A copy changed since it was written: the main copy first.
        ExportRecord? main = modified.FirstOrDefault(r => r.AliasStyleId == 0)
            ?? modified.FirstOrDefault(r => conflicts.Count > 0 || OffPlan(r) || SourceChanged(r));
        // A modified style copy blocks only when there are conflicts, it is off-plan or its source
        // changed. An on-plan, same-source edit to a style copy alone lets the track through.
        if (main is not null)
            return new Verdict(new ExportOutcome("needs_decision", "target_modified", main.ExportId, main.Location), gone);

        // With no conflict the track proceeds, and missing copies are still reported.
        if (conflicts.Count == 0)
            return new Verdict(null, gone);

        // "Replace" forgets ownership, so it must never be the first offer
        // when the main destination holds another session's work.
        ExportRecord? foreign = present.FirstOrDefault(r => r.AliasStyleId == 0 && r.LocationNorm == mainNorm);
        // This check comes before the generic offer, so the user never sees Replace first for
        // another session's file at the main destination.
        if (foreign is not null && ExportRunner.JudgeOwner(foreign, item.Session, plan.Snapshot, item.TakeOver)
            == ExportRunner.OwnerVerdict.Other)
            return new Verdict(new ExportOutcome("needs_decision", "other_session", foreign.ExportId, foreign.Location,
                OtherSession: ExportRunner.DescribeOwner(foreign, plan.Snapshot, req)), gone);

        // If the main copy conflicts, every candidate is offered, otherwise only the conflicts.
        // The main copy sorts first because false sorts before true, then locations are ordered by
        // ordinal comparison. The list is never empty, because conflicts is a non-empty subset of
        // candidates.
        List<ExportRecord> offered = (conflicts.Any(r => r.AliasStyleId == 0) ? candidates : conflicts)
            .OrderBy(r => r.AliasStyleId != 0).ThenBy(r => r.Location, StringComparer.Ordinal)
            .ToList();
        // Displacement outranks a changed source when both occur. Paths are made distinct because
        // a tagged row and a ready row may share one location.
        string reason = conflicts.Any(Displaced) ? "other_copy" : "source_changed";
        return new Verdict(new ExportOutcome("needs_decision", reason, offered[0].ExportId, offered[0].Location,
            Files: offered.Select(r => r.Location).Distinct().ToList()), gone);
    }
}
