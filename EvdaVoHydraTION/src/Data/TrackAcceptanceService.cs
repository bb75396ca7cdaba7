/*
 * Sets a track's accepted source and its derived state, records source attempts, and prunes old
 * attempt rows of dead sources. Each attempt updates the counters on TrackSource and also adds a
 * TrackSourceAttempt row. SetAcceptedSourceAsync reads the variant states inside a serializable
 * transaction, so the state it picks matches the variants it saw. The other two methods save
 * directly, without a transaction.
 */
using Microsoft.EntityFrameworkCore;

namespace EvdaVo.HydraTION.Data;

// Rozstrzyganie akceptacji utworu: ktore TrackSource.Id staje sie Track.AcceptedSourceId,
// oraz ewidencja prob (TrackSourceAttempt).
public static class TrackAcceptanceService
{
    public const int PruneRetentionDays = 180;

    // sourceId != null -> "accepted"; bez akceptacji, ale z wariantem "materialized" ->
    // "quarantine"; jest jeszcze wariant nie w stanie "dead" -> "candidate"; inaczej
    // "rejected".
    public static async Task SetAcceptedSourceAsync(DownloaderDbContext db, long trackId, long? sourceId, CancellationToken ct = default)
    {
        await using Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction tx =
            await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
            // FirstAsync throws for an unknown trackId; the catch then rolls back and rethrows.
            Track track = await db.Tracks.FirstAsync(t => t.Id == trackId, ct);
            track.AcceptedSourceId = sourceId;
            if (sourceId is not null)
            {
                track.State = "accepted";
            }
            else if (await db.TrackSources.AnyAsync(s => s.TrackId == trackId && s.State == "materialized", ct))
            {
                // Quarantine outranks candidate because the materialized check runs before the
                // live check.
                track.State = "quarantine";
            }
            else
            {
                // A track with no variants at all gets false here and becomes "rejected".
                bool anyLive = await db.TrackSources.AnyAsync(s => s.TrackId == trackId && s.State != "dead", ct);
                track.State = anyLive ? "candidate" : "rejected";
            }
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
        }
        catch
        {
            // CancellationToken.None is used so that an already cancelled ct cannot abort the
            // rollback itself.
            await tx.RollbackAsync(CancellationToken.None);
            throw;
        }
    }

    public static async Task RecordAttemptAsync(DownloaderDbContext db, long sourceId, string outcome, bool success, CancellationToken ct = default,
        string? kind = null, string? origin = null)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // An unknown sourceId throws here, before any change is made. The counters and the history
        // row are then saved together in one SaveChangesAsync.
        TrackSource src = await db.TrackSources.FirstAsync(s => s.Id == sourceId, ct);
        src.Attempts++;
        src.LastAttemptAt = now;
        src.LastOutcome = outcome;
        if (success)
        {
            src.Successes++;
            src.LastSuccessAt = now;
        }
        db.TrackSourceAttempts.Add(new TrackSourceAttempt
        {
            SourceId = sourceId,
            AttemptedAt = now,
            Outcome = outcome,
            Kind = kind,
            Origin = origin,
        });
        await db.SaveChangesAsync(ct);
    }

    // Usuwa proby starsze niz okno retencji, ale tylko dla zrodel w stanie "dead";
    // wiersze TrackSources zostaja nietkniete.
    public static async Task<int> PruneDeadSourceAttemptsAsync(DownloaderDbContext db, CancellationToken ct = default)
    {
        // With 180 days retention, an attempt is stale once its AttemptedAt is more than 180 days
        // before now.
        DateTimeOffset cutoff = DateTimeOffset.UtcNow.AddDays(-PruneRetentionDays);
        List<long> deadIds = await db.TrackSources
            .Where(s => s.State == "dead")
            .Select(s => s.Id)
            .ToListAsync(ct);
        HashSet<long> deadSourceIds = [.. deadIds];
        // All attempt rows are loaded and then filtered in memory by age and by membership in the
        // dead-source id set.
        List<TrackSourceAttempt> stale = await db.TrackSourceAttempts.ToListAsync(ct);
        stale = [.. stale.Where(a => a.AttemptedAt < cutoff && deadSourceIds.Contains(a.SourceId))];
        // Nothing is saved when no row qualifies; otherwise the return value is the count of rows
        // removed.
        if (stale.Count == 0)
        {
            return 0;
        }
        db.TrackSourceAttempts.RemoveRange(stale);
        await db.SaveChangesAsync(ct);
        return stale.Count;
    }
}
