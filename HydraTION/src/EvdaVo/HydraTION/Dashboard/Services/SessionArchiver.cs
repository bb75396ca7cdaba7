/*
 * Builds a read-only archive plan for a session folder, then removes the files the user confirms
 * from it. Plan lists each scanned audio file once, either as one to remove or as one kept because
 * it is locked, and adds totals and counts. Each file's modified time travels as a tick string, so
 * Execute can parse it back and pass it to AudioRemoval with the confirmed size. Execute checks
 * every confirmed file again, makes one bulk call with the valid ones and writes the archive
 * meta-file only when that call finishes complete.
 */
using System.Globalization;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>
/// Orchestrates one session archive op (ARCHIVE): plan = RESOLVE path → scan candidates with locks → partition by Locked →
/// compute KeptLater/SpaceFreed/PlatformUsesTrash flags. Execute = re-resolve path → re-validate every confirmed file (missing files are reported as missing) →
/// ONE bulk call into AudioRemoval → archive meta-file (only when complete) → full report.
/// </summary>
public sealed class SessionArchiver(
    SessionCatalog catalog,
    AudioRemoval audio,
    SessionArchive archive,
    ISystemTrash trash,
    Func<string, bool> downloadInProgress)
{
    /// <summary>
    /// True unless the injected trash is the NoSystemTrash implementation.
    /// </summary>
    public bool PlatformUsesTrash => trash is not NoSystemTrash;

    /// <summary>Resolves the directory, builds the popup's file list (pure read) or null when the directory is dead.</summary>
    public ArchivePlan? Plan(string sessionName)
    {
        string? directory = catalog.ResolveDirectory(sessionName);
        if (directory == null) return null;
        IReadOnlyList<SessionCatalog.ArchiveCandidate> all = catalog.ArchiveCandidates(sessionName);
        // Trash support is checked per directory, and when it is missing every file to remove is
        // marked Permanent.
        bool hasTrash = trash.HasTrashFor(directory);

        // A file counts as Unrated when its prefix is exactly "K" and it has not been exported;
        // favorites sort first, then names ignoring case.
        List<ArchivePlanFile> remove = all.Where(c => !c.Locked)
            .Select(c => new ArchivePlanFile(c.FileName, c.BaseName, c.Size, c.ModifiedUtc.Ticks.ToString(CultureInfo.InvariantCulture), Unrated: c.Prefix == "K" && !c.Exported, c.Favorite, Permanent: !hasTrash))
            .OrderByDescending(f => f.Favorite).ThenBy(f => f.File, StringComparer.OrdinalIgnoreCase).ToList();
        List<ArchivePlanKept> kept = all.Where(c => c.Locked).Select(c => new ArchivePlanKept(c.FileName, c.Size, "locked")).OrderBy(f => f.File, StringComparer.OrdinalIgnoreCase).ToList();

        return new ArchivePlan(
            Path.GetFileName(directory), downloadInProgress(directory), remove, kept,
            ScannedTotal: all.Count,
            TrackCount: remove.Select(f => AudioRemoval.LockKey(f.TrackBaseName)).Distinct(StringComparer.Ordinal).Count(),
            UnratedTrackCount: remove.Where(f => f.Unrated).Select(f => AudioRemoval.LockKey(f.TrackBaseName)).Distinct(StringComparer.Ordinal).Count(),
            SpaceFreed: remove.Sum(f => f.Size),
            PermanentCount: remove.Count(f => f.Permanent),
            PermanentBytes: remove.Where(f => f.Permanent).Sum(f => f.Size),
            LockedKeptLaterBytes: kept.Sum(f => f.Size),
            PlatformUsesTrash: PlatformUsesTrash);
    }

    /// <summary>Removes the confirmed files (bulk-immune safety is inside the engine call), writes the archive meta-file when the run completed, returns the full report (incl. missing/skipped rows).</summary>
    public ArchiveReport? Execute(string sessionName, IReadOnlyList<ArchiveConfirmedFile> confirmed)
    {
        string? directory = catalog.ResolveDirectory(sessionName);
        if (directory == null) return null;
        if (downloadInProgress(directory)) throw new ArchiveDownloadInProgressException();

        ArchiveFileReport[] results = new ArchiveFileReport[confirmed.Count];
        List<ArchiveFile> files = [];
        List<int> indices = [];
        for (int i = 0; i < confirmed.Count; i++)
        {
            string? resolved = catalog.ResolveSessionAudioFile(sessionName, confirmed[i].File);
            // NumberStyles.None accepts only plain digits, so "-5" or " 12" fail, and the upper
            // bound keeps the DateTime constructor from throwing; any such row is reported as
            // Missing.
            if (resolved == null || !long.TryParse(confirmed[i].Modified, NumberStyles.None, CultureInfo.InvariantCulture, out long ticks)
                || ticks < 0 || ticks > DateTime.MaxValue.Ticks)
            {
                results[i] = new ArchiveFileReport(confirmed[i].File, "Missing");
                continue;
            }
            files.Add(new ArchiveFile(resolved, confirmed[i].Size, new DateTime(ticks, DateTimeKind.Utc), confirmed[i].Permanent));
            // Records where each entry in files came from in confirmed, so results can be mapped
            // back.
            indices.Add(i);
        }

        ArchiveOutcome outcome = audio.ArchiveSessionFiles(Path.GetFileName(directory), files, trash, () => downloadInProgress(directory));
        // Each engine result is paired with its confirmed row by position.
        for (int k = 0; k < outcome.Files.Count; k++)
            results[indices[k]] = new ArchiveFileReport(confirmed[indices[k]].File, outcome.Files[k].Result.ToString());

        bool complete = !outcome.Incomplete;
        // An incomplete run leaves the session unarchived, though files already removed stay
        // removed.
        if (complete) archive.Archive(Path.GetFileName(directory));

        return new ArchiveReport(
            Complete: complete,
            Removed: outcome.Count(ArchiveFileResult.Trashed) + outcome.Count(ArchiveFileResult.DeletedPermanently),
            BytesFreed: outcome.Files.Zip(files).Where(p => p.First.Result is ArchiveFileResult.Trashed or ArchiveFileResult.DeletedPermanently).Sum(p => p.Second.Size),
            Blocked: outcome.Count(ArchiveFileResult.KeptLocked),
            Skipped: outcome.Count(ArchiveFileResult.Aborted) + outcome.Count(ArchiveFileResult.KeptChanged),
            Failed: outcome.Count(ArchiveFileResult.Failed) + outcome.Count(ArchiveFileResult.Error),
            Partial: results.Count(r => r.Result == "Missing"),
            Files: results.ToList());
    }
}
