/*
 * Declares immutable records the download engine passes around: an event with optional message,
 * item, disk failure and localisation keys with arguments, a summary of an enqueued batch, and a
 * tagging job for a finished file.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Soulseek;
using TagLib;
using EvdaVo.HydraTION.Models;

namespace EvdaVo.HydraTION.Services
{
    public sealed record EngineEvent(string Kind, string? Message = null, string? ItemId = null, DiskWriteFailure? Disk = null, string? LogLine = null, string? MessageKey = null, IReadOnlyDictionary<string, object>? MessageArgs = null, string? LogLineKey = null, IReadOnlyDictionary<string, object>? LogLineArgs = null)
    {
        /// <summary>
        /// Set to the UTC time when the record is built; a with-copy keeps the original stamp
        /// unless it is set again.
        /// </summary>
        public DateTimeOffset At { get; init; } = DateTimeOffset.UtcNow;
    }

    public sealed record EnqueueResult(
        string SessionDirectory,
        int Added,
        int Skipped,
        int Total);

    public sealed record MetadataJob(
        string SessionDirectory,
        string FilePath,
        PlaylistTrack Track,
        string SidecarPath);
}
