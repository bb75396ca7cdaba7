/*
 * Tracks handled by a pool are held in two lists, running and waiting, next to removal predicates
 * and positioned inserts that PoolHold only records and never applies itself. Clearing a repair
 * flag uses its own database context: it loads the folder's open-repair entries, unflags those
 * matching the track, saves, and swallows any failure.
 */
using Microsoft.EntityFrameworkCore;
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.Models;

namespace EvdaVo.HydraTION.Services;

public sealed partial class DownloadQueueEngine : IAsyncDisposable
{
    public sealed partial class PoolHold
    {
        internal readonly List<PlaylistTrack> Busy = [];   // running: keep
        internal readonly List<PlaylistTrack> Waiting = []; // queued only
        /// <summary>
        /// Remove only appends a predicate here; nothing in this class filters Busy or Waiting.
        /// </summary>
        internal readonly List<Func<PlaylistTrack, bool>> Removals = [];
        internal readonly List<(PlaylistTrack T, Func<PlaylistTrack, bool> Before)> Inserts = [];

        /// <summary>
        /// A running track counts as taken but not as queued.
        /// </summary>
        public bool Taken(Func<PlaylistTrack, bool> match) =>
            Busy.Any(match) || Waiting.Any(match);
        public bool Queued(Func<PlaylistTrack, bool> match) => Waiting.Any(match);
        public void Remove(Func<PlaylistTrack, bool> match) => Removals.Add(match);
        public void Insert(PlaylistTrack track, Func<PlaylistTrack, bool> insertBefore) =>
            Inserts.Add((track, insertBefore));
    }

    // Clears the open repair flag on the pool entries of this folder that
    // match the track (by Spotify id, or by title/artist key when it has none).
    private async Task ClearPoolRepairFlagAsync(PlaylistTrack track, string sessionDirectory)
    {
        try
        {
            using var db = NewDb();
            var key = PoolSeeder.FolderKeyOf(sessionDirectory);
            var entries = await db.PoolEntries
                .Where(e => e.RepairOpen && db.PoolSessions.Any(s => s.Id == e.PoolSessionId && s.FolderKey == key))
                .ToListAsync();
            if (entries.Count == 0) return;
            var entryKey = PoolCsv.EntryKey(track.Title, track.PrimaryArtist);
            // A track with a Spotify id matches only entries with that id; without one, only
            // entries lacking an id are compared by title/artist key.
            foreach (var e in entries.Where(e => !string.IsNullOrEmpty(track.SpotifyId)
                         ? e.SpotifyId == track.SpotifyId
                         : e.SpotifyId == null && PoolCsv.EntryKey(e.Title, e.Artist) == entryKey))
                e.RepairOpen = false;
            await db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            // Only the exception type is logged, and the method then returns normally.
            Console.WriteLine("pool repair flag clear failed: " + ex.GetType().Name);
        }
    }
}
