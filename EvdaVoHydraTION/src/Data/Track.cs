/*
 * Describes a track: its title, optional artist, duration, Spotify id and content hash, its
 * lifecycle state as text, and links to its accepted source and to the library manager.
 */
namespace EvdaVo.HydraTION.Data;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

public sealed class Track
{
    public long Id { get; set; }

    public string? SpotifyId { get; set; }
    public required string Title { get; set; }
    public string? Artist { get; set; }
    public int? DurationMs { get; set; }
    public byte[]? ContentHash { get; set; }

    /// <summary>
    /// Zaakceptowany <see cref="TrackSource.Id"/>.
    /// </summary>
    public long? AcceptedSourceId { get; set; }

    /// <summary>
    /// Starts as TrackState.Candidate; only TrackState values are valid.
    /// </summary>
    public string State { get; set; } = TrackState.Candidate;

    /// <summary>
    /// Identyfikator utworu w menedżerze biblioteki.
    /// </summary>
    public string? ManagerTrackId { get; set; }

    public DateTimeOffset? ExportedAt { get; set; }
}
