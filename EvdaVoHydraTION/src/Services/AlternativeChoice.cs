/*
 * Lets the user take or drop the alternative recording of a track that waits in a session. Each
 * operation runs under a per-session, per-track semaphore. It first checks the audio lock and, for
 * Take, whether the current recording is already in the Rekordbox export. Through AudioRemoval it
 * removes the replaced recording and the analysis files, moves the alternative into the session
 * directory, and brackets the move with the review's BeginTake and CompleteTake. It then appends a
 * download-index record and repoints or marks stale the TrackSource rows in the database. Drop
 * removes the alternative and its analysis, and marks its source stale.
 */
using System.IO;
using Microsoft.EntityFrameworkCore;
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.I18n;
using EvdaVo.HydraTION.Metadata;
using EvdaVo.HydraTION.Models;

namespace EvdaVo.HydraTION.Services;

/// <summary>
/// Wybór między nagranym plikiem a alternatywą czekającą w sesji.
/// <see cref="TakeAsync"/> i <see cref="DropAsync"/> biorą katalog sesji
/// i nazwę bazową utworu.
/// </summary>
public sealed class AlternativeChoice(AudioRemoval audio)
{
    /// <summary>
    /// Reason codes returned by TakeBlockedReason, so a caller can disable the action before
    /// TakeAsync would throw.
    /// </summary>
    public const string BlockedLocked = "locked";
    public const string BlockedExported = "exported";

    private readonly AudioRemoval _audio = audio;
    private readonly SessionReview _review = audio.NewReview();

    /// <summary>
    /// Jedna operacja naraz na utwór w danej sesji.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Threading.SemaphoreSlim> Gates = new(StringComparer.Ordinal);

