/*
 * Each row logs one file operation of a given kind on a track in a session, with its path,
 * optional destination, start and finish times, state and note.
 */
namespace EvdaVo.HydraTION.Data;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

/// <summary>
/// Append-only audit log of file operations.
/// </summary>
public sealed class FileOperation
{
    /// <summary>
    /// Id is a required string, so every operation is created with its key already set.
    /// </summary>
    public required string Id { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
    public required string Kind { get; set; }
    public required string SessionName { get; set; }
    public required string TrackBaseName { get; set; }
    public required string Path { get; set; }
    public string? DestinationPath { get; set; }

    /// <summary>Jedno z <see cref="WriteOperationState"/>.</summary>
    public required string State { get; set; }
    public string? Note { get; set; }
}
