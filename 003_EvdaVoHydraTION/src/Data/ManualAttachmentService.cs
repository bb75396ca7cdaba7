/*
 * Describes the outcome of attaching a local file as a manual source for a track, and holds the
 * duration tolerance that applies to manual files.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Data;

/// <summary>
/// The outcome of attaching an operator's local file as a manual source for a track.
/// </summary>
public sealed record ManualAttachResult(
    bool Blocked,
    string? BlockReason,
    string? Warning,
    long? SourceId);

/// <summary>
/// Holds only the two-second tolerance allowed between a track's duration and a manual file's
/// length.
/// </summary>
public static class ManualAttachmentService
{
    /// <summary>
    /// The tolerance for a manual duration↔length contract.
    /// </summary>
    public static readonly TimeSpan DurationTolerance = TimeSpan.FromSeconds(2);
}
