/*
 * Keeps a per-session, per-track prompt state in the PoolAliasPrompts table and moves it through
 * its lifecycle: EnterWaitingAsync creates a waiting row, DeferAsync turns waiting into deferred,
 * MuteAsync turns waiting or deferred into muted, UnmuteAsync deletes a muted row and
 * ClearOpenAsync deletes a waiting or deferred one. Every method first derives the row key from
 * title and artist with RoundKey.Of, so callers must pass the same title and artist to reach the
 * same row. Updates and deletes each run as one conditional statement in the database, so no other
 * process can act between the state check and the change.
 */
using Microsoft.EntityFrameworkCore;

namespace EvdaVo.HydraTION.Data
{
    /// <summary>
    /// Wait state of the alias prompt for a missing track: waiting, deferred
    /// or muted.
    ///
    /// The state is in the database, not in memory, so every process that
    /// shares the database sees the same truth. One row per (session, base
    /// name); the key is the round identity key (<see cref="RoundKey.Of"/>).
    /// </summary>
    public static class PoolAliasPrompts
    {
        /// <summary>Row-level wait state of a round, or null when there is no row.</summary>
        public static Task<string?> StateAsync(DownloaderDbContext db, long poolSessionId,
            string? title, string? artist, CancellationToken ct = default)
        {
            var key = RoundKey.Of(title, artist);
            // FirstOrDefaultAsync on the projected string yields null when no row matches, which
            // is how "no prompt" is told apart from the three states.
            return db.PoolAliasPrompts.AsNoTracking()
                .Where(p => p.PoolSessionId == poolSessionId && p.BaseName == key)
                .Select(p => p.State)
                .FirstOrDefaultAsync(ct);
        }
        /// <summary>
        /// Open the wait. Only inserts a row in state 'waiting' and never
        /// overwrites one that already exists, whatever its state. Returns
        /// true when a waiting row was inserted here.
        /// </summary>
        public static async Task<bool> EnterWaitingAsync(DownloaderDbContext db, long poolSessionId,
            string? title, string? artist, CancellationToken ct = default)
        {
            var key = RoundKey.Of(title, artist);
            // The existence check and the insert are separate round trips, so another process can
            // insert the same key between them; the catch below covers that window.
            var exists = await db.PoolAliasPrompts.AsNoTracking()
                .AnyAsync(p => p.PoolSessionId == poolSessionId && p.BaseName == key, ct);
            // A row in any state blocks the insert, including a muted one, so a muted track cannot
            // return to waiting through this method.
            if (exists) return false;

            // Add only queues the insert in the change tracker; nothing reaches the database until
            // SaveChangesAsync.
            db.PoolAliasPrompts.Add(new PoolAliasPrompt
            {
                PoolSessionId = poolSessionId,
                BaseName = key,
                State = "waiting",
                Since = DateTimeOffset.UtcNow
            });
            try
            {
                await db.SaveChangesAsync(ct);
                return true;
            }
            catch (DbUpdateException)
            {
                // Lost the (session, base_name) race to a concurrent insert.
                // The context keeps this failed insert in its change tracker,
                // and the next save on it would re-fire the same violation.
                // Actual insert failures still throw.
                db.ChangeTracker.Clear();
                // Clear detaches every entity the context tracks, not just the failed insert. If
                // the key exists now, the failure was the race and the result is false, as for any
                // existing row; if it still does not, the exception is rethrown unchanged.
                if (await db.PoolAliasPrompts.AsNoTracking()
                    .AnyAsync(p => p.PoolSessionId == poolSessionId && p.BaseName == key, ct))
                    return false;
                throw;
            }
        }

        /// <summary>
        /// Waiting → deferred. Returns true when a waiting row was deferred.
        /// </summary>
        public static async Task<bool> DeferAsync(DownloaderDbContext db, long poolSessionId,
            string? title, string? artist, CancellationToken ct = default)
        {
            var key = RoundKey.Of(title, artist);
            var now = DateTimeOffset.UtcNow;
            // ExecuteUpdateAsync sends one UPDATE that bypasses the change tracker, so the
            // database checks the State filter at update time; a deferred or muted row, or no row
            // at all, matches nothing, gives 0 and keeps its Since.
            var updated = await db.PoolAliasPrompts
                .Where(p => p.PoolSessionId == poolSessionId && p.BaseName == key
                            && p.State == "waiting")
                .ExecuteUpdateAsync(s => s
                    .SetProperty(p => p.State, "deferred")
                    .SetProperty(p => p.Since, now), ct);
            return updated > 0;
        }

        /// <summary>
        /// Waiting or deferred → muted; an already-muted row stays muted.
        /// false when there was no open prompt to mute.
        /// </summary>
        public static async Task<bool> MuteAsync(DownloaderDbContext db, long poolSessionId,
            string? title, string? artist, CancellationToken ct = default)
        {
            var key = RoundKey.Of(title, artist);
            var now = DateTimeOffset.UtcNow;
            // An already-muted row falls outside this filter, so a second mute returns false and
            // keeps the first Since; muting never creates a row when none exists.
            var updated = await db.PoolAliasPrompts
                .Where(p => p.PoolSessionId == poolSessionId && p.BaseName == key
                            && (p.State == "waiting" || p.State == "deferred"))
                .ExecuteUpdateAsync(s => s
                    .SetProperty(p => p.State, "muted")
                    .SetProperty(p => p.Since, now), ct);
            return updated > 0;
        }

        /// <summary>Unmute: the muted row is deleted, so the track can be
        /// prompted again like a fresh one. false when the track was not muted.</summary>
        public static async Task<bool> UnmuteAsync(DownloaderDbContext db, long poolSessionId,
            string? title, string? artist, CancellationToken ct = default)
        {
            var key = RoundKey.Of(title, artist);
            // Only a muted row is deleted, so unmuting a waiting or deferred prompt changes
            // nothing and returns false.
            var deleted = await db.PoolAliasPrompts
                .Where(p => p.PoolSessionId == poolSessionId && p.BaseName == key
                            && p.State == "muted")
                .ExecuteDeleteAsync(ct);
            return deleted > 0;
        }

        /// <summary>
        /// Remove waiting/deferred rows for one track. Muted rows are not
        /// open prompts and stay. Returns true when a prompt was cleared.
        /// </summary>
        public static async Task<bool> ClearOpenAsync(DownloaderDbContext db, long poolSessionId,
            string? title, string? artist, CancellationToken ct = default)
        {
            var key = RoundKey.Of(title, artist);
            // This filter is the complement of the one in UnmuteAsync: in this class a waiting or
            // deferred row is deleted only here, and a muted row only there.
            var deleted = await db.PoolAliasPrompts
                .Where(p => p.PoolSessionId == poolSessionId && p.BaseName == key
                            && (p.State == "waiting" || p.State == "deferred"))
                .ExecuteDeleteAsync(ct);
            return deleted > 0;
        }

        /// <summary>
        /// Base names of all waiting rows of the session.
        /// </summary>
        public static async Task<HashSet<string>> WaitingKeysAsync(DownloaderDbContext db,
            long poolSessionId, CancellationToken ct = default)
            => (await db.PoolAliasPrompts.AsNoTracking()
                .Where(p => p.PoolSessionId == poolSessionId
                            && p.State == "waiting")
                .Select(p => p.BaseName)
                .ToListAsync(ct))
                .ToHashSet(System.StringComparer.Ordinal);
    }
}
