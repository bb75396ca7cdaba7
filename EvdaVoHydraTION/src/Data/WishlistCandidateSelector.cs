/*
 * Picks the next download: it loads every candidate-state source of kind "soulseek" whose track is
 * also a candidate, then filters and orders them in memory. The join only restricts which sources
 * qualify, and the source entity is what gets returned.
 */
using Microsoft.EntityFrameworkCore;

namespace EvdaVo.HydraTION.Data;

/// <summary>
/// Wybór kolejnego <see cref="TrackSource"/> typu Soulseek do pobrania.
///
/// <para>Filtr: (a) <see cref="TrackSource"/> typu Soulseek w stanie kandydata,
/// (b) Track w stanie kandydata.</para>
///
/// <para>Rank: rekordy jeszcze nie próbowane (<c>LastAttemptAt == null</c>) mają pierwszeństwo,
/// potem najdawniej próbowane.</para>
/// </summary>
public static class WishlistCandidateSelector
{
    /// <param name="excludedTrackIds">
    /// Tracki, których pobranie zawiodło już w bieżącej sesji - wykluczone z kandydatury.
    /// </param>
    public static async Task<TrackSource?> NextCandidateAsync(
        DownloaderDbContext db,
        CancellationToken ct = default,
        IReadOnlySet<long>? excludedTrackIds = null)
    {
        // ToListAsync runs before the exclusion and the ordering, so all matching rows are loaded
        // on every call and the exclusion set never reaches SQL.
        var candidates = await db.TrackSources
            .Where(s => s.Kind == "soulseek" && s.State == "candidate")
            .Join(db.Tracks.Where(t => t.State == "candidate"),
                s => s.TrackId, t => t.Id, (s, _) => s)
            .ToListAsync(ct);

        // Example: rows never tried get key 0 and come first; among tried rows the earliest
        // LastAttemptAt wins. A null set excludes nothing, and when nothing is left the result is
        // null.
        return candidates
            .Where(s => excludedTrackIds == null || !excludedTrackIds.Contains(s.TrackId))
            .OrderBy(s => s.LastAttemptAt.HasValue ? 1 : 0)
            .ThenBy(s => s.LastAttemptAt)
            .FirstOrDefault();
    }
}
