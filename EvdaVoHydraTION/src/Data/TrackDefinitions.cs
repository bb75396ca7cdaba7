/*
 * Resolves a track's definition for a session folder. FindAsync first looks for a seeded pool
 * session under the folder's key, and if one exists it answers only from that pool's entries, even
 * when none of them match. Only when no seeded pool exists does it read the saved playlist
 * snapshot. Both sources are searched the same way, by Spotify ID before the combined title/artist
 * key. The returned Definition's Changes then judges later edits against it, after cleaning and to
 * the whole second.
 */
using Microsoft.EntityFrameworkCore;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Data;

/// <summary>
/// Finding a track's definition: what it is, independently of what file any attempt put
/// on disk. Two sources, in this order: the pool, which a run still holds in full, and
/// the session's playlist snapshot, which is left behind once the pool is cleared. The
/// snapshot is what lets a record whose entry has since been cleared still be
/// matched to its saved definition.
/// </summary>
public static class TrackDefinitions
{
    /// <summary>
    /// The one definition of a track some stored thing is about: an entry's own columns
    /// while the pool still holds them, or the first matching snapshot track's while it
    /// doesn't. <c>EntryId</c> is null for a definition the snapshot supplied, because a
    /// cleared pool has no entry to point at.
    /// </summary>
    public readonly record struct Definition(long? EntryId, string Title, string Artist, int? DurationMs)
    {
        /// <summary>
        /// Whether a new title/artist (and duration, when the caller is able to change
        /// it at all) differs from what this definition already is. Titles and artists
        /// are compared cleaned, so a raw tag differing only in what cleaning removes is
        /// not a change; durations are compared to the second. A null new title or
        /// artist is no change at all.
        /// </summary>
        public bool Changes(string? newTitle, string? newArtist, int? newDurationMs, bool setDuration) =>
            (newTitle is not null && PoolEdit.CleanTitle(newTitle) != Title)
            || (newArtist is not null && PoolEdit.CleanArtist(newArtist) != (Artist ?? ""))
            || (setDuration && Seconds(newDurationMs) != Seconds(DurationMs));

        /// <summary>
        /// Integer division truncates, so 183000 ms and 183999 ms both give 183 and count as equal,
        /// while 183999 ms and 184000 ms differ.
        /// </summary>
        private static int? Seconds(int? ms) => ms is null ? null : ms.Value / 1000;
    }

    public static async Task<Definition?> FindAsync(
        DownloaderDbContext db, string sessionDirectory, string? spotifyId,
        string title, string? artist, CancellationToken ct = default)
    {
        var key = PoolSeeder.FolderKeyOf(sessionDirectory);
        // The title is coalesced to empty so that a null still yields a key; the artist is passed
        // on as given, null included.
        var name = PoolCsv.EntryKey(title ?? "", artist);

        // The live pool, enabled entries first, by Spotify ID first and then by title and artist.
        var pool = await db.PoolSessions.AsNoTracking()
            .FirstOrDefaultAsync(s => s.FolderKey == key && s.SeededAt != null, ct);
        // A seeded pool with no matching entry returns null here; the snapshot is consulted only
        // when no seeded pool row exists for the folder.
        if (pool is not null)
        {
            // Ordering by DisabledAt != null puts false before true, so enabled entries come first
            // and a disabled entry wins only when no enabled one matches the same way.
            var entries = await db.PoolEntries.AsNoTracking()
                .Where(e => e.PoolSessionId == pool.Id)
                .OrderBy(e => e.DisabledAt != null)
                .ThenBy(e => e.Position)
                .ToListAsync(ct);
            // An ID match anywhere in the list beats any name match, so a disabled entry with the
            // ID is chosen over an enabled entry with the same title and artist; an empty ID skips
            // straight to the name.
            var hit = (string.IsNullOrEmpty(spotifyId) ? null : entries.FirstOrDefault(e => e.SpotifyId == spotifyId))
                ?? entries.FirstOrDefault(e => PoolCsv.EntryKey(e.Title, e.Artist) == name);
            return hit is null ? null : new Definition(hit.Id, hit.Title, hit.Artist, hit.DurationMs);
        }

        // The pool is gone; the snapshot still knows what the playlist was made of.
        var tracks = (PlaylistSnapshot.Read(sessionDirectory)?.Tracks
                ?? new List<PlaylistSnapshotTrack>())
            .Where(t => t is not null)
            .ToList();
        // A null snapshot becomes an empty list and null tracks are dropped above, so in either
        // case the result here is simply null.
        var snap = (string.IsNullOrEmpty(spotifyId) ? null : tracks.FirstOrDefault(t => t.SpotifyId == spotifyId))
            ?? tracks.FirstOrDefault(t => PoolCsv.EntryKey(t.Title, t.Artist) == name);
        // A duration text that DurationText cannot parse becomes a null DurationMs instead of
        // failing the lookup.
        return snap is null ? null
            : new Definition(null, snap.Title, snap.Artist,
                DurationText.TryParse(snap.Duration, out var d) ? (int)d.TotalMilliseconds : null);
    }
}
