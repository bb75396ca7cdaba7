/*
 * Models the search aliases of a pool entry and the prompts that ask the operator about an alias
 * for a pool name. Each alias belongs to one PoolEntry through PoolEntryId and is ordered by
 * Position. An alias is switched off by clearing Enabled rather than being removed. A prompt
 * instead names its target by pool session and base name.
 */
namespace EvdaVo.HydraTION.Data;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

/// <summary>
/// Indywidualny alias wpisu puli. Jeden wpis moze miec wiele aliasow, kazdy z swoimi polami
/// <see cref="Query"/>/<see cref="Format"/>/<see cref="MinQuality"/>.
/// </summary>
public sealed class PoolAlias
{
    public long Id { get; set; }
    public long PoolEntryId { get; set; }

    /// <summary>
    /// Kolejnosc aliasu w wpisie.
    /// </summary>
    public int Position { get; set; }

    /// <summary>
    /// Zapytanie wyszukiwania aliasu.
    /// </summary>
    public string? Query { get; set; }

    /// <summary>
    /// Preferowany format.
    /// </summary>
    public string? Format { get; set; }

    /// <summary>
    /// Minimalna jakosc dla aliasu; puste znaczy brak ograniczenia.
    /// </summary>
    public string? MinQuality { get; set; }

    /// <summary>
    /// Wylaczone aliasy (soft-delete) sa omijane.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// AddedAt has no default, so a new alias needs it set or it stays at DateTimeOffset's default
    /// value.
    /// </summary>
    public DateTimeOffset AddedAt { get; set; }

    /// <summary>
    /// Czas nieudanego transferu dla tego aliasu; <c>null</c>, gdy brak.
    /// </summary>
    public DateTimeOffset? TransferFailedAt { get; set; }
}

/// <summary>
/// Pytanie do uzytkownika o alias dla nazwy w puli. <see cref="State"/>: np. <c>eligible</c>,
/// <c>accepted</c>, <c>skipped</c>.
/// </summary>
public sealed class PoolAliasPrompt
{
    public long Id { get; set; }
    public long PoolSessionId { get; set; }
    public required string BaseName { get; set; }
    /// <summary>
    /// State is plain text with no constant class or check in this code.
    /// </summary>
    public required string State { get; set; }

    /// <summary>
    /// Czas wejscia w stan <see cref="State"/>.
    /// </summary>
    public DateTimeOffset Since { get; set; }
}
