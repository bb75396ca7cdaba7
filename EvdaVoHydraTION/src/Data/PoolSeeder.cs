/*
 * Keeps one pool session row per folder, matched by FolderKeyOf, together with its pool entry
 * rows, filling them either once from the folder's playlist snapshot or from a list of resolved
 * tracks. EnsureSeededAsync first reads without tracking and outside any transaction, and it opens
 * a serializable transaction only when the session is unseeded and a snapshot exists; it checks
 * the session again inside that transaction. SeedOrMergeAsync always works inside a serializable
 * transaction, leaves CSV-seeded sessions untouched, and for each track either updates a row's
 * duration, lends a SpotifyId to a row with the same title and artist, or appends a new row. Both
 * methods deduplicate with in-memory sets or dictionaries that grow as rows are added, so a repeat
 * within the same input is dropped as well. Whichever method seeds a session stamps SeededAt and
 * SeededFrom, and the other method then treats the session as seeded.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Data;

/// <summary>
/// <b>How a pool is born.</b> A folder's pool session is seeded from
/// <c>playlist.json</c> exactly once (<see cref="EnsureSeededAsync"/>), or resolved
/// tracks are folded into it (<see cref="SeedOrMergeAsync"/>).
/// </summary>
public static class PoolSeeder
{
    /// <summary>The sentinel stored in <c>pool_session.seeded_from</c> for a json seed.</summary>
    public const string FromPlaylistJson = "playlist.json";

    /// <summary>How one <see cref="EnsureSeededAsync"/> call came out.</summary>
    public enum Outcome
    {
        /// <summary>This call populated the session.</summary>
        Seeded,

        /// <summary>The session was already seeded (this call, or an earlier run) — no-op.</summary>
        AlreadySeeded,

        /// <summary>No <c>playlist.json</c> in the folder — nothing to seed; the folder behaves as a vanilla session.</summary>
        NoPlaylist,
    }

    /// <summary>The result of one <see cref="EnsureSeededAsync"/> call.</summary>
    /// <param name="Outcome">What happened.</param>
    /// <param name="PoolSessionId">The session row's id, or <c>null</c> when no session
    /// row exists.</param>
    /// <param name="Inserted">How many <c>pool_entry</c> rows this call wrote — 0 unless
    /// <paramref name="Outcome"/> is <see cref="Outcome.Seeded"/>.</param>
    public sealed record Result(Outcome Outcome, long? PoolSessionId, int Inserted);

    /// <summary>Seeds the folder's session from <c>playlist.json</c>, exactly once.</summary>
    /// <param name="db">The context.</param>
    /// <param name="sessionDirectory">The album/playlist folder — its last path segment is
    /// the folder name, from which the folder key is derived.</param>
    /// <param name="time">Stamps the seed time and every new row's <c>added_at</c>.</param>
    /// <param name="ct">Honoured.</param>
    /// <param name="commandTimeoutSeconds">When set, the busy and command timeout, in seconds.</param>
    /// <returns>What happened.</returns>
    public static async Task<PoolSeeder.Result> EnsureSeededAsync(DownloaderDbContext db, string sessionDirectory, TimeProvider? time = null, CancellationToken ct = default, Func<Task>? afterFastPathForTest = null, Func<Task>? beforeCommitForTest = null, int? commandTimeoutSeconds = null)
    {
        // ── Fast path: a plain read outside any transaction; the transaction is
        // taken only when there is something to write.
        string folderName = FolderNameOf(sessionDirectory);
        // Sessions are looked up by this key, built with AudioRemoval.LockKey from the folder
        // name, and never by the display name.
        string folderKey = FolderKeyOf(sessionDirectory);
        var existing = await db.PoolSessions
            .AsNoTracking()
            .Where(s => s.FolderKey == folderKey)
            .Select(s => new { s.Id, s.SeededAt })
            .FirstOrDefaultAsync(ct);
        // Only SeededAt decides here, so a session row that exists but has a null SeededAt is
        // seeded by this call.
        if (existing?.SeededAt is not null)
            return new Result(Outcome.AlreadySeeded, existing.Id, 0);

        // No playlist.json → nothing to seed and no session row is created.
        var snapshot = PlaylistSnapshot.Read(sessionDirectory);
        // If an unseeded session row already exists, its id is returned; otherwise the id is null
        // and no row is created.
        if (snapshot is null)
            return new Result(Outcome.NoPlaylist, existing?.Id, 0);

        // One timestamp serves as both SeededAt and every new row's AddedAt, so all rows from one
        // seed share it.
        var seededAt = (time ?? TimeProvider.System).GetUtcNow();

        // The timeouts are set before the transaction is begun.
        if (commandTimeoutSeconds is int seconds)
        {
            // The connection is opened first, so the SqliteConnection whose DefaultTimeout is set
            // is the one the transaction below runs on. A connection of another type gets only the
            // command timeout.
            await db.Database.OpenConnectionAsync(ct);
            if (db.Database.GetDbConnection() is Microsoft.Data.Sqlite.SqliteConnection liveDbConnection)
                liveDbConnection.DefaultTimeout = seconds;
            db.Database.SetCommandTimeout(seconds);
        }

        // This hook runs after the unlocked read and before the transaction begins, which is the
        // window where a competing writer can seed the session; the re-read inside the transaction
        // covers that case.
        if (afterFastPathForTest is not null)
            await afterFastPathForTest();
        PoolSession? fresh;
        IDbContextTransaction tx = await db.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            // This query tracks the row, so the SeededAt and SeededFrom set further down are
            // written by the final SaveChanges.
            fresh = await db.PoolSessions.FirstOrDefaultAsync(s => s.FolderKey == folderKey, ct);
            if (fresh?.SeededAt is not null) // seeded while we waited for the lock
            {
                await tx.CommitAsync(ct);
                return new Result(Outcome.AlreadySeeded, fresh.Id, 0);
            }

            // The new row is saved at once so that its generated Id is available as PoolSessionId
            // for the entry rows.
            if (fresh is null)
            {
                fresh = new PoolSession
                {
                    FolderKey = folderKey,
                    FolderName = folderName,
                };
                db.PoolSessions.Add(fresh);
                await db.SaveChangesAsync(ct);
            }

            // The session's existing keys go into three sets: SpotifyIds compared
            // case-sensitively, merge keys of rows without a SpotifyId compared
            // case-insensitively, and EntryKeys built from title and artist for every row.
            var existingSpotifyIds = (await db.PoolEntries
                .Where(e => e.PoolSessionId == fresh.Id && e.SpotifyId != null)
                .Select(e => e.SpotifyId!)
                .ToListAsync(ct))
                .ToHashSet(StringComparer.Ordinal);
            var existingMergeKeys = (await db.PoolEntries
                .Where(e => e.PoolSessionId == fresh.Id && e.SpotifyId == null && e.MergeKey != null)
                .Select(e => e.MergeKey!)
                .ToListAsync(ct))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // These keys cover rows of any source, so an imported row with the same title and
            // artist blocks a new snapshot row.
            var existingEntryKeys = (await db.PoolEntries
                .Where(e => e.PoolSessionId == fresh.Id)
                .Select(e => new { e.Title, e.Artist })
                .ToListAsync(ct))
                .Select(e => PoolCsv.EntryKey(e.Title, e.Artist))
                .ToHashSet(StringComparer.Ordinal);

            var inserted = 0;
            // A null Tracks list counts as empty, so the session is still marked seeded, with zero
            // rows inserted.
            foreach (var track in snapshot.Tracks ?? new List<PlaylistSnapshotTrack>())
            {
                if (track is null)
                    continue;

                var spotifyId = string.IsNullOrWhiteSpace(track.SpotifyId) ? null : track.SpotifyId;
                // HashSet.Add both tests and records the key, so a second snapshot track with the
                // same SpotifyId is skipped too.
                if (spotifyId is not null && !existingSpotifyIds.Add(spotifyId))
                    continue;
                // A merge key is built only for tracks without a SpotifyId, from artist and title,
                // with a missing value passed as an empty string.
                var mergeKey = spotifyId is null
                    ? DownloaderPaths.TrackBaseName(track.Artist ?? "", track.Title ?? "")
                    : null;
                if (mergeKey is not null && !existingMergeKeys.Add(mergeKey))
                    continue;
                // This check applies to every track, so a track with a new SpotifyId is still
                // skipped when its title and artist match a row already present.
                if (!existingEntryKeys.Add(PoolCsv.EntryKey(track.Title ?? "", track.Artist)))
                    continue;

                // Position is copied from the snapshot unchanged; a blank artist is stored as
                // null, and a duration that does not parse becomes null.
                var entry = new PoolEntry
                {
                    PoolSessionId = fresh.Id,
                    Position = track.Position,
                    SpotifyId = spotifyId,
                    MergeKey = mergeKey,
                    Title = track.Title ?? "",
                    Artist = string.IsNullOrEmpty(track.Artist) ? null : track.Artist,
                    DurationMs = ParseDurationMs(track.Duration),
                    Source = "spotify",
                    AddedAt = seededAt,
                };
                db.PoolEntries.Add(entry);
                inserted++;
            }

            // SeededAt is set even when nothing was inserted, so later calls return AlreadySeeded
            // from the unlocked read.
            fresh.SeededAt = seededAt;
            fresh.SeededFrom = FromPlaylistJson;
            // One save writes the new entries and the session stamp together, inside the
            // transaction.
            await db.SaveChangesAsync(ct);
            if (beforeCommitForTest is not null)
                await beforeCommitForTest();
            await tx.CommitAsync(ct);
            return new Result(Outcome.Seeded, fresh.Id, inserted);
        }
        catch
        {
            // The rollback is given CancellationToken.None so that a cancelled ct cannot stop it.
            await tx.RollbackAsync(CancellationToken.None);
            throw;
        }
        finally
        {
            // Disposal runs on every path, including the early AlreadySeeded return after commit.
            await tx.DisposeAsync();
        }
    }

    /// <summary>How one <see cref="SeedOrMergeAsync"/> call came out.</summary>
    public enum MergeOutcome
    {
        /// <summary>The session had not been seeded before; this call seeded it.</summary>
        Seeded,

        /// <summary>The tracks were folded into an already-seeded session.</summary>
        Merged,

        /// <summary>The session was seeded from a CSV import — nothing is written.</summary>
        NotSpotifySession,
    }

    /// <param name="Outcome">What happened.</param>
    /// <param name="PoolSessionId">The session row's id.</param>
    /// <param name="Added">How many <c>pool_entry</c> rows this call wrote.</param>
    public sealed record MergeResult(MergeOutcome Outcome, long PoolSessionId, int Added);

    /// <summary>
    /// Fold <paramref name="tracks"/> into the folder's pool session — creating
    /// one when there is none, and writing nothing when the session was seeded
    /// from a CSV import. A track already in the pool (by spotify id, or by merge
    /// key) only gets its duration updated; a track matching a pool entry by
    /// title and artist lends that entry its spotify id.
    /// </summary>
    /// <param name="db">The context.</param>
    /// <param name="sessionDirectory">The album/playlist folder.</param>
    /// <param name="tracks">The resolved tracks.</param>
    /// <param name="commandTimeoutSeconds">When set, the busy and command timeout, in seconds.</param>
    /// <param name="time">Stamps every new row's <c>added_at</c> in one read.</param>
    /// <param name="ct">Honoured.</param>
    public static async Task<PoolSeeder.MergeResult> SeedOrMergeAsync(DownloaderDbContext db, string sessionDirectory, IReadOnlyList<EvdaVo.HydraTION.Models.PlaylistTrack> tracks, int? commandTimeoutSeconds = null, TimeProvider? time = null, CancellationToken ct = default, Func<Task>? beforeCommitForTest = null)
    {
        string folderKey = PoolSeeder.FolderKeyOf(sessionDirectory);
        string folderName = PoolSeeder.FolderNameOf(sessionDirectory);
        // One timestamp is used for every new row's AddedAt and, when this call seeds, for
        // SeededAt.
        DateTimeOffset addedAt = (time ?? TimeProvider.System).GetUtcNow();

        if (commandTimeoutSeconds is int seconds)
        {
            await db.Database.OpenConnectionAsync(ct);
            if (db.Database.GetDbConnection() is Microsoft.Data.Sqlite.SqliteConnection liveDbConnection)
                liveDbConnection.DefaultTimeout = seconds;
            db.Database.SetCommandTimeout(seconds);
        }

        // There is no unlocked read first, so the transaction is taken even when nothing ends up
        // changing.
        IDbContextTransaction tx = await db.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        bool freshSession = false;
        try
        {
            PoolSession? session = await db.PoolSessions.FirstOrDefaultAsync(s => s.FolderKey == folderKey, ct);
            // A CSV-seeded session is left as it is: the transaction is rolled back with
            // CancellationToken.None and nothing is written.
            if (session is not null && EvdaVo.HydraTION.Data.PoolImport.IsFromCsv(session.SeededFrom))
            {
                await tx.RollbackAsync(CancellationToken.None);
                return new PoolSeeder.MergeResult(PoolSeeder.MergeOutcome.NotSpotifySession, session.Id, 0);
            }

            // This is worked out before any row is created: true when there is no row or the row
            // is unseeded. It decides both the positions and the Seeded outcome.
            freshSession = session?.SeededAt is null;
            if (session is null)
            {
                session = new PoolSession { FolderKey = folderKey, FolderName = folderName };
                db.PoolSessions.Add(session);
                // Saved now so that session.Id is set before the entry queries and the inserts.
                await db.SaveChangesAsync(ct);
            }

            // ── The session's own spotify rows, keyed by spotify id or by merge key.
            var captureEntries = await db.PoolEntries
                .Where(e => e.PoolSessionId == session.Id && e.Source == "spotify")
                .ToListAsync(ct);
            // Only rows whose Source is "spotify" are indexed here; when several share a
            // SpotifyId, the first in query order wins.
            Dictionary<string, PoolEntry> byKey = captureEntries
                .Where(e => e.SpotifyId != null)
                .GroupBy(e => e.SpotifyId!)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            // Id-less rows are keyed by their stored MergeKey, or by one rebuilt from artist and
            // title when none is stored, compared case-insensitively.
            Dictionary<string, PoolEntry> byMergeKey = captureEntries
                .Where(e => e.SpotifyId == null)
                .GroupBy(e => e.MergeKey ?? DownloaderPaths.TrackBaseName(e.Artist ?? "", e.Title), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // ── Existing rows, read once before the insert loop and updated in
            // memory as new rows are added.
            List<PoolEntry> existingRows = await db.PoolEntries
                .Where(e => e.PoolSessionId == session.Id)
                .OrderBy(e => e.Position)
                .ToListAsync(ct);
            // This index covers every row in the session, whatever its source, keyed by EntryKey
            // from title and artist.
            Dictionary<string, PoolEntry> byCsvKey = existingRows
                .GroupBy(e => PoolCsv.EntryKey(e.Title, e.Artist), StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            // Appending starts after the highest existing Position: rows at 1, 2 and 5 make new
            // rows 6 and 7, and an empty pool starts at 1.
            int position = existingRows.Count == 0 ? 0 : existingRows.Max(e => e.Position);

            var added = 0;
            for (var i = 0; i < tracks.Count; i++)
            {
                PlaylistTrack track = tracks[i];
                if (track is null)
                    continue;

                string? spotifyId = string.IsNullOrWhiteSpace(track.SpotifyId) ? null : track.SpotifyId;
                string? mergeKey = spotifyId is null
                    ? DownloaderPaths.TrackBaseName(track.PrimaryArtist, track.Title)
                    : null;
                // A zero or negative Duration gives null, so it never overwrites a stored
                // duration; fractional milliseconds are truncated by the int cast.
                int? durationMs = track.Duration > System.TimeSpan.Zero
                    ? (int?)track.Duration.TotalMilliseconds
                    : null;

                // A track with a SpotifyId is matched only by that id, and a track without one
                // only by its merge key.
                PoolEntry? existing = spotifyId is not null
                    ? byKey.GetValueOrDefault(spotifyId)
                    : byMergeKey.GetValueOrDefault(mergeKey!);
                // A match only refreshes the duration: rows with DurationEdited keep theirs, and a
                // null duration never clears one.
                if (existing is not null)
                {
                    // Keep an operator-set duration.
                    if (!existing.DurationEdited && durationMs.HasValue && existing.DurationMs != durationMs)
                        existing.DurationMs = durationMs;
                    continue;
                }

                // When neither key matches, the track falls back to title and artist, with a null
                // title read as an empty string.
                PoolEntry? sameTitleArtist = byCsvKey.GetValueOrDefault(PoolCsv.EntryKey(track.Title ?? "", track.PrimaryArtist));
                if (sameTitleArtist is not null)
                {
                    // Give a non-spotify entry that has no spotify id yet this track's id.
                    if (spotifyId is not null && sameTitleArtist.SpotifyId is null && sameTitleArtist.Source != "spotify")
                    {
                        sameTitleArtist.SpotifyId = spotifyId;
                        // Registering the row under the id sends a later track with the same id
                        // down the duration-update path.
                        byKey[spotifyId] = sameTitleArtist;
                    }
                    // A title-and-artist match is never inserted again, even when no id is lent,
                    // for example when the track has no SpotifyId.
                    continue;
                }

                // In a fresh session, Position is the track's index plus one, and skipped or null
                // tracks still use up their index: for [A, A again, B], A gets 1 and B gets 3.
                var entry = new PoolEntry
                {
                    PoolSessionId = session.Id,
                    Position = freshSession ? i + 1 : ++position,
                    SpotifyId = spotifyId,
                    MergeKey = mergeKey,
                    Title = track.Title ?? "",
                    Artist = string.IsNullOrEmpty(track.PrimaryArtist) ? null : track.PrimaryArtist,
                    DurationMs = durationMs,
                    Source = "spotify",
                    AddedAt = addedAt,
                };
                db.PoolEntries.Add(entry);
                // The new row is added to the indexes so that a later duplicate in the same list
                // reaches the update or skip path.
                if (spotifyId is not null) byKey[spotifyId] = entry; else byMergeKey[mergeKey!] = entry;
                byCsvKey[PoolCsv.EntryKey(entry.Title, entry.Artist)] = entry;
                added++;
            }

            // A session seeded here is stamped with the same playlist.json sentinel, so
            // EnsureSeededAsync later returns AlreadySeeded for it.
            if (freshSession)
            {
                session.SeededAt = addedAt;
                session.SeededFrom = FromPlaylistJson;
            }

            // One save writes the duration updates, the lent ids, the new rows and the session
            // stamp together.
            await db.SaveChangesAsync(ct);

            if (beforeCommitForTest is not null)
                await beforeCommitForTest();
            await tx.CommitAsync(ct);

            return new PoolSeeder.MergeResult(freshSession ? PoolSeeder.MergeOutcome.Seeded : PoolSeeder.MergeOutcome.Merged, session.Id, added);
        }
        finally
        {
            // There is no catch, so after an exception the transaction is disposed without being
            // committed.
            await tx.DisposeAsync();
        }
    }

    /// <summary>The folder's identity — the lock key of its folder name.</summary>
    public static string FolderKeyOf(string sessionDirectory) =>
        AudioRemoval.LockKey(FolderNameOf(sessionDirectory));

    /// <summary>The folder's display name — the last path segment.</summary>
    public static string FolderNameOf(string sessionDirectory) =>
        Path.GetFileName(Path.TrimEndingDirectorySeparator(sessionDirectory));

    /// <summary>
    /// Parses a playlist track's duration — an <c>m:ss</c> or <c>h:mm:ss</c> string — into
    /// milliseconds, or <c>null</c> when it does not read as one.
    /// </summary>
    internal static int? ParseDurationMs(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        var parts = text.Trim().Split(':');
        // Only two or three parts are accepted, such as "3:45" or "1:02:03"; "45" or "1:2:3:4"
        // give null.
        if (parts.Length is < 2 or > 3)
            return null;
        long seconds = 0;
        foreach (var part in parts)
        {
            // NumberStyles.None rejects signs, spaces and decimal points, so " 3:45" with an inner
            // space or "-1:00" gives null.
            if (!long.TryParse(part, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var v))
                return null;
            // Each part is read in base 60: "1:02:03" gives 1, then 62, then 3723 seconds. Parts
            // are not range-checked, so "0:75" reads as 75 seconds.
            seconds = seconds * 60 + v;
        }
        // Zero seconds gives null, and the upper limit of int.MaxValue / 1000 (2147483 seconds)
        // keeps the multiplication by 1000 within int.
        return seconds > 0 && seconds <= int.MaxValue / 1000 ? (int)(seconds * 1000) : null;
    }
}
