/*
 * Defines the download queue rows and two small bookkeeping rows: a lock on a track base name
 * within a named session, and a record of a session archived under a directory name.
 */
namespace EvdaVo.HydraTION.Data;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

/// <summary>Pozycja kolejki downloadu.</summary>
public sealed class QueueEntry
{
    public long Id { get; set; }
    /// <summary>
    /// SessionId is numeric, while TrackLock and SessionArchiveEntry refer to sessions by name.
    /// </summary>
    public long SessionId { get; set; }
    public int Position { get; set; }
    public string? SpotifyId { get; set; }
    public required string Title { get; set; }
    public string? Artist { get; set; }
    public int? DurationMs { get; set; }
    public string? SourcePlaylistName { get; set; }
    public string? SourcePlaylistUrl { get; set; }
    public DateTimeOffset AddedAtUtc { get; set; }

    /// <summary>Null gdy pozycja jest wolna.</summary>
    public string? ClaimedBy { get; set; }

    /// <summary>Ostatni sygnał życia od przetwarzającego pozycję.</summary>
    public DateTimeOffset? HeartbeatUtc { get; set; }
}

public sealed class TrackLock
{
    public required string SessionName { get; set; }
    public required string TrackBaseName { get; set; }
    /// <summary>
    /// LockedAt has no default, so whoever creates the lock sets its time.
    /// </summary>
    public DateTimeOffset LockedAt { get; set; }
}

public sealed class SessionArchiveEntry
{
    public required string SessionName { get; set; }
    public required string DirectoryName { get; set; }
    public DateTimeOffset ArchivedAt { get; set; }
}