    /// <summary>
    /// The gates live in a static dictionary, so they are shared by every AlternativeChoice
    /// instance. Two calls for the same session and track wait for each other, while calls for
    /// different tracks run in parallel. The token only cancels the wait; once the action starts,
    /// the gate is always released in finally.
    /// </summary>
    internal static async Task<T> OneAtATimeAsync<T>(
        string directory, string trackBaseName,
        Func<Task<T>> action, CancellationToken ct)
    {
        // The full path without a trailing separator, passed through LockKey, makes "S1", "S1/"
        // and an absolute spelling of the same directory share one gate. The newline joins the
        // session and track parts of the key.
        string session = AudioRemoval.LockKey(Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)));
        string gateKey = session + "\n" + AudioRemoval.LockKey(trackBaseName);
        var gate = Gates.GetOrAdd(gateKey, _ => new System.Threading.SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try { return await action(); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Runs the same checks as TakeAloneAsync without changing anything: a locked track gives
    /// "locked". A track with a current file that is not marked as an older copy and is already
    /// exported gives "exported". Anything else gives null.
    /// </summary>
    public string? TakeBlockedReason(string directory, string trackBaseName)
    {
        string session = Path.GetFileName(Path.TrimEndingDirectorySeparator(directory));
        if (_audio.IsLocked(session, trackBaseName))
        {
            return BlockedLocked;
        }
        return _review.CurrentFile(directory, trackBaseName) is not null
               && !OlderCopy(directory, trackBaseName)
               && ExportedToRekordbox(session, trackBaseName)
            ? BlockedExported : null;
    }

    /// <summary>
    /// True only when the session has no current file for this track but the track is listed among
    /// the exported copies.
    /// </summary>
    public bool ExportKeepsOldRecording(string directory, string trackBaseName)
    {
        string session = Path.GetFileName(Path.TrimEndingDirectorySeparator(directory));
        return _review.CurrentFile(directory, trackBaseName) is null
               && ExportedToRekordbox(session, trackBaseName);
    }

    public Task<string> TakeAsync(
        string directory, string trackBaseName, CancellationToken ct = default)
    {
        return OneAtATimeAsync(directory, trackBaseName,
            () => TakeAloneAsync(directory, trackBaseName, ct), ct);
    }

    private async Task<string> TakeAloneAsync(
        string directory, string trackBaseName, CancellationToken ct)
    {
        // Runs before the alternative and the current file are looked up.
        _review.EnsureMigrated(directory);
        string session = Path.GetFileName(Path.TrimEndingDirectorySeparator(directory));
        WaitingAlternative winner = _review.Alternative(directory, trackBaseName)
                                    ?? throw Missing(trackBaseName);
        // The current recording is found by the alternative's base name; it is null when the
        // session holds nothing to replace.
        string? replaced = _review.CurrentFile(directory, winner.BaseName);
        // The alternative keeps its file name but moves into the session directory itself.
        string target = Path.Combine(directory, Path.GetFileName(winner.Path));
        if (_audio.IsLocked(session, winner.BaseName))
        {
            throw new AudioLockedException([Path.GetFileName(replaced ?? winner.Path)]);
        }
        if (replaced is not null && !OlderCopy(directory, winner.BaseName)
            && ExportedToRekordbox(session, winner.BaseName))
        {
            throw DomainError.Of<InvalidOperationException>(
                m => new InvalidOperationException(m), "msg.err.alternative_exported",
                ("file", Path.GetFileName(replaced)));
        }
        // A file already at the target is allowed only when it is the recording being replaced,
        // which the next step removes. Example: replacing "Song.mp3" with an alternative also
        // named "Song.mp3" passes, but an alternative "Song.flac" where "Song.flac" already exists
        // is refused.
        if (File.Exists(target)
            && (replaced is null
                || AudioRemoval.LockKey(Path.GetFileName(replaced))
                != AudioRemoval.LockKey(Path.GetFileName(target))))
        {
            // Cel zajmuje inny plik niż zastępowane nagranie: odmowa.
            throw DomainError.Of<InvalidOperationException>(
                m => new InvalidOperationException(m),
                "msg.err.alternative_target_taken",
                ("file", Path.GetFileName(target)));
        }
        // The removal happens before the move, so a target with the same name is free when Move
        // runs.
        if (replaced is not null)
        {
            // Zastępowane nagranie odchodzi razem z analizami obu plików.
            Check(_audio.RemoveMany(session, winner.BaseName, [replaced],
                    [.. AnalysisFiles(directory, winner.BaseName),
                        .. AnalysisFiles(SessionReview.AlternativeDirectory(directory), winner.BaseName)],
                    RemovalKind.AlternativeTake, null),
                RemovalKind.AlternativeTake, replaced);
        }
        // BeginTake is recorded before the move and CompleteTake only after it succeeds.
        _review.BeginTake(directory, winner.BaseName, Path.GetFileName(target));
        RemovalOutcome moved = _audio.Move(session, winner.Path, target, RemovalKind.AlternativeTake);
        if (moved.Result == RemovalResult.Missing)
        {
            throw Missing(winner.BaseName);
        }
        // The partial copy is removed only while the source is still present, so the alternative
        // itself is never lost; Check then throws the failure.
        if (moved.Result == RemovalResult.Failed && File.Exists(target) && File.Exists(winner.Path))
        {
            // Przeniesienie się nie powiodło, a oba pliki istnieją: kopia w celu odchodzi.
            _audio.Remove(session, target, RemovalKind.AlternativeTake);
        }
        Check(moved, RemovalKind.AlternativeTake, winner.Path);
        // From here on the file is already in its new place, so any error in the bookkeeping is
        // rethrown as "alternative_taken_unrecorded" with the original as the inner exception.
        // CancellationToken.None keeps cancellation from stopping the database update half-way.
        try
        {
            _review.CompleteTake(directory, winner.BaseName);
            // Wpis w indeksie dla przejętego pliku.
            RecordTakenInIndex(directory, winner.Path, target);
            await MoveSourceAsync(winner.Path, replaced, target, CancellationToken.None);
        }
        catch (Exception e)
        {
            throw DomainError.Of<InvalidOperationException>(
                m => new InvalidOperationException(m, e),
                "msg.err.alternative_taken_unrecorded");
        }
        return target;
    }

    public Task DropAsync(string directory, string trackBaseName, CancellationToken ct = default)
    {
        return OneAtATimeAsync(directory, trackBaseName,
            async () => { await DropAloneAsync(directory, trackBaseName, ct); return true; }, ct);
    }

    /// <summary>
    /// Checks only the lock; unlike Take, an exported track does not block dropping its
    /// alternative.
    /// </summary>
    private async Task DropAloneAsync(string directory, string trackBaseName, CancellationToken ct)
    {
        _review.EnsureMigrated(directory);
        string session = Path.GetFileName(Path.TrimEndingDirectorySeparator(directory));
        WaitingAlternative winner = _review.Alternative(directory, trackBaseName)
                                    ?? throw Missing(trackBaseName);
        if (_audio.IsLocked(session, winner.BaseName))
        {
            throw new AudioLockedException([Path.GetFileName(winner.Path)]);
        }
        var outcome = _audio.RemoveMany(session, winner.BaseName, [winner.Path],
            AnalysisFiles(SessionReview.AlternativeDirectory(directory), winner.BaseName),
            RemovalKind.AlternativeDrop, null);
        Check(outcome, RemovalKind.AlternativeDrop, winner.Path);
        _review.ForgetAlternative(directory, winner.BaseName);
        // A null target makes MoveSourceAsync mark the alternative's source stale instead of
        // repointing it.
        await MoveSourceAsync(winner.Path, null, null, CancellationToken.None);
    }

    private static Exception Missing(string trackBaseName) =>
        DomainError.Of<ArgumentException>(
            m => new ArgumentException(m), "msg.err.alternative_missing",
            ("file", trackBaseName));

    /// <summary>
    /// Tylko istniejący plik.
    /// </summary>
    private static string[] AnalysisFiles(string directory, string trackBaseName)
    {
        // Analysis files are added to a removal list only when they exist on disk.
        string path = AnalysisCache.PathFor(directory, trackBaseName);
        return File.Exists(path) ? [path] : [];
    }

    /// <summary>
    /// Maps SkippedLocked to AudioLockedException and Failed to AudioRemovalFailedException, using
    /// FailedPath when it is set; every other result passes silently.
    /// </summary>
    private static void Check(RemovalOutcome outcome, RemovalKind kind, string path)
    {
        if (outcome.Result == RemovalResult.SkippedLocked)
        {
            throw new AudioLockedException([Path.GetFileName(path)]);
        }
        if (outcome.Result == RemovalResult.Failed)
        {
            throw new AudioRemovalFailedException(kind, Path.GetFileName(outcome.FailedPath ?? path),
                1, outcome.Detail);
        }
    }

    /// <summary>
    /// A missing or unreadable sidecar gives null metadata and therefore false.
    /// </summary>
    private static bool OlderCopy(string directory, string trackBaseName)
    {
        var metadata = TrackMetadata.Read(TrackMetadata.SidecarPath(directory, trackBaseName));
        return metadata?.ExportCopyOlder is true;
    }

    /// <summary>
    /// Czy utwór z sesji trafił już do eksportu Rekordbox.
    /// </summary>
    private bool ExportedToRekordbox(string session, string trackBaseName)
    {
        return new ExportedCopies(_audio).Contains(session, trackBaseName, false);
    }

    /// <summary>
    /// Dopisuje do indeksu wpis pobranego pliku pod nową ścieżką.
    /// </summary>
    private static void RecordTakenInIndex(string directory, string from, string target)
    {
        // The index is only appended to: the record for the old path stays, and a copy with the
        // new path and the current time is added after it. LastOrDefault picks the newest matching
        // "Downloaded" record; if none matches, nothing is written.
        var downloadIndex = new DownloadIndexService(Path.Combine(directory, "index.csv"));
        string wanted = AudioRemoval.LockKey(Path.GetFullPath(from));
        DownloadRecord? winner = downloadIndex.ReadRecords()
            .LastOrDefault(record => record.Status == "Downloaded"
                                     && record.FilePath.Length > 0
                                     && AudioRemoval.LockKey(Path.GetFullPath(record.FilePath)) == wanted);
        if (winner is not null)
        {
            downloadIndex.Append(winner with { FilePath = target, DownloadedAtUtc = DateTimeOffset.UtcNow });
        }
    }

    /// <summary>
    /// Źródła trzymają ścieżkę; przesunięcie pliku musi przejechać po niej,
    /// inaczej gubi się połączenie plik ↔ rekord. Zabrane źródło przechodzi
    /// w stan „stale” zamiast zniknąć: URL zostaje, ścieżka ginie.
    /// </summary>
    private async Task MoveSourceAsync(
        string alternativePath, string? replacedPath, string? target, CancellationToken ct)
    {
        using var db = _audio.OpenDb();
        // Paths are compared through LockKey over full paths, in memory after loading every source
        // that has a path.
        string alternativeKey = AudioRemoval.LockKey(Path.GetFullPath(alternativePath));
        string? replacedKey = replacedPath is null
            ? null
            : AudioRemoval.LockKey(Path.GetFullPath(replacedPath));
        List<TrackSource> sources = await db.TrackSources
            .Where(source => source.FilePath != null)
            .ToListAsync(ct);
        List<(TrackSource Source, string Key)> found = [.. sources
            .Select(source => (Source: source,
                Key: AudioRemoval.LockKey(Path.GetFullPath(source.FilePath))))
            .Where(entry => entry.Key == alternativeKey || entry.Key == replacedKey)];
        if (found.Count == 0)
        {
            return;
        }
        // The alternative's source follows the file to its target. The replaced file's source, or
        // the alternative's source on a drop, keeps its row but loses its path and becomes
        // "stale".
        foreach ((TrackSource source, string key) in found)
        {
            if (key == alternativeKey && target is not null)
            {
                source.FilePath = target;
            }
            else
            {
                source.State = "stale";
                source.FilePath = null;       // URL zostaje, ścieżka ginie z dyskiem
            }
        }
        await db.SaveChangesAsync(ct);
        if (target is null)
        {
            return;
        }
        // FirstOrDefault on a tuple list returns a default tuple whose Source is null. This
        // happens when only the replaced file's source matched, and the null check below handles
        // it.
        TrackSource? taken = found
            .FirstOrDefault(entry => entry.Key == alternativeKey).Source;
        if (taken is null)
        {
            return;
        }
        await TrackAcceptanceService.SetAcceptedSourceAsync(db, taken.TrackId, taken.Id, ct);
        Track? track = await db.Tracks.FindAsync([taken.TrackId], ct);
        if (track is not null)
        {
            // The hash is recomputed as SHA-256 of the bytes now at the target, because the
            // track's audio has changed.
            track.ContentHash = null;
            await using var stream = File.OpenRead(target);
            await TrackPersistenceService.SetContentHashAsync(db, track.Id,
                await System.Security.Cryptography.SHA256.HashDataAsync(stream, ct), ct);
        }
    }
}
