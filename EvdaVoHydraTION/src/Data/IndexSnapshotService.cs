/*
 * Hashes a list of selection positions independently of their order and stores each distinct list
 * once in the shared resolved index cache, treating a concurrent insert of the same hash as a hit.
 */
namespace EvdaVo.HydraTION.Data;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using EvdaVo.HydraTION.Services;

/// <summary>
/// Content hash over the sorted position identifiers of a resolved index.
/// </summary>
public static class IndexSnapshotService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static string ComputeContentHash(IReadOnlyList<SelectionItem> positions)
    {
        // Sorting makes the hash ignore order, while duplicates are kept: [A, B] and [B, A] match,
        // but [A, A] differs from [A].
        IOrderedEnumerable<string> sorted = positions
            .Select(PositionId)
            .OrderBy(id => id, StringComparer.Ordinal);
        var body = string.Join('\n', sorted);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body))).ToLowerInvariant();
    }

    /// <summary>
    /// A Spotify id wins over TrackId, which wins over a key built from title and artist. A known
    /// duration is appended, so TrackId 5 with 180000 ms gives "track:5|180000".
    /// </summary>
    private static string PositionId(SelectionItem p) =>
        (string.IsNullOrEmpty(p.SpotifyId)
            ? p.TrackId is { } t ? $"track:{t}" : $"entry:{PoolCsv.EntryKey(p.Title ?? "", p.Artist)}"
            : p.SpotifyId)
        + (p.DurationMs is { } d ? $"|{d}" : "");

    /// <summary>
    /// Returns the hash for <paramref name="positions"/>, persisting the resolved row if the shared
    /// cache doesn't have it yet. Idempotent.
    /// </summary>
    public static async Task<string> GetOrCreateAsync(
        DownloaderDbContext db, IReadOnlyList<SelectionItem> positions, CancellationToken ct = default)
    {
        string hash = ComputeContentHash(positions);
        if (await db.ResolvedIndexCache.FindAsync([hash], ct) is not null) return hash;

        var entry = new ResolvedIndexCacheEntry
        {
            ContentHash = hash,
            Positions = JsonSerializer.Serialize(positions, JsonOptions),
            ResolvedAt = DateTimeOffset.UtcNow,
        };
        db.ResolvedIndexCache.Add(entry);
        try
        {
            // This also saves anything else the caller left pending on this context.
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException)
        {
            // Two concurrent resolvers of the same content hash raced: the insert keyed
            // on the shared hash loses. If the winner exists, reuse it.
            db.Entry(entry).State = EntityState.Detached;
            // Detaching first makes FindAsync query the database instead of returning the failed
            // entry. If no row is found there, the error had another cause and is rethrown.
            if (await db.ResolvedIndexCache.FindAsync([hash], ct) is null) throw;
        }
        return hash;
    }
}
