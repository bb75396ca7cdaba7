/*
 * Rebuilds the collection XML for the configured export folder from database records that are
 * ready for import, with runs on the same normalized folder serialized by a static semaphore.
 * RunAsync reads settings and takes the folder's gate. It then validates the folder, checks
 * personal-tag consent, snapshots the matching records, builds playlists and writes the file,
 * releasing the gate at the end. Every early exit returns an empty Outcome with a Status and
 * whether the XML file already existed. RunAfterExportAsync turns any failure except cancellation
 * into a logged WriteFailed outcome.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.Export;
using EvdaVo.HydraTION.Models;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>
/// Regeneruje plik Rekordbox XML z rekordów eksportu w DB. Lock per folder: jeden <see cref="SemaphoreSlim"/>
/// na ścieżkę <b>znormalizowaną</b> (<see cref="ExportLocation.Normalize"/>). Walidacja folderu, sprawdzenie zgody
/// i snapshot rekordów odbywają się <b>wewnątrz</b> lockowanej sekcji. Przekroczenie czasu oczekiwania na lock
/// zwraca <see cref="Status.Busy"/> i nie blokuje.
/// </summary>
public sealed class RekordboxXmlRegeneration
{
    /// <summary>
    /// Keyed by the normalized path with ordinal comparison, so two spellings of one folder share a
    /// gate only when Normalize maps them to the same string; each semaphore admits one run at a
    /// time.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Locks =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Called once for each database use; every context it returns is disposed by a using block in
    /// RunAsync.
    /// </summary>
    private readonly Func<DownloaderDbContext> _newDb;
    /// <summary>
    /// Invoked on every run and again on the failure path, so settings are read fresh each time.
    /// </summary>
    private readonly Func<AppSettings> _loadSettings;
    private readonly ExportFoldersService _folders;
    private readonly Action<string> _log;
    // Hook wołany wewnątrz locka, po snapshocie i zbudowaniu playlist, tuż przed zapisem; domyślnie null.
    private readonly Action? _afterSnapshot;

    /// <summary>
    /// Caps how many skipped tracks the Outcome lists; the full count stays in SkippedTotal and
    /// SkippedByCode.
    /// </summary>
    public const int SkippedLimit = 50;
    public const int DefaultLockWaitSeconds = 30;

    public RekordboxXmlRegeneration(Func<DownloaderDbContext> newDb, Func<AppSettings> loadSettings,
        ExportFoldersService folders, Action<string> log, Action? afterSnapshot = null)
    {
        _newDb = newDb;
        _loadSettings = loadSettings;
        _folders = folders;
        _log = log;
        _afterSnapshot = afterSnapshot;
    }

    public async Task<Outcome> RunAsync(TimeSpan lockWait, CancellationToken ct)
    {
        // A missing Export section falls back to defaults; a blank directory ends the run before
        // any lock is taken.
        var settings = _loadSettings().Export ?? ExportSettings.Default();
        if (string.IsNullOrWhiteSpace(settings.CollectionDirectory))
        {
            return Empty(Status.NoExportFolder);
        }
        var folder = settings.CollectionDirectory!;
        // The semaphore is static and shared by every instance, so later runs on the same folder
        // reuse it.
        var gate = Locks.GetOrAdd(ExportLocation.Normalize(folder), _ => new SemaphoreSlim(1, 1));
        // A timeout returns false and yields Busy, while cancellation throws instead; because the
        // try begins after this line, Release runs only when the gate was actually taken.
        if (!await gate.WaitAsync(lockWait, ct))
        {
            return Empty(Status.Busy, ExistedBefore(folder));
        }
        try
        {
            // Walidacja folderu dopiero po zdobyciu locka — folder mógł w międzyczasie zniknąć lub stać się niedostępny.
            var folderValidation = await _folders.ValidateAsync(folder, FolderRole.ProfileDestination, false, null, ct);
            if (folderValidation.HasError)
            {
                return Empty(Status.FolderInvalid, ExistedBefore(folder), folderValidation.Findings
                    .Select(f => new { f.Severity, f.Code }).ToList());
            }
            if (!ExportRunner.PersonalTagsAllowed(await _folders.InfoAsync(ct), settings.CollectionDirectory!))
            {
                return Empty(Status.SharedFolderNoConsent, ExistedBefore(folder));
            }
            // Snapshot rekordów gotowych do importu wewnątrz zamka, ograniczony do rekordów z tego folderu.
            var folderNorm = ExportLocation.Normalize(folder);
            List<Data.ExportRecord> ready;
            using (var db = _newDb())
            {
                // Target and state are filtered in the database; the folder match follows in
                // memory because Normalize runs in C#.
                ready = await db.ExportRecords.Where(r => r.Target == "rekordbox" && r.State == "ready_for_import")
                    .ToListAsync(ct);
                // A record is kept only when the normalized directory of its Location equals the
                // normalized export folder; a Location without a directory is compared as an empty
                // string.
                ready = ready.Where(r => ExportLocation.Normalize(Path.GetDirectoryName(r.Location) ?? "") == folderNorm).ToList();
            }
            List<RekordboxXmlGenerator.Playlist> playlists;
            using (var playlistDb = _newDb())
            {
                // Playlists built from the database for this snapshot come first, followed by
                // those taken from the records' own snapshots.
                playlists = (await RekordboxPlaylists.BuildAsync(playlistDb, ready, ct))
                    .Concat(RekordboxPlaylists.FromSnapshots(ready)).ToList();
            }
            // Runs while the gate is still held, after the snapshot and playlists exist and before
            // the file is written.
            _afterSnapshot?.Invoke();
            var result = RekordboxXmlGenerator.Write(folder, ready, playlists);
            _log($"export Rekordbox XML: {result.Written} utworów, pominiętych {result.Skipped.Count} → {result.Path}");
            // With 120 skipped tracks, Skipped lists the first 50, SkippedTotal is 120 and
            // SkippedByCode counts all 120 by code.
            return new Outcome(Status.Written, result.Written, result.Skipped.Take(SkippedLimit).ToList(),
                result.Skipped.Count, result.ExistedBefore, result.Path, Reports: result.TokenReports,
                SkippedByCode: result.Skipped.GroupBy(s => s.Code).ToDictionary(g => g.Key, g => g.Count()));
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Jak <see cref="RunAsync"/>, ale błąd (poza anulowaniem) loguje i zwraca <see cref="Status.WriteFailed"/>
    /// zamiast rzucać wyjątek.
    /// </summary>
    public async Task<Outcome> RunAfterExportAsync(TimeSpan lockWait, CancellationToken ct)
    {
        try
        {
            return await RunAsync(lockWait, ct);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _log("export Rekordbox XML: zapis nieudany: " + e.GetBaseException().Message);
            var settings = _loadSettings().Export ?? ExportSettings.Default();
            // A null or empty directory gives false without touching the file system.
            return Empty(Status.WriteFailed, settings.CollectionDirectory is { Length: > 0 } c && ExistedBefore(c));
        }
    }

    /// <summary>
    /// Path or access errors while probing count as the file being absent.
    /// </summary>
    private static bool ExistedBefore(string folder)
    {
        try
        {
            return File.Exists(Path.Combine(folder, "landaLor-rekordbox.xml"));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    private static Outcome Empty(Status status, bool existedBefore = false, object? findings = null) =>
        new(status, 0, Array.Empty<RekordboxXmlGenerator.SkippedTrack>(), 0, existedBefore, null, Findings: findings);

    public enum Status
    {
        Written,
        NoExportFolder,
        // Folder nie przeszedł walidacji.
        FolderInvalid,
        // Folder współdzielony bez zgody na tagi osobiste — XML nie jest zapisywany.
        SharedFolderNoConsent,
        Busy,
        WriteFailed
    }

    /// <summary>
    /// Path is null for every result built by Empty.
    /// </summary>
    public sealed record Outcome(Status Status, int Written, IReadOnlyList<RekordboxXmlGenerator.SkippedTrack> Skipped,
        int SkippedTotal, bool ExistedBefore, string? Path, object? Findings = null,
        IReadOnlyList<RekordboxXmlGenerator.TokenReport>? Reports = null,
        IReadOnlyDictionary<string, int>? SkippedByCode = null)
    {
        /// <summary>
        /// A null value becomes an empty collection, so callers can enumerate the result directly.
        /// </summary>
        public IReadOnlyList<RekordboxXmlGenerator.TokenReport> TokenReports => Reports ?? Array.Empty<RekordboxXmlGenerator.TokenReport>();
        public IReadOnlyDictionary<string, int> SkippedCounts => SkippedByCode ?? new Dictionary<string, int>();
        /// <summary>Czy plik został ZAPISANY w tym uruchomieniu. Wszystkie inne wyniki
        /// (Busy/SharedFolderNoConsent/NoExportFolder/FolderInvalid/WriteFailed) zostawiają plik bez zmian.</summary>
        public bool XmlWritten => Status == Status.Written;

        /// <summary>Stabilny skrót przyczyny do UI/console; null dla zapisanego pliku.</summary>
        public string? Reason => Status switch
        {
            Status.Written => null,
            Status.SharedFolderNoConsent => "shared_folder_no_consent",
            Status.Busy => "xml_busy",
            _ => "write_failed"
        };
    }
}
