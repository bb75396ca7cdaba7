/*
 * Models manual pools and the identity data behind their items. A PoolSession, named by FolderKey
 * and FolderName, owns PoolEntry rows ordered by Position. An entry is soft-disabled through
 * DisabledAt, flags which of title, artist and duration were edited by hand, and may point at a
 * Track and at a TrackIdentity. RowIdentity ties a folder's row key and name key to one
 * TrackIdentity, and IdentityBackfillMark rows hold only a completion time.
 */
namespace EvdaVo.HydraTION.Data;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

/// <summary>
/// Manual pool: a named pool of tracks the operator compiles across commands.
/// </summary>
public sealed class PoolSession
{
    public long Id { get; set; }

    /// <summary>
    /// RowIdentity refers to a pool by FolderKey rather than by Id.
    /// </summary>
    public required string FolderKey { get; set; }
    public required string FolderName { get; set; }
    public DateTimeOffset? SeededAt { get; set; }
    public string? SeededFrom { get; set; }
}

/// <summary>
/// One item of a pool, ordered by <see cref="Position"/>. Track-backed entries carry <see cref="TrackId"/>;
/// others carry identifying metadata.
/// </summary>
public sealed class PoolEntry
{
    public long Id { get; set; }
    public long PoolSessionId { get; set; }

    /// <summary>Kolejność wpisu w puli.</summary>
    public int Position { get; set; }
    public string? SpotifyId { get; set; }
    public required string Title { get; set; }
    public string? Artist { get; set; }
    public int? DurationMs { get; set; }

    /// <summary>Jedno z <see cref="PoolEntrySource"/>.</summary>
    public required string Source { get; set; }

    /// <summary>Soft-delete: czas wyłączenia wpisu.</summary>
    public DateTimeOffset? DisabledAt { get; set; }

    /// <summary>Flagi ręcznej edycji pól wpisu.</summary>
    public bool TitleEdited { get; set; }
    public bool ArtistEdited { get; set; }
    public bool DurationEdited { get; set; }

    /// <summary>Link do <see cref="Track"/>.</summary>
    public long? TrackId { get; set; }

    /// <summary>
    /// A new entry starts at definition version 1.
    /// </summary>
    public int DefinitionVersion { get; set; } = 1;

    /// <summary>
    /// Czas dodania wpisu.
    /// </summary>
    public DateTimeOffset AddedAt { get; set; }

    /// <summary>
    /// Klucz scalania wpisów.
    /// </summary>
    public string? MergeKey { get; set; }

    /// <summary>Wpis czeka na ręczną naprawę tożsamości.</summary>
    public bool RepairOpen { get; set; }

    /// <summary>Link do <see cref="TrackIdentity"/>.</summary>
    public long? IdentityId { get; set; }
}

/// <summary>
/// Kanoniczna tożsamość utworu: znormalizowany artysta i tytuł, opcjonalnie Spotify id i długość.
/// </summary>
public sealed class TrackIdentity
{
    public long Id { get; set; }

    /// <summary>
    /// SpotifyId and DurationMs are optional, so an identity may rest on normalized artist and
    /// title alone.
    /// </summary>
    public string? SpotifyId { get; set; }

    /// <summary>Znormalizowany artysta.</summary>
    public required string NormArtist { get; set; }

    /// <summary>Znormalizowany tytuł.</summary>
    public required string NormTitle { get; set; }

    public int? DurationMs { get; set; }

    public DateTimeOffset CreatedAt { get; set; }
}

/// <summary>
/// Tożsamość wiersza puli: klucz trwały (<see cref="FolderKey"/>, <see cref="RowKey"/>)
/// powiązany z <see cref="TrackIdentity"/>.
/// </summary>
public sealed class RowIdentity
{
    public required string FolderKey { get; set; }
    public required string RowKey { get; set; }
    public required string NameKey { get; set; }

    /// <summary>
    /// Not nullable, unlike PoolEntry.IdentityId, so every row identity points at a TrackIdentity.
    /// </summary>
    public long IdentityId { get; set; }
}

/// <summary>
/// Znacznik wykonania uzupełnienia tożsamości.
/// </summary>
public sealed class IdentityBackfillMark
{
    /// <summary>
    /// Nothing ties a mark to a pool or track; only that the backfill ran, and when, is stored.
    /// </summary>
    public long Id { get; set; }

    public DateTimeOffset DoneAt { get; set; }
}

/// <summary>
/// Canonical <see cref="PoolEntry.Source"/> values.
/// </summary>
public static class PoolEntrySource
{
    public const string Spotify = "spotify";
    public const string Manual = "manual";
    public const string Csv = "csv";

    /// <summary>
    /// All lists the three source values, and a new source is added here as well.
    /// </summary>
    public static readonly string[] All = { Spotify, Manual, Csv };
}
