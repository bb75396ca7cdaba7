/*
 * Tracks, per pool session and a round key built from title and artist, whether a song's transfer
 * round is active and when its failure count was last reset. EnterAsync and ResetAsync both find
 * or create the row, and if the insert fails they look the row up again. The query methods only
 * read, using AsNoTracking. A session id comes from PoolSessionIdAsync, which matches the folder
 * key derived from a directory.
 */
using Microsoft.EntityFrameworkCore;

namespace EvdaVo.HydraTION.Data;

/// <summary>
/// Stan transferu utworu poola w wierszu <see cref="PoolTransferState"/> per (PoolSession, klucz rundy).
/// Runda jest aktywna, gdy StateSince != null.
/// </summary>
public static class PoolTransferStates
{
    /// <summary>
    /// Used when no limit is requested at all.
    /// </summary>
    public const int DefaultMax = 3;
    public const int MinimumMax = 2;

    /// <summary>
    /// Null gives DefaultMax, and any given value is raised to at least MinimumMax: 1 becomes 2,
    /// while 5 stays 5. There is no upper bound.
    /// </summary>
    public static int ClampMax(int? requested) =>
        requested is { } v ? Math.Max(MinimumMax, v) : DefaultMax;

    public static async Task<long?> PoolSessionIdAsync(
        DownloaderDbContext db, string sessionDirectory, CancellationToken ct = default)
    {
        // Returns null when no session has this folder key. With several matches, the first row
        // the database returns wins.
        string folderKey = PoolSeeder.FolderKeyOf(sessionDirectory);
        return await db.Set<PoolSession>().AsNoTracking()
            .Where(s => s.FolderKey == folderKey)
            .Select(s => (long?)s.Id)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Wejście w rundę: zapis StateSince i Q. Gdy wiersza brak, jest zakładany.
    /// </summary>
    /// <returns>true = runda ustawiona jako aktywna; false = runda była już aktywna.</returns>
    public static async Task<bool> EnterAsync(
        DownloaderDbContext db, long poolSessionId, string title, string artist, int q,
        CancellationToken ct = default)
    {
        // Uses the same key derivation as ResetAsync and the readers, so rows written here are the
        // ones they find.
        string key = RoundKey.Of(title, artist);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        PoolTransferState? row = await db.PoolTransferStates
            .FirstOrDefaultAsync(s => s.PoolSessionId == poolSessionId && s.BaseName == key, ct);
        if (row == null)
        {
            // Brak wiersza = początek historii: CounterFrom zostaje DateTimeOffset.MinValue.
            db.PoolTransferStates.Add(new PoolTransferState
            {
                PoolSessionId = poolSessionId,
                BaseName = key,
                CounterFrom = DateTimeOffset.MinValue,
                StateSince = now,
                Q = q,
            });
            // If the insert fails, the tracker is cleared so the rejected Added entity is not sent
            // again by the next SaveChangesAsync. This also detaches anything else the context was
            // tracking. When a row with the key now exists, flow falls through to the update path
            // below; otherwise the original exception is rethrown.
            try { await db.SaveChangesAsync(ct); return true; }
            catch (DbUpdateException) { db.ChangeTracker.Clear(); row = await db.PoolTransferStates
                .FirstOrDefaultAsync(s => s.PoolSessionId == poolSessionId && s.BaseName == key, ct);
                if (row == null) throw; } // tylko realny wyścig insert
        }
        // A row found after a failed insert may already be active, so false also covers another
        // caller having entered first.
        if (row.StateSince != null) return false; // runda już aktywna
        // An inactive row keeps its CounterFrom; only StateSince and Q change.
        row.StateSince = now;
        row.Q = q;
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>
    /// Ustawia CounterFrom = teraz, StateSince = null, Q = null. Gdy wiersza brak, jest zakładany.
    /// </summary>
    public static async Task ResetAsync(
        DownloaderDbContext db, long poolSessionId, string title, string artist,
        CancellationToken ct = default)
    {
        string key = RoundKey.Of(title, artist);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        PoolTransferState? row = await db.PoolTransferStates
            .FirstOrDefaultAsync(s => s.PoolSessionId == poolSessionId && s.BaseName == key, ct);
        if (row == null)
        {
            db.PoolTransferStates.Add(new PoolTransferState
            {
                PoolSessionId = poolSessionId,
                BaseName = key,
                CounterFrom = now,
            }); // StateSince zostaje null
            // On a failed insert the lookup is repeated as in EnterAsync, and an existing row is
            // then overwritten below.
            try { await db.SaveChangesAsync(ct); return; }
            catch (DbUpdateException) { db.ChangeTracker.Clear(); row = await db.PoolTransferStates
                .FirstOrDefaultAsync(s => s.PoolSessionId == poolSessionId && s.BaseName == key, ct);
                if (row == null) throw; } // tylko realny wyścig insert
        }
        // Overwrites without checking the current state, so resetting an inactive row only moves
        // CounterFrom forward.
        row.CounterFrom = now;
        row.StateSince = null;
        row.Q = null;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Klucze aktywnych rund sesji poola (StateSince != null).
    /// </summary>
    public static async Task<HashSet<string>> ActiveKeysAsync(
        DownloaderDbContext db, long poolSessionId, CancellationToken ct = default)
    {
        List<string> keys = await db.PoolTransferStates.AsNoTracking()
            .Where(s => s.PoolSessionId == poolSessionId && s.StateSince != null)
            .Select(s => s.BaseName)
            .ToListAsync(ct);
        // Ordinal comparison means keys match only with identical case. Duplicate keys collapse
        // into one entry.
        return keys.ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>Czy runda wpisu jest aktywna (StateSince != null).</summary>
    public static bool InState(DownloaderDbContext db, PoolEntry entry)
    {
        // Synchronous, and uses the entry's own session id rather than resolving one from a
        // folder.
        string key = RoundKey.Of(entry.Title, entry.Artist);
        return db.PoolTransferStates.AsNoTracking()
            .Any(s => s.PoolSessionId == entry.PoolSessionId && s.BaseName == key && s.StateSince != null);
    }

    /// <summary>
    /// Czy runda (tytuł, wykonawca) w sesji poola danego folderu jest aktywna
    /// (StateSince != null). Brak sesji = false.
    /// </summary>
    public static async Task<bool> IsInStateAsync(
        DownloaderDbContext db, string sessionDirectory, string title, string artist,
        CancellationToken ct = default)
    {
        // A directory with no pool session counts as inactive instead of throwing.
        if (await PoolSessionIdAsync(db, sessionDirectory, ct) is not { } poolId) return false;
        string key = RoundKey.Of(title, artist);
        return await db.PoolTransferStates.AsNoTracking()
            .AnyAsync(s => s.PoolSessionId == poolId && s.BaseName == key && s.StateSince != null, ct);
    }

    /// <summary>
    /// Migawka stanu transferu: sesja poola, licznik, aktywność i Q.
    /// </summary>
    public readonly record struct Snapshot(long PoolSessionId, int Counter, bool InState, int? Q);
}
