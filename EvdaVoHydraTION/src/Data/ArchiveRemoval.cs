/*
 * Records one file removed from a session's track: its name, size and modification time, how it
 * was removed, an optional trashed path and the removal time.
 */
namespace EvdaVo.HydraTION.Data;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

/// <summary>One removed file of a session, keyed by <see cref="Id"/>.</summary>
public sealed class ArchiveRemoval
{
    /// <summary>
    /// The key is a caller-supplied string set at creation.
    /// </summary>
    public required string Id { get; set; }
    public required string SessionName { get; set; }
    public required string TrackBaseName { get; set; }
    public required string FileName { get; set; }
    public long Size { get; set; }
    public DateTimeOffset ModifiedAt { get; set; }

    /// <summary>Jedno z <see cref="ArchiveRemovalMethod"/>.</summary>
    public required string Method { get; set; }
    public string? TrashedPath { get; set; }
    public DateTimeOffset RemovedAt { get; set; }
}
