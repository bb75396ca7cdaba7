using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace EvdaVo.HydraTION.Data;

/// <summary>
/// Mapowanie zestawu pozycji <see cref="SelectionItem"/> na wiersz cache'u
/// <see cref="ResolvedIndexCacheEntry"/> keyed przez SHA-256 ordinal-posortowanych
/// identyfikatorów <c>SpotifyId ?? track:TrackId</c>.
/// </summary>
public static class IndexSnapshotService
{
    /// <summary>
    /// Web defaults give camelCase names, so stored positions use camelCase keys.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Zwraca hash zestawu wejściowego (SHA-256, hex lowercase).
    /// Deterministyczny niezależnie od kolejności elementów wejściowego
    /// <paramref name="positions"/> — sort po ordinal identyfikatora inline.
    /// </summary>
    public static string ComputeContentHash(
        IReadOnlyList<SelectionItem> positions)
    {
        // Sortowanie po ordinal — deterministyczne niezależnie od collation
        // SQLite. Unikamy ORDER BY dlatego że końcówka hashu nie może zależeć
        // od kolacji środowiska.
        var tokens = positions
            .Select(p => p.SpotifyId ?? $"track:{p.TrackId}")
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToArray();

        // Stabilna sekwencja bajtów: ordinal-sorted identyfikatory joined newline,
        // bez absolutnych pozycji (zmiana kolejności nie zmienia hashu).
        var joined = string.Join('\n', tokens);
        // Duplicates are not removed: a list naming the same item twice hashes differently from
        // one naming it once.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(joined)))
            .ToLowerInvariant();
    }

    /// <summary>
    /// Zwraca hash zestawu, tworząc wpis <see cref="ResolvedIndexCacheEntry"/>
    /// gdy go brak; przy konflikcie klucza (<c>ContentHash</c>) przyjmuje
    /// istniejący wiersz.
    /// </summary>
    public static async Task<string> GetOrCreateAsync(
        DownloaderDbContext db, IReadOnlyList<SelectionItem> positions,
        CancellationToken ct = default)
    {
        var hash = ComputeContentHash(positions);
        // A hit returns the hash without comparing the stored positions, so any two lists with the
        // same identifiers in any order share one entry.
        if (await db.ResolvedIndexCache.FindAsync(new object[] { hash }, ct) is not null)
            return hash;

        var entry = new ResolvedIndexCacheEntry
        {
            ContentHash = hash,
            Positions = JsonSerializer.Serialize(positions, JsonOptions),
            ResolvedAt = DateTimeOffset.UtcNow,
        };
        db.ResolvedIndexCache.Add(entry);

        try
        {
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException)
        {
            // Konflikt PK: drugi writer zrobił insert miedzy FindAsync a
            // SaveChangesAsync — odzyskuj existing row i wyjdź. Detachuj
            // osierocony tracked entry aby EF nie retryował insert'u.
            db.Entry(entry).State = EntityState.Detached;
            // Rethrows only when the row is still missing, so failures other than a duplicate key
            // are not hidden.
            if (await db.ResolvedIndexCache.FindAsync(new object[] { hash }, ct) is null) throw;
        }

        return hash;
    }
}
