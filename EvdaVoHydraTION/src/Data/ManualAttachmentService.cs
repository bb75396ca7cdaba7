/*
 * Attaches a local file as a manual source for a track: the file takes the track's place in its
 * session folder, the recording it replaces is removed through AudioRemoval, and a materialized
 * manual TrackSource becomes the track's accepted source. A locked track throws, a track whose
 * recording is already exported is refused without changes, and a file whose length differs from
 * the track's duration by more than the tolerance is attached with a warning.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using EvdaVo.HydraTION.Metadata;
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
/// Attaches an operator's local file to a track, within the two-second tolerance allowed between
/// a track's duration and a manual file's length.
/// </summary>
public static class ManualAttachmentService
{
    /// <summary>
    /// The tolerance for a manual duration↔length contract.
    /// </summary>
    public static readonly TimeSpan DurationTolerance = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Moves <paramref name="filePath"/> into the session folder under the track's base name
    /// (keeping its extension) and records it as the track's accepted manual source. The track's
    /// current recording, if any, is removed first with its analysis file.
    /// </summary>
    public static async Task<ManualAttachResult> AttachAsync(
        DownloaderDbContext db, string sessionDirectory, long trackId, string filePath,
        AudioRemoval audioRemoval, CancellationToken ct = default)
    {
        var track = await db.Tracks.FirstAsync(t => t.Id == trackId, ct);
        var baseName = DownloaderPaths.TrackBaseName(track.Artist ?? "", track.Title);
        var session = Path.GetFileName(Path.TrimEndingDirectorySeparator(sessionDirectory));
        var target = Path.Combine(sessionDirectory, baseName + Path.GetExtension(filePath));
        var current = audioRemoval.NewReview().CurrentFile(sessionDirectory, baseName);

        // Same refusals as taking an alternative: a locked track, or a recording already exported.
        if (audioRemoval.IsLocked(session, baseName))
            throw new AudioLockedException([Path.GetFileName(current ?? target)]);
        if (current is not null && new ExportedCopies(audioRemoval).Contains(session, baseName, false))
            return new ManualAttachResult(true, AlternativeChoice.BlockedExported, null, null);

        // The length is compared only when both the track and the file have one.
        string? warning = null;
        if (track.DurationMs is { } expected && ReadDuration(filePath) is { } actual
            && (actual - TimeSpan.FromMilliseconds(expected)).Duration() > DurationTolerance)
            warning = "duration_mismatch";

        // The replaced recording goes with its analysis file before the new file takes its name.
        var analysis = AnalysisCache.PathFor(sessionDirectory, baseName);
        if (current is not null || File.Exists(target))
        {
            var replaced = current ?? target;
            var outcome = audioRemoval.RemoveMany(session, baseName, [replaced],
                File.Exists(analysis) ? [analysis] : [], RemovalKind.FileDelete);
            if (outcome.Result == RemovalResult.SkippedLocked)
                throw new AudioLockedException([Path.GetFileName(replaced)]);
            if (outcome.Result == RemovalResult.Failed)
                throw new AudioRemovalFailedException(RemovalKind.FileDelete,
                    Path.GetFileName(outcome.FailedPath ?? replaced), 1, outcome.Detail);
        }
        Directory.CreateDirectory(sessionDirectory);
        AudioRemoval.PlaceDownloaded(filePath, target);

        var now = DateTimeOffset.UtcNow;
        var sessionId = await db.DownloadSessions
            .Where(s => s.SessionDirectory == sessionDirectory)
            .Select(s => (long?)s.Id)
            .FirstOrDefaultAsync(ct);
        var source = new TrackSource
        {
            TrackId = track.Id,
            Kind = "manual",
            Locator = JsonSerializer.Serialize(new { file = Path.GetFileName(target) }),
            ExpectedBytes = new FileInfo(target).Length,
            ExpectedDurationMs = track.DurationMs,
            Attempts = 1,
            Successes = 1,
            LastAttemptAt = now,
            LastSuccessAt = now,
            LastOutcome = "manual",
            FilePath = target,
            SessionId = sessionId,
            State = TrackSourceState.Materialized,
        };
        db.TrackSources.Add(source);
        await db.SaveChangesAsync(ct);
        track.AcceptedSourceId = source.Id;
        track.State = TrackState.Accepted;
        await db.SaveChangesAsync(ct);
        return new ManualAttachResult(false, null, warning, source.Id);
    }

    /// <summary>
    /// A zero length or any TagLib failure gives null.
    /// </summary>
    private static TimeSpan? ReadDuration(string path)
    {
        try
        {
            using var f = TagLib.File.Create(path);
            var d = f.Properties.Duration;
            return d.TotalSeconds > 0 ? d : null;
        }
        catch (Exception) { return null; }
    }
}
