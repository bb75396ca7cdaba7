/*
 * Caches the serialized positions of a resolved index under their content hash.
 */
namespace EvdaVo.HydraTION.Data;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

/// <summary>
/// Rozwiązany indeks pozycji, kluczowany hashem treści <see cref="ContentHash"/>.
/// Wiersz zapisuje <see cref="IndexSnapshotService.GetOrCreateAsync"/>, a kolejne sesje
/// z tym samym hashem go reuse'ują.
/// </summary>
public sealed class ResolvedIndexCacheEntry
{
    /// <summary>
    /// Holds the lowercase hex SHA-256 from IndexSnapshotService.ComputeContentHash, 64 characters
    /// long.
    /// </summary>
    public required string ContentHash { get; set; }

    /// <summary>
    /// JSON tablica <see cref="SelectionItem"/>.
    /// </summary>
    public string Positions { get; set; } = "[]";

    /// <summary>
    /// Set when the row is first stored; reuse by later sessions leaves it unchanged.
    /// </summary>
    public DateTimeOffset ResolvedAt { get; set; }
}
