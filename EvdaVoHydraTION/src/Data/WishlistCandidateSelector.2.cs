/*
 * Loads every Soulseek source in state "candidate" whose track is also in state "candidate", then
 * orders them in memory.
 */
using Microsoft.EntityFrameworkCore;

namespace EvdaVo.HydraTION.Data;

// Nastepny kandydat Soulseek: najpierw nigdy nie probowane zrodla, potem najdawniej
// probowane.
public static class WishlistCandidateSelector
{
    public static async Task<TrackSource?> NextCandidateAsync(DownloaderDbContext db, CancellationToken ct = default)
    {
        List<TrackSource> candidates = await (
            from s in db.TrackSources
            join t in db.Tracks on s.TrackId equals t.Id
            where s.Kind == "soulseek" && s.State == "candidate" && t.State == "candidate"
            select s).ToListAsync(ct);
        // Sources never tried get key 0 and sort first. Among tried sources, the oldest
        // LastAttemptAt comes first, and an empty list yields null.
        return candidates.OrderBy(s => s.LastAttemptAt is null ? 0 : 1).ThenBy(s => s.LastAttemptAt).FirstOrDefault();
    }
}
