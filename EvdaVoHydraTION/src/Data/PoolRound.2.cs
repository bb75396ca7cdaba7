/*
 * Records each closed attempt for a track as a PoolRound row tied to a pool session, and counts
 * earlier attempts with a given outcome. RecordAsync finds the session from the folder key of its
 * directory, then adds and saves one row keyed by RoundKey.Of(title, artist). CountAsync builds
 * the same key, so counts find only rows recorded under it. Only rounds later than the track's
 * CounterFrom are counted, so moving that timestamp forward starts a fresh tally.
 */
using Microsoft.EntityFrameworkCore;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Data;

/// <summary>Klucz rundy = <see cref="PoolCsv.EntryKey"/>.</summary>
public static class RoundKey
{
    /// <summary>Klucz wpisu (BaseName) z tytułu i wykonawcy.</summary>
    public static string Of(string title, string artist)
        => PoolCsv.EntryKey(title, artist);
}

/// <summary>Ewidencja ZAMKNIĘTYCH prób per wpis (klucz BaseName) w sesji pool.</summary>
public static class PoolRounds
{
    /// <summary>Błąd zapisu, który można połknąć: nie jest anulowaniem
    ///  i nie został sklasyfikowany jako błąd zapisu na dysk.</summary>
    internal static bool IsSwallowableWriteError(
        Exception ex, System.Runtime.InteropServices.OSPlatform? platform = null)
        => ex is not OperationCanceledException
           && !DiskWriteErrors.Classify(ex, platform).HasValue;

    /// <summary>Zapisuje zamkniętą próbę wpisu w sesji pool wskazanej katalogiem;
    ///  false, gdy takiej sesji nie ma. <paramref name="at"/> domyślnie = teraz (UTC).</summary>
    public static async Task<bool> RecordAsync(
        DownloaderDbContext db,
        string sessionDirectory,
        string title, string artist,
        string outcome, string origin,
        CancellationToken ct = default,
        int transfersFailed = 0,
        DateTimeOffset? at = null)
    {
        string folderKey = PoolSeeder.FolderKeyOf(sessionDirectory);
        // This reads only the id; null means that no session has this folder key, which is not
        // treated as an error.
        long? sessionId = await db.Set<PoolSession>().AsNoTracking()
            .Where(s => s.FolderKey == folderKey)
            .Select(s => (long?)s.Id)
            .FirstOrDefaultAsync(ct);

        // For an unknown session no row is written and the caller gets false instead of an
        // exception.
        if (sessionId is null) return false;

        db.PoolRounds.Add(new PoolRound
        {
            PoolSessionId = sessionId.Value,
            BaseName = RoundKey.Of(title, artist),
            At = at ?? DateTimeOffset.UtcNow,
            Outcome = outcome,
            Origin = origin,
            TransfersFailed = transfersFailed,
        });

        // SaveChangesAsync saves every pending change tracked by this context, not only the new
        // round; cancellation and write failures reach the caller.
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>Ile prób z kolejki lub aliasu zakończyło się no_match dla wpisu
    ///  w bieżącej turze sesji pool (od CounterFrom).</summary>
    public static Task<int> NoMatchCountAsync(
        DownloaderDbContext db, long poolSessionId,
        string title, string artist, CancellationToken ct = default)
        => CountAsync(db, poolSessionId, title, artist, "no_match", true, ct);

    /// <summary>Wspólna realizacja z filtrem origin — SQL + filtr okna CounterFrom
    ///  po stronie C#.</summary>
    private static async Task<int> CountAsync(
        DownloaderDbContext db, long poolSessionId, string title, string artist,
        string outcome, bool queueOnly, CancellationToken ct)
    {
        string key = RoundKey.Of(title, artist);
        var transfer = await db.PoolTransferStates.AsNoTracking()
            .Where(s => s.PoolSessionId == poolSessionId && s.BaseName == key)
            .Select(s => (DateTimeOffset?)s.CounterFrom)
            .FirstOrDefaultAsync(ct);

        // With no transfer-state row, or a null CounterFrom, the window starts at MinValue, so
        // every matching round counts.
        DateTimeOffset from = transfer ?? DateTimeOffset.MinValue;

        var q = db.PoolRounds.AsNoTracking()
            .Where(r => r.PoolSessionId == poolSessionId && r.BaseName == key && r.Outcome == outcome);

        // This keeps rounds whose origin is exactly "queue" or starts with "alias:"; other origins
        // never count.
        if (queueOnly)
            q = q.Where(r => r.Origin == "queue"
                          || r.Origin.StartsWith("alias:"));

        // The time window is applied in memory over the loaded timestamps and is strict: with
        // CounterFrom at 12:00 and rounds at 11:59, 12:00 and 12:01, the count is 1.
        var ats = await q.Select(r => r.At).ToListAsync(ct);
        return ats.Count(at => at > from);
    }
}
