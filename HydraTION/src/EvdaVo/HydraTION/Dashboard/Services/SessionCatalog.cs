/*
 * Builds the dashboard's view of quarantine session folders by combining several sources: each
 * folder's index.csv download records, the audio files on disk with their state prefixes,
 * per-track sidecar metadata files, waiting alternatives, playlist snapshots or CSV pools, locks
 * and exported copies. ListSessions and GetSession are the read paths. Summarize produces
 * per-folder counts, while GetSession assembles ordered track rows from index records, unmatched
 * audio, alternatives and unseen playlist tracks, then layers numbers, shares, locks, export flags
 * and phantom state on top. The other public methods resolve a session and file by name, then
 * change state through AudioRemoval, SessionReview, AlternativeChoice, the rejected-sources store
 * or sidecar writes. File reads and callback reads share one semaphore capped at 64 concurrent
 * operations.
 */
using System.Collections.Concurrent;
using EvdaVo.HydraTION.Data;
using static EvdaVo.HydraTION.Data.PoolReader;
using EvdaVo.HydraTION.Export;
using EvdaVo.HydraTION.I18n;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>
/// quarantineRoot is the folder whose non-hidden subfolders are sessions. Without an archive, no
/// session counts as archived. Without a trash, GetSession never raises its trash flag, and a
/// rejection that asks for the trash passes a NoSystemTrash instead.
/// </summary>
public sealed class SessionCatalog(string quarantineRoot, AudioRemoval audio,
    SessionArchive? archive = null, ISystemTrash? trash = null)
{
    private string _quarantineRoot = quarantineRoot;
    private AudioRemoval _audio = audio;
    private SessionArchive? _archive = archive;
    private ISystemTrash? _trash = trash;

    /// <summary>
    /// Upper bound on simultaneous throttled reads; the semaphore below starts with all 64 slots
    /// free and its maximum is also 64.
    /// </summary>
    private const int SessionCatalogMaxConcurrentFileOpens = 64;

    private readonly SemaphoreSlim _fileOpenSemaphore = new SemaphoreSlim(
        SessionCatalogMaxConcurrentFileOpens, SessionCatalogMaxConcurrentFileOpens);

    /// <summary>
    /// One SessionReview is created per catalog from the audio parameter and reused for every Sync,
    /// Peek, Decide, CurrentFile and Alternatives call, so all requests on this catalog go through
    /// the same instance.
    /// </summary>
    private readonly SessionReview review = audio.NewReview();

    private readonly AlternativeChoice choice = new(audio);

    private readonly ExportedCopies exportedCopies = new(audio);

    /// <summary>
    /// Public status that GetSession gives to playlist tracks which have no index row or audio but
    /// do have an entry in the transfer-round map; WithDefinitionState lets such rows be edited.
    /// </summary>
    public const string TransferFailedStatus = "TransferFailed";

    /// <summary>
    /// Status that SetPhantomStatus appends to index.csv on rejection. LatestRecordPerTrack lets a
    /// trailing row with this status win its group, and GetSession and Summarize then drop it from
    /// the visible rows.
    /// </summary>
    private const string RejectedStatus = "Rejected";

    /// <summary>
    /// Status for playlist tracks with no index row, audio or transfer round; ApplyPlaylist reports
    /// the number of rows still carrying it as pending.
    /// </summary>
    private const string NewStatus = "New";

    public string QuarantineRoot => _quarantineRoot;

    /// <summary>
    /// Runs read while holding one semaphore slot. Wait blocks the calling thread until a slot is
    /// free, and the finally block returns the slot even when read throws, so an exception never
    /// reduces the capacity.
    /// </summary>
    private T ThrottledRead<T>(Func<T> read)
    {
        _fileOpenSemaphore.Wait();
        try { return read(); }
        finally { _fileOpenSemaphore.Release(); }
    }

    /// <summary>
    /// Sidecar reads pass through the throttle; callers treat a null result as no sidecar.
    /// </summary>
    private TrackMetadata? ReadMetadataThrottled(string path)
        => ThrottledRead(() => TrackMetadata.Read(path));

    /// <summary>
    /// Reads the folder's index.csv; callers rely on file order and take Last or LastOrDefault as
    /// the newest matching entry.
    /// </summary>
    private List<DownloadRecord> ReadIndexThrottled(string directory)
        => ThrottledRead(() => new DownloadIndexService(
            Path.Combine(directory, "index.csv")).ReadRecords());

    /// <summary>
    /// ToList runs inside the throttle, so the slot is held for the whole enumeration rather than
    /// released before lazy iteration begins.
    /// </summary>
    private List<string> EnumerateFilesThrottled(string directory, string searchPattern = "*")
        => ThrottledRead(() => Directory.EnumerateFiles(directory, searchPattern).ToList());

    /// Ścieżki aktualnego CSV listy mogą się zmienić w połowie żądania.
    public Func<string, IReadOnlyDictionary<string, CsvPool>>? CsvPools { get; set; }

    /// Rundy transferu uczestników listy przeliczane tym samym świeżym poolem,
    /// z którego przychodzi definicja wiersza.
    public Func<string, IReadOnlyDictionary<string, TransferRoundInfo>>? TransferRounds { get; set; }

    /// Udział sukcesu poolu per uczestnik, liczony świeżo przy każdym odczycie:
    /// pula rośnie między runami, utrwalona kopia stawałaby się nieaktualna.
    public Func<string, IReadOnlyDictionary<string, SuccessShare>>? SuccessShares { get; set; }

    /// Lekki odczyt numerów z poolu folderu i listy — bez ładowania pełnego
    /// CSV przy każdym GET. Brak poolu = bez numerów, nie błąd.
    public Func<string, FolderNumbers>? Numbers { get; set; }

    /// <summary>
    /// Attaches a Number to each row from the folder's FolderNumbers. When Numbers is unset, or its
    /// call throws anything but cancellation, the rows come back unchanged, so a failed lookup
    /// leaves rows without numbers instead of failing the page.
    /// </summary>
    private List<SessionTrack> WithNumbers(string directory, List<SessionTrack> tracks)
    {
        if (Numbers is null) return tracks;
        FolderNumbers numbers;
        try { numbers = ThrottledRead(() => Numbers(PoolSeeder.FolderKeyOf(directory))); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return tracks; }

        return tracks.Select(t =>
        {
            // Lookup names are the pool entry key of title and artist, plus the name key of the
            // prefix-free base name when the row has audio. The last URL segment is passed as the
            // id: '.../track/abc' gives 'abc', while an empty URL gives an empty string.
            var key = PoolCsv.EntryKey(t.Title, t.Artist);
            var names = t.FileName is { } f
                ? new[] { key, FolderNumbers.NameKey(StatePrefix.BaseNameOf(f)) }
                : new[] { key };
            return t with { Number = numbers.Find(t.SpotifyUrl.Split('/').LastOrDefault(), names) };
        }).ToList();
    }

    /// <summary>
    /// Same fallback as WithNumbers: an unset callback or a non-cancellation failure yields an
    /// empty map, which GetSession treats as no shares.
    /// </summary>
    private IReadOnlyDictionary<string, SuccessShare> LoadSuccessShares(string directory)
    {
        if (SuccessShares is null) return new Dictionary<string, SuccessShare>();
        try { return ThrottledRead(() => SuccessShares(PoolSeeder.FolderKeyOf(directory))); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return new Dictionary<string, SuccessShare>(); }
    }

    /// <summary>
    /// An empty map turns every unmatched playlist track into a New row rather than a
    /// TransferFailed one, and Summarize then counts all of them as pending.
    /// </summary>
    private IReadOnlyDictionary<string, TransferRoundInfo> LoadTransferRounds(string directory)
    {
        if (TransferRounds is null) return new Dictionary<string, TransferRoundInfo>();
        try { return ThrottledRead(() => TransferRounds(PoolSeeder.FolderKeyOf(directory))); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new Dictionary<string, TransferRoundInfo>();
        }
    }

    /// Nowo rozpoznana lista dokłada swoje wpisy do poolu zanim taby
    /// fantomowe czytają ustalenia „out of scope” per run.
    public Action<string, IReadOnlyList<PlaylistTrack>>? MergePool { get; set; }

    /// <summary>
    /// folderKey narrows the pool callback to one folder; ListSessions passes null. Any exception
    /// here, cancellation included, falls back to the shared EmptyPools map.
    /// </summary>
    private IReadOnlyDictionary<string, CsvPool> LoadCsvPools(string? folderKey = null)
    {
        if (CsvPools is null) return EmptyPools;
        try { return ThrottledRead(() => CsvPools(folderKey)); }
        catch (Exception) { return EmptyPools; }
    }

    /// <summary>
    /// Chooses the playlist definition for a folder. Without a pool entry, the folder's snapshot
    /// file is read as is. A CSV pool becomes a snapshot directly, while any other pool is first
    /// laid over the folder's current snapshot through OnCurrentPlaylist. In both pool cases, the
    /// folder's creation time in UTC becomes the snapshot's timestamp.
    /// </summary>
    private PlaylistSnapshot? DefinitionsOf(string directory,
        IReadOnlyDictionary<string, CsvPool> pools)
    {
        if (!pools.TryGetValue(PoolSeeder.FolderKeyOf(directory), out var pool))
            return ThrottledRead(() => PlaylistSnapshot.Read(directory));
        return (pool.IsCsv ? pool : pool.OnCurrentPlaylist(
                ThrottledRead(() => PlaylistSnapshot.Read(directory))!))
            .AsSnapshot(new DateTimeOffset(Directory.GetCreationTimeUtc(directory), TimeSpan.Zero));
    }

    /// <summary>
    /// Numbers every non-hidden folder, starting at 1, by creation time and then by
    /// case-insensitive name, before filtering. A session therefore keeps its number in both the
    /// active and the archived list. Example: folders A (oldest), B and archived C get 1, 2 and 3;
    /// the active list shows A=1 and B=2, and the archived list shows C=3. The result is sorted
    /// newest activity first.
    /// </summary>
    public IReadOnlyList<SessionSummary> ListSessions(bool archived = false)
    {
        // A missing root yields an empty list instead of an exception from EnumerateDirectories.
        if (!Directory.Exists(_quarantineRoot)) return [];

        // Pools are loaded once for the whole listing and handed to every Summarize call.
        var pools = LoadCsvPools();
        // Archive entries are keyed by session name with ordinal comparison; ToDictionary throws
        // if the archive reports the same name twice.
        var entries = (_archive?.Entries() ?? [])
            .ToDictionary(e => e.SessionName, e => e, StringComparer.Ordinal);
        var folders = Directory.EnumerateDirectories(_quarantineRoot)
            .Where(d => !Path.GetFileName(d).StartsWith('.'))
            .Select(d => (d, Created: Directory.GetCreationTimeUtc(d), Name: Path.GetFileName(d)))
            .OrderBy(d => d.Created)
            .ThenBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
            .Select((d, index) => (d.d, number: index + 1,
                entries.GetValueOrDefault(SessionArchive.Key(d.Name))));
        // The categorization dictionary is resolved at most once per listing, and only if some
        // folder has unprefixed audio, because CountSidecars reads Value only in that case; a null
        // result is cached as well.
        var dictionary = new Lazy<CategorizationDictionary?>(ResolveDictionary);
        return folders
            .Where(d => (d.Item3 is not null) == archived)
            .Select(d => Summarize(d.d, dictionary, pools) with
                { Number = d.number, Archived = d.Item3 is not null, ArchivedAtUtc = d.Item3?.ArchivedAt })
            .OrderByDescending(s => s.LastActivityUtc)
            .ToList();
    }

    /// <summary>
    /// Without an archive, every session counts as not archived.
    /// </summary>
    public bool IsArchived(string sessionName) => _archive?.IsArchived(sessionName) ?? false;

    /// <summary>
    /// Locks and unlocks by the audio's prefix-free base name, so a lock survives prefix changes.
    /// When the file is no longer in the folder, only unlocking is accepted, and only if the store
    /// already holds a lock for that name. Locking a missing file, or unlocking a name that has no
    /// lock, throws.
    /// </summary>
    public LockChange SetLock(string sessionName, string fileName, bool locked)
    {
        var directory = ResolveSessionDirectory(sessionName)
            ?? throw DomainError.Of<FileNotFoundException>(m => new FileNotFoundException(m), "msg.err.session_missing_unnamed");
        // The lock scope is the resolved folder's own name, which can differ from the requested
        // name when ResolveSessionDirectory matched it by lock key.
        var session = Path.GetFileName(directory);
        if (ResolveFileInSession(directory, fileName) is { } path)
            return _audio.SetLock(session, StatePrefix.BaseNameOf(path), locked);
        // Audio usunięte, blokada zostaje w store: wyjęcie pozycji z listy
        // nie może skutkować usunięciem nagrania za plecami operatora.
        if (!locked && _audio.LockedBaseNames(session).Contains(AudioRemoval.LockKey(fileName)))
            return _audio.SetLock(session, fileName, false);
        throw DomainError.Of<ArgumentException>(m => new ArgumentException(m), "msg.err.file_missing_in_session", ("file", fileName), ("session", sessionName));
    }

    /// <summary>
    /// Starts from the lock keys of the session's exported copies and removes every audio file
    /// whose sidecar sets ExportCopyOlder. The result holds keys whose exported copy is not flagged
    /// that way. An empty key set returns at once, without listing the folder.
    /// </summary>
    private HashSet<string> ExportedSessionFiles(string directory)
    {
        var keys = exportedCopies.OfSessionFiles(Path.GetFileName(directory));
        if (keys.Count == 0) return keys;
        foreach (var file in ListAudioFiles(directory))
            if (ReadMetadataThrottled(TrackMetadata.SidecarPath(directory, file.BaseName))?.ExportCopyOlder == true)
                keys.Remove(AudioRemoval.LockKey(file.BaseName));
        return keys;
    }

    /// <summary>
    /// Marks a manually phantomized row as restoring by rewriting its sidecar. The row is found by
    /// Spotify id suffix, or, when no id is given, among rows without a URL by the entry key of
    /// title and artist. Nothing changes when the session, the row or the sidecar is missing, or
    /// when the sidecar does not report IsFileGone. ExportCopyOlder is forced to true only when an
    /// exported copy exists; otherwise the stored value is kept.
    /// </summary>
    public void BeginRestore(string sessionName, string? spotifyId, string artist, string title)
    {
        if (ResolveSessionDirectory(sessionName) is not { } directory) return;
        var key = PoolCsv.EntryKey(title, artist);
        // GetSession builds the full table here, so ManualPhantom reflects the current files and
        // sidecars.
        var track = GetSession(sessionName)?.Tracks.FirstOrDefault(t => t.ManualPhantom &&
            (string.IsNullOrEmpty(spotifyId) ? t.SpotifyUrl.Length == 0 && PoolCsv.EntryKey(t.Title, t.Artist) == key
                : t.SpotifyUrl.EndsWith("/" + spotifyId, StringComparison.Ordinal)));
        if (track is null) return;
        // A phantom has no audio, so its sidecar is located by the base name built from the row's
        // artist and title.
        var baseName = DownloaderPaths.TrackBaseName(track.Artist, track.Title);
        var path = TrackMetadata.SidecarPath(directory, baseName);
        if (TrackMetadata.Read(path) is not { IsFileGone: true } current) return;
        var copy = exportedCopies.Contains(Path.GetFileName(directory), baseName, false);
        (current with
        {
            FileState = "restoring",
            ExportCopyOlder = copy ? true : current.ExportCopyOlder,
        }).Write(path);
    }

    /// <summary>
    /// Decides whether a new search is offered (Fades) and which reason key to show. Rows are
    /// matched as in BeginRestore, and the checks run in order: a manual phantom decides first,
    /// then any Exported row refuses, then a Downloaded row without a file decides; anything else
    /// gives (false, null). Example: a phantom with a waiting alternative gives (true,
    /// "search_waiting"), and a locked phantom without one gives (true, "search_protected").
    /// </summary>
    public (bool Fades, string? Reason) SearchAgainState(string sessionName, string? spotifyId, string artist, string title)
    {
        var key = PoolCsv.EntryKey(title, artist);
        var rows = (GetSession(sessionName)?.Tracks ?? []).Where(t => string.IsNullOrEmpty(spotifyId)
            ? t.SpotifyUrl.Length == 0 && PoolCsv.EntryKey(t.Title, t.Artist) == key
            : t.SpotifyUrl.EndsWith("/" + spotifyId, StringComparison.Ordinal)).ToList();
        if (rows.FirstOrDefault(t => t.ManualPhantom) is { } phantom)
            return (true, phantom.Alternative is not null ? "search_waiting"
                : phantom.Locked ? "search_protected" : null);
        if (rows.Any(t => t.Status == "Exported")) return (false, "search_exported");
        // This branch applies only when no matching row has a file. The first Downloaded row
        // decides, and an exported copy is checked before the lock.
        if (!rows.Any(t => t.FileName is not null) && rows.FirstOrDefault(t => t.Status == "Downloaded") is { } downloaded)
            return (true, downloaded.Alternative is not null ? "search_waiting"
                : downloaded.CopyInExport ? "search_exported"
                : downloaded.Locked ? "search_protected" : null);
        return (false, null);
    }

    /// <summary>
    /// Checks in a fixed order whether the audio may become a phantom and returns the first
    /// refusal: archived session, missing file, waiting alternative, lock, several definitions
    /// sharing the name, no usable download source, then manually attached audio. When nothing
    /// refuses, the rules carry whether an exported copy exists and every audio path with the same
    /// lock key.
    /// </summary>
    public PhantomRules PhantomState(string sessionName, string fileName)
    {
        if (IsArchived(sessionName)) return new PhantomRules("archived");
        var directory = ResolveSessionDirectory(sessionName);
        var path = directory is null ? null : ResolveFileInSession(directory, fileName);
        if (path is null || !File.Exists(path)) return new PhantomRules("no_file");
        var baseName = StatePrefix.BaseNameOf(path);
        var key = AudioRemoval.LockKey(baseName);

        // directory is not null here, because a null directory already led to no_file above.
        if (review.Alternatives(directory!).Any(a => AudioRemoval.LockKey(a.BaseName) == key))
            return new PhantomRules("waiting");
        if (_audio.IsLocked(sessionName, baseName)) return new PhantomRules("protected");

        var session = GetSession(sessionName);
        // Definitions are de-duplicated by Spotify id, or by entry key when the id is empty, so
        // one track listed twice counts once. Two distinct definitions with this lock key refuse
        // with the second one's title.
        var definition = DefinitionsOf(directory!, LoadCsvPools(PoolSeeder.FolderKeyOf(directory!)))?.Tracks.Where(t => t is not null
                && AudioRemoval.LockKey(DownloaderPaths.TrackBaseName(t.Artist, t.Title)) == key)
            .DistinctBy(t => string.IsNullOrEmpty(t.SpotifyId) ? PoolCsv.EntryKey(t.Title, t.Artist) : t.SpotifyId).ToList() ?? [];
        if (definition.Count > 1) return new PhantomRules("shared", definition[1].Title);

        // The newest Downloaded index row for the lock key supplies the source. It is unusable
        // when it has neither a URL nor both artist and title. The session must also have a
        // playlist URL or a CSV file name.
        var record = ReadIndexThrottled(directory!)
            .LastOrDefault(r => AudioRemoval.LockKey(r.TrackBaseName) == key && r.Status == "Downloaded");
        if (record is null || record.SpotifyUrl.Length == 0 && (record.Artist.Length == 0 || record.Title.Length == 0)
            || (session!.Summary.PlaylistUrl is null && session.Summary.CsvFileName is null))
            return new PhantomRules("no_source");
        // Manually attached audio is refused with the same no_source reason.
        if (_audio.IsManuallyAttached(directory!, baseName)) return new PhantomRules("no_source");

        var exported = exportedCopies.Contains(sessionName, baseName, false);
        // All audio with the same lock key is collected, for example one track present in two
        // formats, so MakePhantom handles them together.
        var audio = ListAudioFiles(directory!).Where(f => AudioRemoval.LockKey(f.BaseName) == key)
            .Select(f => Path.Combine(directory!, f.FileName)).ToList();
        return new PhantomRules(Refusal: null, Exported: exported, Files: audio);
    }

    /// <summary>
    /// Holds the export removal handle for the whole call; a null handle means an export is
    /// running, and nothing changes. PhantomState is then re-evaluated, then the caller's busy
    /// check runs, then exported tracks are compared with their ready copies. Only after all of
    /// that does AudioRemoval remove the files and write an empty sidecar with artist and title
    /// from the newest Downloaded index row.
    /// </summary>
    public PhantomRules MakePhantom(string sessionName, string fileName, ExportExclusion exports,
        Func<string, string, bool> busy)
    {
        // The using declaration disposes the handle on every return and throw below.
        using var removal = exports.TryRemoval();
        if (removal is null) return new PhantomRules("export_running");
        var rules = PhantomState(sessionName, fileName);
        if (rules.Refusal is not null) return rules;
        var directory = ResolveSessionDirectory(sessionName)!;
        var baseName = StatePrefix.BaseNameOf(rules.Files[0]);
        if (busy(directory, AudioRemoval.LockKey(baseName)))
            return new PhantomRules("busy");
        // An exported track proceeds only when the check reports Ready; Missing refuses with
        // no_copy and any other outcome refuses with other_version.
        if (rules.Exported) switch (PhantomCopyCheck.Check(rules.Files,
            exportedCopies.ReadyPaths(sessionName, baseName), _quarantineRoot))
        {
            case PhantomCopy.Ready: break;
            case PhantomCopy.Missing: return new PhantomRules("no_copy");
            default: return new PhantomRules("other_version");
        }
        // Last rather than LastOrDefault: PhantomState already refused with no_source when no
        // matching Downloaded row existed.
        var record = ReadIndexThrottled(directory)
            .Last(r => AudioRemoval.LockKey(r.TrackBaseName) == AudioRemoval.LockKey(baseName)
                && r.Status == "Downloaded");
        var removed = _audio.MakePhantom(sessionName, baseName, rules.Files,
            TrackMetadata.SidecarPath(directory, baseName),
            TrackMetadata.Empty(record.Artist, record.Title, null));
        // Locked and RemovalFailed outcomes become exceptions naming the affected files; on
        // success, the evaluated rules are returned.
        if (removed.Result == RemovalResult.SkippedLocked)
            throw new AudioLockedException(rules.Files.Select(Path.GetFileName).OfType<string>().ToList());
        if (removed.Result == RemovalResult.Failed)
            throw new AudioRemovalFailedException(RemovalKind.Phantomization,
                Path.GetFileName(removed.FailedPath ?? rules.Files[0]),
                rules.Files.Count, removed.Detail);
        return rules;
    }

    /// <summary>
    /// Builds the track table in passes: index records first, then audio without an index row, then
    /// waiting alternatives attached to matching rows, then playlist tracks matched neither by URL
    /// nor by base name. The list is then ordered by playlist position and gains success shares,
    /// locks, export-copy flags, manual-phantom and older-export marks, definition state and
    /// numbers. Returns null for an unknown session.
    /// </summary>
    public SessionDetail? GetSession(string name)
    {
        var directory = ResolveSessionDirectory(name);
        if (directory is null) return null;
        var pools = LoadCsvPools(PoolSeeder.FolderKeyOf(directory));
        var summary = Summarize(directory, pools: pools);

        var files = ListAudioFiles(directory);
        var records = ReadIndexThrottled(directory);
        var csvPool = pools.GetValueOrDefault(PoolSeeder.FolderKeyOf(directory));
        // Index rows are filtered in sequence: alternative records yield to primary ones with the
        // same key, only the latest record per key is kept, Rejected rows are removed, and
        // NotFound rows that the pool supersedes are dropped unless their audio is present.
        var indexRows = WithoutSuperseded(LatestRecordPerTrack(PrimaryRecords(records))
            .Where(r => r.Status != RejectedStatus).ToList(), csvPool, files);
        var rejected = new RejectedSourcesStore(directory).ReadAll();

        var snapshot = DefinitionsOf(directory, pools);
        // Playlist positions are indexed twice, by Spotify id for tracks that have one and by
        // case-insensitive base name for tracks that do not; when a key repeats, the first
        // position wins.
        var definitionByUrl = (snapshot?.Tracks ?? []).Where(t => t is not null && !string.IsNullOrEmpty(t.SpotifyId))
            .GroupBy(t => t.SpotifyId).ToDictionary(g => g.Key, g => g.First().Position);
        var definitionByName = (snapshot?.Tracks ?? []).Where(t => t is not null && string.IsNullOrEmpty(t.SpotifyId))
            .GroupBy(t => DownloaderPaths.TrackBaseName(t.Artist, t.Title), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Position, StringComparer.OrdinalIgnoreCase);
        var tracks = new List<SessionTrack>();
        var matchedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Keeps the URL and position of the first index row per base name. A second file with the
        // same base name can then still be placed: with 'A - B.flac', 'A - B.mp3' and one index
        // row, the row takes the first listed file, and the other becomes its own row with the
        // same URL and position.
        var trackKeys = new Dictionary<string, (string Url, int? Position)>(StringComparer.OrdinalIgnoreCase);

        var transferRounds = LoadTransferRounds(directory);

        foreach (var record in indexRows)
        {
            var baseName = DownloaderPaths.TrackBaseName(record.Artist, record.Title);
            // Prefiks od ostatniego widzenia jest informacją, nie prawdą —
            // w tabeli zawsze widać stan bieżący z pliku na dysku.
            var fileOnDisk = files.FirstOrDefault(f => string.Equals(f.BaseName, baseName, StringComparison.OrdinalIgnoreCase));
            if (fileOnDisk is not null) matchedFiles.Add(fileOnDisk.FileName);
            // Position comes from the Spotify id in the URL's last segment, then from the base
            // name, and is otherwise null.
            int? position = definitionByUrl.TryGetValue(record.SpotifyUrl.Split('/').LastOrDefault() ?? "", out var p) ? p
                : definitionByName.TryGetValue(baseName, out var q) ? q : null;
            trackKeys.TryAdd(baseName, (record.SpotifyUrl, position));
            var metadata = ReadMetadataThrottled(TrackMetadata.SidecarPath(directory, baseName));
            // An exported path is used only when the audio is gone from the folder, the sidecar
            // does not report IsFileGone, and the exported file still exists. The row then shows
            // status Exported and the exported file's name.
            string? exportedPath = fileOnDisk is null && metadata is { IsFileGone: false } g
                && g.ExportedPath is { } e && File.Exists(e) ? e : null;
            // Status follows the disk first: Downloaded when a file matches, Exported when an
            // exported file exists, otherwise the record's own status. Metadata is summarized only
            // when the sidecar holds more than review state.
            tracks.Add(new SessionTrack(record.Title, record.Artist, DurationText.Format(record.Duration), record.SpotifyUrl,
                fileOnDisk is not null ? "Downloaded" : exportedPath is not null ? "Exported" : record.Status,
                fileOnDisk?.FileName ?? (exportedPath is not null ? Path.GetFileName(exportedPath) : null), fileOnDisk?.Prefix,
                record.DownloadedAtUtc,
                metadata is { CarriesOnlyReviewState: false } ? MetadataSummary.From(metadata) : null,
                record.SourceUsername.Length > 0 ? record.SourceUsername : null,
                record.SourceFilename.Length > 0 ? RejectedSource.RemoteBaseNameOf(record.SourceFilename) : null,
                rejected.Count(r => r.TrackBaseName.Equals(baseName, StringComparison.OrdinalIgnoreCase)), position, exportedPath));
        }

        // Audio na dysku bez wiersza indeksu.
        foreach (var file in files.Where(f => !matchedFiles.Contains(f.FileName)))
        {
            // Names of unindexed files are split at the first ' - ' into artist and title, so 'A -
            // B - C' gives artist 'A' and title 'B - C'. A name without the separator becomes the
            // title, with an empty artist.
            var parts = file.BaseName.Split(" - ", 2);
            var metadata = ReadMetadataThrottled(TrackMetadata.SidecarPath(directory, file.BaseName));
            var (key, position) = trackKeys.TryGetValue(file.BaseName, out var known) ? known : ("", null);
            tracks.Add(new SessionTrack(parts.Length == 2 ? parts[1] : file.BaseName, parts.Length == 2 ? parts[0] : "", "", key,
                "Downloaded", file.FileName, file.Prefix, File.GetLastWriteTimeUtc(Path.Combine(directory, file.FileName)),
                metadata is { CarriesOnlyReviewState: false } ? MetadataSummary.From(metadata) : null,
                null, null, 0, position));
        }

        // Each waiting alternative attaches to the first row without an alternative whose audio
        // has the same lock key, else to one whose artist and title form that key. If neither
        // exists, a Downloaded row without a file is added to carry it.
        foreach (var alternative in review.Alternatives(directory))
        {
            var key = AudioRemoval.LockKey(alternative.BaseName);
            var index = tracks.FindIndex(t => t.Alternative is null && t.FileName is { } f
                && AudioRemoval.LockKey(StatePrefix.BaseNameOf(f)) == key);
            if (index < 0) index = tracks.FindIndex(t => t.Alternative is null
                && AudioRemoval.LockKey(DownloaderPaths.TrackBaseName(t.Artist, t.Title)) == key);
            if (index < 0)
            {
                var parts = alternative.BaseName.Split(" - ", 2);
                tracks.Add(new SessionTrack(parts.Length == 2 ? parts[1] : alternative.BaseName, parts.Length == 2 ? parts[0] : "", "", "",
                    "Downloaded", null, null, File.GetLastWriteTimeUtc(alternative.Path),
                    null, null, null, 0));
                index = tracks.Count - 1;
            }
            tracks[index] = tracks[index] with { Alternative = DescribeAlternative(directory, alternative, records) };
        }

        // Known URLs and base names include the rows added for audio and alternatives, so a
        // playlist track matched by any of them is not listed twice.
        var byUrl = tracks.Where(t => t.SpotifyUrl.Length > 0).GroupBy(t => t.SpotifyUrl).ToDictionary(g => g.Key, g => g.First());
        var byBaseName = tracks.GroupBy(t => DownloaderPaths.TrackBaseName(t.Artist, t.Title), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var unknown = UnknownPlaylistTracks(snapshot, byUrl.Keys.ToHashSet(), byBaseName.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase));
        // Unmatched playlist tracks with an entry in the transfer-round map become TransferFailed
        // rows carrying the round's attempt count and pending flag; the rest become New. Both
        // kinds use the snapshot's timestamp.
        tracks.AddRange(unknown.Select(st => transferRounds.TryGetValue(RoundKey.Of(st.Title, st.Artist),
            out var t)
            ? new SessionTrack(st.Title, st.Artist, st.Duration,
                string.IsNullOrEmpty(st.SpotifyId) ? "" : SpotifyTrackUrl(st.SpotifyId), TransferFailedStatus, null, null,
                snapshot!.FetchedAtUtc, null, null, null, 0, st.Position, null, TransferFailedQ: t.Q, TransferFailedState: t.InState)
            : new SessionTrack(st.Title, st.Artist, st.Duration,
                string.IsNullOrEmpty(st.SpotifyId) ? "" : SpotifyTrackUrl(st.SpotifyId), NewStatus, null, null, snapshot!.FetchedAtUtc,
                null, null, null, 0, st.Position)));
        // Rows are reordered only when some definition has a Spotify id: rows without a position
        // go last, and ties are broken by download time. Otherwise the order of the passes above
        // is kept.
        if (definitionByUrl.Count > 0)
            tracks = tracks.OrderBy(t => t.Position ?? int.MaxValue)
                .ThenBy(t => t.DownloadedAtUtc).ToList();
        var shares = LoadSuccessShares(directory);
        if (shares.Count > 0) tracks = tracks.Select(t =>
            shares.TryGetValue(RoundKey.Of(t.Title, t.Artist), out var s) ? t with { SuccessShare = s } : t
        ).ToList();
        // Locks are keyed by the folder name and matched through TrackBaseOf, which returns no key
        // for Exported rows, so those rows are never shown as locked.
        var lockedNames = _audio.LockedBaseNames(Path.GetFileName(directory));
        if (lockedNames.Count > 0) tracks = tracks.Select(t =>
            TrackBaseOf(t) is { } key && lockedNames.Contains(key) ? t with { Locked = true } : t).ToList();
        // Rows with audio get ExportCopy from the set filtered by ExportedSessionFiles, and rows
        // without audio get CopyInExport from the unfiltered Keys set. Nothing is set when the
        // session has no copy keys.
        var exportedKeys = ExportedSessionFiles(directory);
        var copyKeys = exportedCopies.Keys(Path.GetFileName(directory), true);
        if (copyKeys.Count > 0) tracks = tracks.Select(t =>
            TrackBaseOf(t) is not { } key ? t
            : t.FileName is not null ? (exportedKeys.Contains(key) ? t with { ExportCopy = true } : t)
            : (copyKeys.Contains(key) ? t with { CopyInExport = true } : t)).ToList();
        // A Downloaded row without a file becomes a manual phantom when the sidecar found by its
        // artist and title reports IsFileGone.
        tracks = tracks.Select(t => t.FileName is null && t.Status == "Downloaded"
            && ReadMetadataThrottled(TrackMetadata.SidecarPath(directory, DownloaderPaths.TrackBaseName(t.Artist, t.Title)))
                ?.IsFileGone == true ? t with { ManualPhantom = true } : t).ToList();
        // Rows with audio, except Exported ones, get ExportOlder from their sidecar's
        // ExportCopyOlder flag.
        tracks = tracks.Select(t =>
            t.FileName is { } audioName && t.Status != "Exported"
            && ReadMetadataThrottled(TrackMetadata.SidecarPath(directory, StatePrefix.BaseNameOf(audioName)))
                is { ExportCopyOlder: true }
                ? t with { ExportOlder = true } : t).ToList();

        // The first index row with a source playlist URL supplies the playlist name and URL; the
        // URL is withheld when the summary sets CosineSource.
        var sourceRecord = indexRows.FirstOrDefault(r => !string.IsNullOrEmpty(r.SourcePlaylistUrl));
        var playlistUrl = summary.CosineSource ? null : sourceRecord?.SourcePlaylistUrl;
        // The trash flag requires a configured trash, some row whose sidecar carries phantom
        // status "nierozpoznany", and trash content for this folder.
        return new SessionDetail(summary,
            WithNumbers(directory, WithDefinitionState(tracks, snapshot, csvPool)), sourceRecord?.SourcePlaylistName, playlistUrl,
            _trash is not null && tracks.Any(t => t.Metadata?.PhantomStatus == "nierozpoznany") && _trash.HasTrashFor(directory));
    }

    /// <summary>
    /// Sets the review state of a primary audio file. The prefix must be empty or one of
    /// StatePrefix.Codes. A missing file whose name matches an exported copy gets the
    /// frozen-exported error, and files in the alternative folder get the missing-file error.
    /// Returns the resolved file name from before the decision.
    /// </summary>
    public string SetPrefix(string sessionName, string fileName, string prefix)
    {
        if (prefix.Length > 0 && !StatePrefix.Codes.Contains(prefix))
            throw new ArgumentException($"Nieznany prefiks: '{prefix}'. Dozwolone: K, X, Z albo pusty.");
        var directory = ResolveSessionDirectory(sessionName)
            ?? throw DomainError.Of<FileNotFoundException>(m => new FileNotFoundException(m), "msg.err.session_missing", ("session", sessionName));
        var audio = ResolveSessionAudioFile(sessionName, fileName)
            ?? throw (ResolveFileInSession(directory, fileName) is null && ResolveExportedPath(directory, fileName) is not null
                ? DomainError.Of<ArgumentException>(m => new ArgumentException(m), "msg.err.file_exported_frozen", ("file", fileName))
                : DomainError.Of<ArgumentException>(m => new ArgumentException(m), "msg.err.file_missing_in_session", ("file", fileName), ("session", sessionName)));
        var path = audio;
        var name = Path.GetFileName(path);
        if (SessionReview.IsInAlternativeDirectory(path))
            throw DomainError.Of<ArgumentException>(m => new ArgumentException(m), "msg.err.file_missing_in_session", ("file", fileName), ("session", sessionName));

        // SessionReview applies the state; the code it returns, together with the requested
        // prefix, decides whether the rejected-sources store is touched.
        var code = StatePrefix.CodeOf(review.Decide(directory, name, StatePrefix.StateOf(prefix)));

        var baseName = StatePrefix.BaseNameOf(path);
        // When either side is X, the newest Downloaded row with a source user for this base name,
        // outside the alternative folder, is looked up. Prefix X adds that source as a
        // ManualDismissal, and any other prefix removes it. Without such a row, the store is
        // unchanged.
        if (prefix == "X" || code == "X")
        {
            var store = new RejectedSourcesStore(directory);
            var statuses = ReadIndexThrottled(directory).LastOrDefault(r =>
                r.Status == "Downloaded" && r.SourceUsername.Length > 0
                // Rejection is meant for the audio, not for its alternative.
                && !SessionReview.IsInAlternativeDirectory(r.FilePath)
                && r.TrackBaseName.Equals(baseName, StringComparison.OrdinalIgnoreCase));
            if (statuses is not null)
            {
                if (prefix == "X")
                    store.Add(new RejectedSource(baseName, statuses.SourceUsername, statuses.SourceFilename,
                        DateTimeOffset.UtcNow, RejectReason.Manual));
                else store.Remove(baseName, statuses.SourceUsername, statuses.SourceFilename);
            }
        }

        return name;
    }

    /// <summary>
    /// Public access to the same name checks and lock-key matching as the private resolver.
    /// </summary>
    public string? ResolveDirectory(string sessionName) => ResolveSessionDirectory(sessionName);

    /// <summary>
    /// Produces the URL form stored in index rows, so snapshot ids can be compared with record
    /// URLs.
    /// </summary>
    private static string SpotifyTrackUrl(string spotifyId) => $"https://open.spotify.com/track/{spotifyId}";

    /// Track playlisty niepasujący do żadnego wiersza indeksu ani audio na dysku.
    private static IEnumerable<PlaylistSnapshotTrack> UnknownPlaylistTracks(
        PlaylistSnapshot? snapshot, IReadOnlySet<string> knownUrls, IReadOnlySet<string> knownBaseNames) =>
        (snapshot?.Tracks ?? []).Where(st => st is not null
            && (string.IsNullOrEmpty(st.SpotifyId) || !knownUrls.Contains(SpotifyTrackUrl(st.SpotifyId)))
            && !knownBaseNames.Contains(DownloaderPaths.TrackBaseName(st.Artist, st.Title)));

    /// <summary>
    /// The order matters: the snapshot is written and MergePool runs before phantom detection and
    /// before GetSession counts New rows, so both see the new playlist.
    /// </summary>
    public PlaylistUpdateResult ApplyPlaylist(string sessionName, IReadOnlyList<PlaylistTrack> playlistTracks)
    {
        var directory = ResolveSessionDirectory(sessionName)
            ?? throw DomainError.Of<FileNotFoundException>(m => new FileNotFoundException(m), "msg.err.session_missing", ("session", sessionName));
        PlaylistSnapshot.FromTracks(playlistTracks).Write(directory);
        MergePool?.Invoke(directory, playlistTracks);

        var (phantoms, missing) = DetectPhantoms(sessionName, playlistTracks);
        var pending = GetSession(sessionName)!.Tracks.Count(t => t.Status == NewStatus);
        return new PlaylistUpdateResult(playlistTracks.Count, pending, phantoms, missing);
    }

    /// <summary>
    /// Compares each distinct audio base name whose sidecar has a Spotify track id with the
    /// playlist, by id or by case-insensitive base name. Sidecars already marked "zachowany" or
    /// "odrzucony" are skipped. A returning track has its status cleared, and a newly absent one is
    /// marked "nierozpoznany". Returns new phantoms and all absent tracks: one already-marked and
    /// one newly dropped track give (1, 2).
    /// </summary>
    public (int, int) DetectPhantoms(string sessionName, IReadOnlyList<PlaylistTrack> playlistTracks)
    {
        var directory = ResolveSessionDirectory(sessionName)
            ?? throw DomainError.Of<FileNotFoundException>(m => new FileNotFoundException(m), "msg.err.session_missing", ("session", sessionName));
        var playlistIds = playlistTracks.Select(t => t.SpotifyId).ToHashSet();
        var playlistBaseNames = playlistTracks.Select(t => DownloaderPaths.TrackBaseName(t.PrimaryArtist, t.Title)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var phantoms = 0;
        var missing = 0;
        foreach (var baseName in ListAudioFiles(directory).Select(f => f.BaseName).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var sidecarPath = TrackMetadata.SidecarPath(directory, baseName);
            var sidecar = ReadMetadataThrottled(sidecarPath);
            if (sidecar is null || string.IsNullOrEmpty(sidecar.SpotifyTrackId)) continue;
            if (sidecar.PhantomStatus is "zachowany" or "odrzucony") continue;

            var identity = playlistIds.Contains(sidecar.SpotifyTrackId)
                || playlistBaseNames.Contains(baseName);
            if (identity && sidecar.PhantomStatus is not null)
                (sidecar with { PhantomStatus = null }).Write(sidecarPath);
            else if (!identity && sidecar.PhantomStatus is null)
            {
                (sidecar with { PhantomStatus = "nierozpoznany" }).Write(sidecarPath);
                phantoms++;
            }
            if (!identity) missing++;
        }
        return (phantoms, missing);
    }

    /// <summary>
    /// Resolves a phantom. "zachowany" rewrites the sidecar with that status and no Spotify id, so
    /// DetectPhantoms skips it later. "odrzucony" removes every audio file with this base name, its
    /// matching alternatives and its sidecar, optionally to the trash, then appends a Rejected
    /// index row when a URL is known. Throws when the sidecar has no phantom status.
    /// </summary>
    public void SetPhantomStatus(string sessionName, string fileName, string status, bool toTrash = false)
    {
        if (status is not ("zachowany" or "odrzucony"))
            throw new ArgumentException($"Nieznany status fantoma: '{status}'. Dozwolone: {"zachowany"}, {"odrzucony"}.");
        var directory = ResolveSessionDirectory(sessionName)
            ?? throw DomainError.Of<FileNotFoundException>(m => new FileNotFoundException(m), "msg.err.session_missing", ("session", sessionName));
        var path = ResolveFileInSession(directory, fileName)
            ?? throw DomainError.Of<ArgumentException>(m => new ArgumentException(m), "msg.err.file_missing_in_session", ("file", fileName), ("session", sessionName));
        var baseName = StatePrefix.BaseNameOf(path);
        var sidecarPath = TrackMetadata.SidecarPath(directory, baseName);
        var sidecar = ReadMetadataThrottled(sidecarPath);
        if (sidecar?.PhantomStatus is null)
            throw DomainError.Of<ArgumentException>(m => new ArgumentException(m), "msg.err.not_a_phantom", ("file", fileName));

        if (status == "zachowany")
        {
            (sidecar with { PhantomStatus = "zachowany", SpotifyTrackId = null }).Write(sidecarPath);
            return;
        }
        // The newest index row for the base name supplies the URL and descriptive fields. Without
        // one, the URL is rebuilt from the sidecar's Spotify id, and an empty URL means no
        // Rejected row is written.
        var index = new DownloadIndexService(Path.Combine(directory, "index.csv"));
        var last = ReadIndexThrottled(directory).LastOrDefault(r => r.TrackBaseName.Equals(baseName, StringComparison.OrdinalIgnoreCase));
        var url = last?.SpotifyUrl is { Length: > 0 } u ? u
            : string.IsNullOrEmpty(sidecar.SpotifyTrackId) ? "" : SpotifyTrackUrl(sidecar.SpotifyTrackId);
        var files = ListAudioFiles(directory).Where(f => f.BaseName.Equals(baseName, StringComparison.OrdinalIgnoreCase))
            .Select(f => Path.Combine(directory, f.FileName))
            .Concat(review.Alternatives(directory)
                .Where(a => AudioRemoval.LockKey(a.BaseName) == AudioRemoval.LockKey(baseName))
                .Select(a => a.Path)).ToList();
        // With toTrash set and no configured trash, a NoSystemTrash instance is passed; without
        // toTrash, null is passed.
        var removed = _audio.RemoveMany(sessionName, baseName, files,
            File.Exists(sidecarPath) ? [sidecarPath] : [],
            RemovalKind.Rejection, toTrash ? _trash ?? new NoSystemTrash() : null);
        // A lock aborts with an exception listing every candidate file; in that case, and on a
        // removal failure, no index row is appended.
        if (removed.Result == RemovalResult.SkippedLocked)
        {
            var acc = new List<string>(); acc.AddRange(files.Select(Path.GetFileName).OfType<string>());
            throw new AudioLockedException(acc);
        }
        if (removed.Result == RemovalResult.Failed)
            throw new AudioRemovalFailedException(RemovalKind.Rejection, Path.GetFileName(removed.FailedPath ?? files.FirstOrDefault() ?? fileName), files.Count, removed.Detail);

        // The appended Rejected row is the newest for its URL key, so LatestRecordPerTrack returns
        // it and the track drops out of the table.
        if (url.Length > 0)
            index.Append(new DownloadRecord(last?.Title ?? sidecar.Title, last?.Artist ?? sidecar.Artist,
                last?.Duration ?? TimeSpan.Zero, url, last?.SourcePlaylistName ?? "", last?.SourcePlaylistUrl ?? "",
                "", DateTimeOffset.UtcNow, RejectedStatus, "", ""));
    }

    /// <summary>
    /// Prepares a metadata lookup for a quarantine or exported file. Artist and title come from the
    /// newest index row whose artist and title form the base name, otherwise from splitting the
    /// base name at the first ' - '. Duration is sent only when positive, and the Spotify id only
    /// when the URL has a non-empty last segment. The sidecar path always points into the session
    /// folder, even for an exported file.
    /// </summary>
    public (MetadataQuery Q, string SidecarPath)? BuildMetadataQuery(string sessionName, string fileName)
    {
        var directory = ResolveSessionDirectory(sessionName);
        var path = directory is null ? null : ResolveFileInSession(directory, fileName) ?? ResolveExportedPath(directory, fileName);
        if (directory is null || path is null) return null;
        var (_, baseName) = StatePrefix.Split(Path.GetFileNameWithoutExtension(path));
        var record = ReadIndexThrottled(directory)
            .LastOrDefault(r => string.Equals(DownloaderPaths.TrackBaseName(r.Artist, r.Title), baseName, StringComparison.OrdinalIgnoreCase));
        var (artist, title) = record is not null ? (record.Artist, record.Title)
            : baseName.Split(" - ", 2) is [var a, var t] ? (a, t) : ("", baseName);
        var spotifyId = record?.SpotifyUrl.Split('/').LastOrDefault();
        return (new MetadataQuery(artist, title, record is { Duration.TotalSeconds: > 0 } ? record.Duration : null,
            string.IsNullOrEmpty(spotifyId) ? null : spotifyId, null, path), TrackMetadata.SidecarPath(directory, baseName));
    }

    /// <summary>
    /// Lists primary audio and waiting alternatives as archive candidates with size, write time,
    /// favorite flag and lock state. Favorites are read once per base name and cached locally, so a
    /// track and its alternative share one sidecar read.
    /// </summary>
    public IReadOnlyList<ArchiveCandidate> ArchiveCandidates(string sessionName)
    {
        var directory = ResolveSessionDirectory(sessionName);
        if (directory is null) return [];
        var locked = _audio.LockedBaseNames(Path.GetFileName(directory));
        var favorites = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        var exported = ExportedSessionFiles(directory);
        return ListAudioFiles(directory).Select(f => (f, true))
            .Concat(review.Alternatives(directory).Select(a => (new AudioFile(a.FileName, a.BaseName, StatePrefix.CodeOf(a.State)), false)))
            .Select(x =>
            {
                var (f, primary) = x;
                var info = new FileInfo(Path.Combine(directory, f.FileName));
                if (!favorites.TryGetValue(f.BaseName, out var favorite))
                    favorites[f.BaseName] = favorite = ReadMetadataThrottled(TrackMetadata.SidecarPath(directory, f.BaseName))?.Favorited ?? false;
                return new ArchiveCandidate(info.FullName, f.FileName, f.BaseName, f.Prefix, info.Length,
                    info.LastWriteTimeUtc, favorite, locked.Contains(AudioRemoval.LockKey(StatePrefix.BaseNameOf(f.FileName))),
                    primary && exported.Contains(AudioRemoval.LockKey(f.BaseName)));
            }).ToList();
    }

    /// <summary>
    /// Accepts a plain name in the session folder or a '_zamiennik/' name in the alternative
    /// folder, and returns it only when the extension is in AudioExtensions.
    /// </summary>
    public string? ResolveSessionAudioFile(string sessionName, string fileName)
    {
        var directory = ResolveSessionDirectory(sessionName);
        var path = directory is null ? null : ResolveFileInSession(directory, fileName) ?? ResolveAlternativeFile(directory, fileName);
        return path is not null && AudioExtensions.Contains(Path.GetExtension(path).ToLowerInvariant()) ? path : null;
    }

    /// <summary>
    /// Tries the session folder, then the alternative folder, then exported paths recorded in
    /// sidecars; the extension is not checked here.
    /// </summary>
    public string? ResolveAudioPath(string sessionName, string fileName)
    {
        var directory = ResolveSessionDirectory(sessionName);
        return directory is null ? null
            : ResolveFileInSession(directory, fileName) ?? ResolveAlternativeFile(directory, fileName)
                ?? ResolveExportedPath(directory, fileName);
    }

    /// <summary>
    /// True when a track has no metadata summary, or one whose HasData is false.
    /// </summary>
    public static bool LacksMetadata(SessionTrack track) =>
        track.Metadata is not { HasData: true };

    /// <summary>
    /// Finds the index row for the resolved path: first a Downloaded row whose stored path matches
    /// the full path by lock key, else the newest Downloaded row with the same base name outside
    /// the alternative folder. The source kind is "cosine" for source names starting with http or
    /// ytsearch, "soulseek" for other rows with a source user, and null otherwise.
    /// </summary>
    public SessionFileInfo? GetFileInfo(string sessionName, string fileName)
    {
        var directory = ResolveSessionDirectory(sessionName);
        var path = directory is null ? null : ResolveAudioPath(sessionName, fileName);
        if (directory is null || path is null) return null;
        var full = Path.GetFullPath(path);
        var records = ReadIndexThrottled(directory).Where(r => r.Status == "Downloaded").ToList();
        var record = records.LastOrDefault(r => r.FilePath.Length > 0 && AudioRemoval.LockKey(Path.GetFullPath(r.FilePath)) == AudioRemoval.LockKey(full))
            ?? records.LastOrDefault(r => !SessionReview.IsInAlternativeDirectory(r.FilePath)
                && r.TrackBaseName.Equals(StatePrefix.BaseNameOf(path), StringComparison.OrdinalIgnoreCase));
        return new SessionFileInfo(FactsOf(full), full,
            record?.SourceUsername is { Length: > 0 } ? (record.SourceFilename.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                || record.SourceFilename.StartsWith("ytsearch", StringComparison.OrdinalIgnoreCase)) ? "cosine" : "soulseek" : null,
            record?.DownloadedAtUtc);
    }

    /// <summary>
    /// Only names starting with '_zamiennik/' qualify. The prefix and its slash are cut off, and
    /// the rest must be a plain name in the alternative folder, so '_zamiennik/A - B.mp3' looks up
    /// 'A - B.mp3' there.
    /// </summary>
    private static string? ResolveAlternativeFile(string directory, string fileName)
    {
        if (fileName is null || !fileName.StartsWith("_zamiennik/", StringComparison.Ordinal))
            return null;
        return ResolveFileInSession(SessionReview.AlternativeDirectory(directory),
            fileName[("_zamiennik".Length + 1)..]);
    }

    /// <summary>
    /// A missing session or alternative throws before any change; the result is only the file name
    /// of the path AlternativeChoice returns.
    /// </summary>
    public async Task<string> TakeAlternativeAsync(string sessionName, string? fileName,
        CancellationToken ct = default)
    {
        var (directory, alternative) = RequireAlternative(sessionName, fileName);
        return Path.GetFileName(await choice.TakeAsync(directory, alternative.BaseName, ct));
    }

    /// <summary>
    /// Uses the same lookup as TakeAlternativeAsync before handing the base name to DropAsync.
    /// </summary>
    public async Task DropAlternativeAsync(string sessionName, string? fileName,
        CancellationToken ct = default)
    {
        var (directory, alternative) = RequireAlternative(sessionName, fileName);
        await choice.DropAsync(directory, alternative.BaseName, ct);
    }

    /// <summary>
    /// Matches the alternative by lock key of its file name, so the request need not be spelled
    /// exactly; a null name is compared as an empty string.
    /// </summary>
    private (string Directory, WaitingAlternative Alternative) RequireAlternative(
        string sessionName, string? fileName)
    {
        var directory = ResolveSessionDirectory(sessionName)
            ?? throw DomainError.Of<FileNotFoundException>(m => new FileNotFoundException(m), "msg.err.session_missing", ("session", sessionName));
        var alternative = review.Alternatives(directory)
            .FirstOrDefault(a => AudioRemoval.LockKey(a.FileName) == AudioRemoval.LockKey(fileName ?? ""))
            ?? throw DomainError.Of<ArgumentException>(m => new ArgumentException(m), "msg.err.alternative_missing", ("file", fileName ?? ""));
        return (directory, alternative);
    }

    /// <summary>
    /// Describes a waiting alternative next to the current primary recording. Source and download
    /// time come from the index row whose file path matches the alternative by lock key, falling
    /// back to the file's write time. ExportKeepsOldRecording is consulted only when no primary
    /// file exists; otherwise that flag is false.
    /// </summary>
    private SessionAlternative DescribeAlternative(string directory, WaitingAlternative waiting,
        List<DownloadRecord> indexRows)
    {
        var wanted = AudioRemoval.LockKey(Path.GetFullPath(waiting.Path));
        var record = indexRows.LastOrDefault(r => r.FilePath.Length > 0
            && AudioRemoval.LockKey(Path.GetFullPath(r.FilePath)) == wanted);
        var primary = review.CurrentFile(directory, waiting.BaseName);
        return new SessionAlternative(
            waiting.FileName, StatePrefix.CodeOf(waiting.State), FactsOf(waiting.Path),
            primary is null ? null : Path.GetFileName(primary),
            primary is null ? null : FactsOf(primary),
            record?.SourceUsername is { Length: > 0 } u ? u : null,
            record?.SourceFilename is { Length: > 0 } f ? RejectedSource.RemoteBaseNameOf(f) : null,
            record?.DownloadedAtUtc ?? File.GetLastWriteTimeUtc(waiting.Path),
            choice.TakeBlockedReason(directory, waiting.BaseName),
            primary is null && choice.ExportKeepsOldRecording(directory, waiting.BaseName));
    }

    /// <summary>
    /// Returns tag facts for every non-empty audio file directly in the folder, without review sync
    /// or alternatives. Rows are memoized per path and recomputed only when the size or the last
    /// write time changes. A file that vanishes between enumeration and measuring is skipped.
    /// </summary>
    public IReadOnlyList<SessionRowFacts>? ListFileFacts(string sessionName)
    {
        var directory = ResolveSessionDirectory(sessionName);
        if (directory is null) return null;
        var rows = new List<SessionRowFacts>();
        foreach (var path in Directory.EnumerateFiles(directory).Where(p =>
                     AudioExtensions.Contains(Path.GetExtension(p).ToLowerInvariant())))
        {
            try
            {
                var info = new FileInfo(path);
                if (info.Length == 0) continue;
                if (!_rowFacts.TryGetValue(path, out var memo) || memo.Size != info.Length || memo.Modified != info.LastWriteTimeUtc)
                    _rowFacts[path] = memo = (info.Length, info.LastWriteTimeUtc, RowFactsOf(path, info.Length));
                rows.Add(memo.Row);
            }
            catch (IOException)
            {
                // Plik zniknął między wyliczeniem a pomiarem (transfer, pickup) — pomiń, nie cała lista.
            }
        }
        return rows;
    }

    /// <summary>
    /// Reads bitrate, duration, title and performers with TagLib inside the throttle. A zero
    /// bitrate or duration and blank tags become null, and non-blank performers are joined with ',
    /// '. Any failure yields a row with only name, format and size.
    /// </summary>
    private SessionRowFacts RowFactsOf(string path, long size) => ThrottledRead(() =>
    {
        var name = Path.GetFileName(path);
        var format = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        try
        {
            using var file = TagLib.File.Create(path);
            var duration = file.Properties.Duration.TotalSeconds;
            var artist = string.Join(", ", file.Tag.Performers.Where(a => !string.IsNullOrWhiteSpace(a)));
            return new SessionRowFacts(name, format, size,
                file.Properties.AudioBitrate > 0 ? file.Properties.AudioBitrate : null,
                duration > 0 ? duration : null,
                string.IsNullOrWhiteSpace(file.Tag.Title) ? null : file.Tag.Title.Trim(),
                artist.Length == 0 ? null : artist);
        }
        catch (Exception)
        {
            return new SessionRowFacts(name, format, size, null, null, null, null);
        }
    });

    /// <summary>
    /// Reads the same properties as RowFactsOf, without tags. FileInfo.Length runs before the try,
    /// so a missing file throws to the caller instead of producing an empty result.
    /// </summary>
    private AudioFileFacts FactsOf(string path) => ThrottledRead(() =>
    {
        var format = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        var size = new FileInfo(path).Length;
        try
        {
            using var file = TagLib.File.Create(path);
            var duration = file.Properties.Duration.TotalSeconds;
            return new AudioFileFacts(format, size,
                file.Properties.AudioBitrate > 0 ? file.Properties.AudioBitrate : null,
                duration > 0 ? duration : null);
        }
        catch (Exception)
        {
            return new AudioFileFacts(format, size, null, null);
        }
    });

    /// <summary>
    /// Scans every sidecar in the folder for an exported path whose file name equals the requested
    /// plain name, ignoring case, and returns the first whose file still exists. Names containing a
    /// separator are rejected at once, and every call reads each sidecar.
    /// </summary>
    private string? ResolveExportedPath(string directory, string fileName)
    {
        if (string.IsNullOrEmpty(fileName) || fileName.Contains('/') || fileName.Contains('\\')) return null;
        foreach (var sidecarPath in EnumerateFilesThrottled(directory, "*.metadata.json"))
        {
            var exportedPath = ReadMetadataThrottled(sidecarPath)?.ExportedPath;
            if (exportedPath is not null
                && string.Equals(Path.GetFileName(exportedPath), fileName, StringComparison.OrdinalIgnoreCase)
                && File.Exists(exportedPath)) return exportedPath;
        }
        return null;
    }

    /// <summary>
    /// Reads all sidecars once, keyed by file name minus '.metadata.json', so 'A - B.metadata.json'
    /// becomes 'A - B'. Moved holds lock keys of sidecars that have no audio in the folder, are not
    /// IsFileGone, and point at an existing exported file. The count covers unprefixed audio that
    /// SessionCategorization does not treat as categorized; it stays 0 when there is no such audio
    /// or the dictionary is null.
    /// </summary>
    private (HashSet<string> Moved, int Sidecars) CountSidecars(string directory,
        List<AudioFile> files, Lazy<CategorizationDictionary?> dictionary)
    {
        var sidecars = new Dictionary<string, TrackMetadata?>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in EnumerateFilesThrottled(directory, "*.metadata.json"))
            sidecars[Path.GetFileName(path)[..^".metadata.json".Length]] = ReadMetadataThrottled(path);
        var inSession = files.Select(f => AudioRemoval.LockKey(f.BaseName)).ToHashSet(StringComparer.Ordinal);
        var moved = sidecars.Where(kv => !inSession.Contains(AudioRemoval.LockKey(kv.Key))
                && kv.Value is { IsFileGone: false, ExportedPath: not null } x && File.Exists(x.ExportedPath))
            .Select(kv => AudioRemoval.LockKey(kv.Key)).ToHashSet(StringComparer.Ordinal);
        var unsorted = files.Where(f => f.Prefix is null).ToList();
        var categorized = unsorted.Count is 0 || dictionary.Value is not { } dict ? 0
            : unsorted.Count(f => !SessionCategorization.IsCategorized(sidecars.GetValueOrDefault(f.BaseName), dict));
        return (moved, categorized);
    }

    /// <summary>
    /// Computes the counts behind one session card from the index, the audio files, alternatives,
    /// sidecars, exported copies, session info and the playlist definition. Last activity is the
    /// newest download time, or the folder's write time when the index is empty.
    /// </summary>
    private SessionSummary Summarize(string directory,
        Lazy<CategorizationDictionary?>? dictionary = null, IReadOnlyDictionary<string, CsvPool>? pools = null)
    {
        pools ??= LoadCsvPools();
        var pool = pools.GetValueOrDefault(PoolSeeder.FolderKeyOf(directory));
        var sessionName = Path.GetFileName(directory);
        // Latest record per key after alternative duplicates are dropped; used for last activity,
        // downloaded count, source lookup and phantom counting.
        var records = LatestRecordPerTrack(PrimaryRecords(ReadIndexThrottled(directory)));
        var files = ListAudioFiles(directory);
        var alternatives = review.Alternatives(directory);
        var lastActivityUtc = records.Count > 0 ? records.Max(r => r.DownloadedAtUtc)
            : new DateTimeOffset(Directory.GetLastWriteTimeUtc(directory), TimeSpan.Zero);
        var indexRows = WithoutSuperseded(records, pool, files);
        var knownRows = indexRows.Where(r => r.Status != RejectedStatus).ToList();
        var transferRoundsForSummary = LoadTransferRounds(directory);
        // Pending counts playlist tracks not matched by a known row's URL or by any known row,
        // audio or alternative base name, and absent from the transfer-round map. Tracks with a
        // round are counted separately through InState.
        var pending = UnknownPlaylistTracks(DefinitionsOf(directory, pools),
            knownRows.Where(r => r.SpotifyUrl.Length > 0).Select(r => r.SpotifyUrl).ToHashSet(),
            knownRows.Select(r => DownloaderPaths.TrackBaseName(r.Artist, r.Title))
                .Concat(files.Select(f => f.BaseName))
                .Concat(alternatives.Select(a => a.BaseName))
                .ToHashSet(StringComparer.OrdinalIgnoreCase))
            .Count(st => !transferRoundsForSummary.ContainsKey(RoundKey.Of(st.Title, st.Artist)));
        var (moved, categorized) = CountSidecars(directory, files, dictionary ?? new Lazy<CategorizationDictionary?>(ResolveDictionary));
        // Audio whose export copy is current counts as moved to the catalogue, not as active; the
        // prefix counts below use only activeFiles.
        var exportedByOldFilling = ExportedSessionFiles(directory);
        var exportedFiles = files.Where(f => exportedByOldFilling.Contains(AudioRemoval.LockKey(f.BaseName))).ToList();
        var activeFiles = files.Except(exportedFiles).ToList();

        var (tracksCount, presentCount) = CountDefinedTracks(DefinitionsOf(directory, pools),
            knownRows, files, moved);
        var session = this.ThrottledRead(() => SessionInfo.Read(directory));
        // These sessions show no playlist URL; otherwise the session info URL wins over the first
        // index row that has one.
        var cosine = IsCosineSession(session, records, pool is { IsCsv: true });
        var playlistUrl = cosine ? null : session?.PlaylistUrl is { Length: > 0 } u ? u
            : records.FirstOrDefault(r => !string.IsNullOrEmpty(r.SourcePlaylistUrl))?.SourcePlaylistUrl;
        // When the first underscore is at index 10, the name splits into a ten-character number
        // and a label after the underscore: '0123456789_Mix' gives '0123456789' and 'Mix', while
        // 'Mix_1' keeps an empty number and the whole name as label.
        var underscore = sessionName.IndexOf('_');
        var number = underscore == 10 ? sessionName[..10] : "";
        var label = underscore == 10 ? sessionName[11..] : sessionName;
        // Downloaded counts the latest records; notFound uses indexRows, so NotFound rows that the
        // pool supersedes are left out; activeCount includes exported files still in the folder.
        var downloaded = records.Count(r => r.Status == "Downloaded");
        var notFound = indexRows.Count(r => r.Status == "NotFound");
        var activeCount = files.Count;
        // Counts active K files plus pending alternatives that have no active K file with the same
        // lock key, so no track counts twice. One K file and a pending alternative of another
        // track give 2; if the alternative belongs to that K file, the count is 1.
        var decided = (activeFiles.Count(f => f.Prefix == "K")
            + alternatives.Count(a => a.State == "pending"
                && !activeFiles.Any(f => f.Prefix == "K" && AudioRemoval.LockKey(f.BaseName) == AudioRemoval.LockKey(a.BaseName))));
        // Each of these counts filters active files by one prefix value: none, X or Z.
        var keep = activeFiles.Count(f => f.Prefix is null);
        var reject = activeFiles.Count(f => f.Prefix == "X");
        var unsorted = activeFiles.Count(f => f.Prefix == "Z");
        // Adds exported audio still in the folder, sidecars pointing at an existing exported file,
        // and phantoms whose export copy remains.
        var movedToCatalogueCount = exportedFiles.Count + moved.Count
            + PhantomsWithCopy(directory, sessionName, records, files, moved);
        // A pending alternative counts here only when no audio at all, active or exported, shares
        // its lock key and the key is not among the moved ones.
        var results = activeFiles.Count(f => f.Prefix == "K") + alternatives.Count(a => a.State == "pending"
            && !files.Any(f => AudioRemoval.LockKey(f.BaseName) == AudioRemoval.LockKey(a.BaseName))
            && !moved.Contains(AudioRemoval.LockKey(a.BaseName)));
        var duplicates = alternatives.Count(a => a.State == "pending");
        return new SessionSummary(sessionName, number, label, directory, downloaded, notFound,
            activeCount, decided, keep, reject, unsorted, movedToCatalogueCount,
            lastActivityUtc, session is not null, playlistUrl, session?.LastRunStartedAtUtc,
            session?.LastRunFinishedAtUtc, session?.LastRunCancelled ?? false, session?.LastRunTrackCount ?? 0,
            0, new DateTimeOffset(Directory.GetCreationTimeUtc(directory), TimeSpan.Zero),
            false, null, categorized, pending,
            pool is { IsCsv: true } ? pool.FileName : null,
            pool is { IsCsv: true } ? pool.Entries.Count : 0, cosine,
            transferRoundsForSummary.Values.Count(v => v.InState), results,
            duplicates, tracksCount, presentCount);
    }

    /// <summary>
    /// Counts distinct Downloaded base names that have an export copy, no audio in the folder, are
    /// not already counted as moved, and whose sidecar reports IsFileGone. Returns 0 at once when
    /// there are no copy keys.
    /// </summary>
    private int PhantomsWithCopy(string directory, string sessionName, List<DownloadRecord> records,
        IReadOnlyList<AudioFile> files, IReadOnlySet<string> exportedMoved)
    {
        var copies = exportedCopies.Keys(sessionName, true);
        if (copies.Count == 0) return 0;
        var present = files.Select(f => AudioRemoval.LockKey(f.BaseName)).ToHashSet(StringComparer.Ordinal);
        return records.Where(r => r.Status == "Downloaded").Select(r => r.TrackBaseName)
            .DistinctBy(AudioRemoval.LockKey).Count(b =>
            {
                var key = AudioRemoval.LockKey(b);
                return copies.Contains(key) && !present.Contains(key) && !exportedMoved.Contains(key)
                    && ReadMetadataThrottled(TrackMetadata.SidecarPath(directory, b)) is { IsFileGone: true };
            });
    }

    /// <summary>
    /// Only a plain name passes, because fileName must equal its own Path.GetFileName; true when
    /// the sidecar of its prefix-free base name reports IsFileGone.
    /// </summary>
    public bool IsPhantomFile(string sessionName, string fileName)
    {
        var directory = ResolveSessionDirectory(sessionName);
        return directory is not null && fileName == Path.GetFileName(fileName)
            && ReadMetadataThrottled(TrackMetadata.SidecarPath(directory, StatePrefix.BaseNameOf(fileName)))?.IsFileGone == true;
    }

    /// <summary>
    /// Returns how many tracks the session defines and how many are present as audio or as a moved
    /// exported copy. Without definitions, every known index row counts. Otherwise each playlist
    /// track is keyed by Spotify id, or by base name when it has none, and is present when its own
    /// name or that of the index row with its id is on disk, so a track renamed since download
    /// still counts.
    /// </summary>
    private static (int Tracks, int Present) CountDefinedTracks(PlaylistSnapshot? definitions,
        IReadOnlyList<DownloadRecord> known, IReadOnlyList<AudioFile> files, IReadOnlySet<string> exportedMoved)
    {
        var onDisk = files.Select(f => AudioRemoval.LockKey(f.BaseName)).ToHashSet();
        onDisk.UnionWith(exportedMoved);
        bool OnDisk(string baseName) => onDisk.Contains(AudioRemoval.LockKey(baseName));
        var playlist = definitions?.Tracks.Where(t => t is not null).ToList() ?? [];
        if (playlist.Count == 0)
            return (known.Count, known.Count(r => OnDisk(DownloaderPaths.TrackBaseName(r.Artist, r.Title))));
        // When several index rows share an id, the last one is kept.
        var bySpotifyId = known.Where(r => r.SpotifyUrl.Length > 0).GroupBy(r =>
        {
            var parts = r.SpotifyUrl.Split('/');
            return parts[^1];
        }).ToDictionary(g => g.Key, g => g.Last());
        var byName = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var track in playlist)
        {
            var parts = DownloaderPaths.TrackBaseName(track.Artist, track.Title);
            var partsFilledByUrl = !string.IsNullOrEmpty(track.SpotifyId) && bySpotifyId.TryGetValue(track.SpotifyId, out var record)
                ? DownloaderPaths.TrackBaseName(record.Artist, record.Title) : null;
            var filled = string.IsNullOrEmpty(track.SpotifyId) ? parts : track.SpotifyId;
            // Repeated keys are combined with OR, so a track listed twice counts once and is
            // present if any listing matches.
            byName[filled] = byName.GetValueOrDefault(filled) || OnDisk(parts) || (partsFilledByUrl is not null && OnDisk(partsFilledByUrl));
        }
        return (byName.Count, byName.Values.Count(v => v));
    }

    /// <summary>
    /// Factory for the categorization dictionary; when it is unset, ResolveDictionary falls back to
    /// CategorizationDictionary.Empty.
    /// </summary>
    public Func<CategorizationDictionary>? Dictionaries { get; set; }

    public Action<Exception>? DictionaryFailed { get; set; }

    /// <summary>
    /// Returns the configured or empty dictionary. A throwing factory is reported to
    /// DictionaryFailed and yields null, which makes the categorization count 0.
    /// </summary>
    private CategorizationDictionary? ResolveDictionary()
    {
        try { return Dictionaries?.Invoke() ?? CategorizationDictionary.Empty; }
        catch (Exception ex)
        {
            // The empty catch keeps a throwing handler from escaping, so null is still returned.
            try { DictionaryFailed?.Invoke(ex); } catch { }
            return null;
        }
    }

    /// <summary>
    /// A session with a CSV pool never qualifies. With session info, it needs no playlist id or URL
    /// and a playlist name starting with a fixed prefix, compared ordinally. Without info, the
    /// first index row with a source playlist URL decides, requiring an empty Spotify URL and the
    /// same name prefix.
    /// </summary>
    internal static bool IsCosineSession(SessionInfo? info, IReadOnlyList<DownloadRecord> records, bool hasCsvPool)
    {
        if (hasCsvPool) return false;
        if (info is not null)
            return string.IsNullOrEmpty(info.PlaylistIdOrUrl) && (info.PlaylistName ?? "").StartsWith("Cosine.club", StringComparison.Ordinal);
        var row = records.FirstOrDefault(r => !string.IsNullOrEmpty(r.SourcePlaylistUrl));
        return row is not null && string.IsNullOrEmpty(row.SpotifyUrl)
            && (row.SourcePlaylistName ?? "").StartsWith("Cosine.club", StringComparison.Ordinal);
    }

    /// <summary>
    /// Groups by Spotify URL, or by 'artist - title' when the URL is empty, so rows with and
    /// without a URL for one song fall into separate groups.
    /// </summary>
    private static string RecordKey(DownloadRecord r) => !string.IsNullOrEmpty(r.SpotifyUrl) ? r.SpotifyUrl : r.Artist + " - " + r.Title;

    /// <summary>
    /// Drops NotFound records that the pool reports as superseded, by id or by artist and title,
    /// unless audio with the record's base name is present. Without a pool, every record is kept.
    /// </summary>
    private static List<DownloadRecord> WithoutSuperseded(IEnumerable<DownloadRecord> records, CsvPool? pool,
        IReadOnlyList<AudioFile> files) =>
        records.Where(r => pool is null || r.Status != "NotFound"
            || !pool.Supersedes(r.SpotifyUrl.Split('/').LastOrDefault(), r.Artist, r.Title)
            || files.Any(f => string.Equals(f.BaseName, DownloaderPaths.TrackBaseName(r.Artist, r.Title), StringComparison.OrdinalIgnoreCase)))
        .ToList();

    /// <summary>
    /// For rows without audio only: applies pool edits of title, artist and duration, sets Key to
    /// the lower-cased base name of the possibly edited artist and title, and allows definition
    /// edits when the track is defined and the entry has a repair open or the row is NotFound or
    /// TransferFailed. Matching uses the Spotify id when present, else the entry key. The list is
    /// changed in place.
    /// </summary>
    private static List<SessionTrack> WithDefinitionState(List<SessionTrack> tracks, PlaylistSnapshot? definitions, CsvPool? pool)
    {
        for (var i = 0; i < tracks.Count; i++)
        {
            var track = tracks[i];
            if (track.FileName is not null) continue;
            var id = track.SpotifyUrl.Split('/').LastOrDefault() ?? "";
            var name = PoolCsv.EntryKey(track.Title, track.Artist);
            bool Matches(string? spotifyId, string? title, string artist) =>
                id.Length > 0 ? spotifyId == id : PoolCsv.EntryKey(title ?? "", artist) == name;
            var defined = (definitions?.Tracks ?? []).Any(d => d is not null && Matches(d.SpotifyId, d.Title, d.Artist));
            var entry = pool?.Entries.FirstOrDefault(e => Matches(e.SpotifyId, e.Title, e.Artist));
            var repairOpen = entry?.RepairOpen ?? false;
            if (entry?.TitleEdited == true) track = track with { Title = entry.Title };
            if (entry?.ArtistEdited == true) track = track with { Artist = entry.Artist ?? "" };
            if (entry?.DurationEdited == true)
                track = track with
                {
                    Duration = entry.DurationMs is { } ms ? DurationText.Format(TimeSpan.FromMilliseconds((long)ms)) : "",
                };
            tracks[i] = track with
            {
                Key = DownloaderPaths.TrackBaseName(track.Artist, track.Title).ToLowerInvariant(),
                DefinitionEditable = defined && (repairOpen || track.Status == "NotFound" || track.Status == TransferFailedStatus),
            };
        }
        return tracks;
    }

    /// <summary>
    /// Drops records in the alternative folder when a record outside it has the same key; an
    /// alternative record that is alone for its key is kept. Reference equality keeps records with
    /// equal values apart, and a list without alternative records is returned unchanged.
    /// </summary>
    private static List<DownloadRecord> PrimaryRecords(List<DownloadRecord> records)
    {
        var alternatives = records.Where(r => SessionReview.IsInAlternativeDirectory(r.FilePath)).ToHashSet(ReferenceEqualityComparer.Instance);
        if (alternatives.Count == 0) return records;
        var others = records.Where(r => !alternatives.Contains(r)).Select(RecordKey).ToHashSet(StringComparer.Ordinal);
        return records.Where(r => !alternatives.Contains(r) || !others.Contains(RecordKey(r))).ToList();
    }

    /// <summary>
    /// One record per key: a group whose last row is Rejected returns that row; otherwise
    /// Downloaded ranks above every other status, then the later download time wins. Downloaded
    /// then NotFound gives the Downloaded row, while Downloaded then Rejected gives Rejected. The
    /// result is sorted by download time.
    /// </summary>
    private static List<DownloadRecord> LatestRecordPerTrack(List<DownloadRecord> records) =>
        records.GroupBy(RecordKey).Select(g =>
        {
            if (g.Last().Status == RejectedStatus) return g.Last();
            return g.OrderBy(r => r.Status == "Downloaded" ? 1 : 0).ThenBy(r => r.DownloadedAtUtc).Last();
        }).OrderBy(r => r.DownloadedAtUtc).ToList();

    /// <summary>
    /// Lists non-empty audio files by extension and hands them to the review, using Peek for
    /// archived sessions and Sync otherwise. Sorting by base name ignoring case, then by file name
    /// ordinally, makes the first match per base name stable.
    /// </summary>
    private List<AudioFile> ListAudioFiles(string directory)
    {
        var paths = EnumerateFilesThrottled(directory, "*")
            .Where(f => AudioExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .Where(f => new FileInfo(f).Length > 0).ToList();
        var files = (IsArchived(Path.GetFileName(directory))
            ? review.Peek(directory, paths, p => ReadMetadataThrottled(p))
            : review.Sync(directory, paths, p => ReadMetadataThrottled(p)))
            .Select(r => new AudioFile(r.FileName, r.BaseName, r.Code))
            .OrderBy(f => f.BaseName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(f => f.FileName, StringComparer.Ordinal).ToList();
        return files;
    }

    /// <summary>
    /// Rejects empty names, separators, '.' and '..', and requires the full path to stay under the
    /// root and exist. It then prefers the folder equal to the name, otherwise the first whose lock
    /// key matches, and returns the full path built from that folder's enumerated name.
    /// </summary>
    private string? ResolveSessionDirectory(string name)
    {
        if (string.IsNullOrEmpty(name) || name.Contains('/') || name.Contains('\\') || name == "." || name == "..") return null;
        var root = Path.GetFullPath(_quarantineRoot);
        var path = Path.GetFullPath(Path.Combine(root, name));
        if (!path.StartsWith(root, StringComparison.Ordinal) || !Directory.Exists(path)) return null;
        var numbered = Directory.EnumerateDirectories(_quarantineRoot).Select(Path.GetFileName).OfType<string>()
            .OrderBy(d => d == name ? 0 : 1)
            .FirstOrDefault(d => d == name || AudioRemoval.LockKey(d) == AudioRemoval.LockKey(name));
        return numbered is null ? path : Path.GetFullPath(Path.Combine(_quarantineRoot, numbered));
    }

    /// Path traversal gate: a plain file name inside the session directory, pointing at an existing file.
    private static string? ResolveFileInSession(string directory, string fileName)
    {
        if (string.IsNullOrEmpty(fileName) || fileName.Contains('/') || fileName.Contains('\\')) return null;
        // A name such as '..' contains no separator but resolves to the parent, which fails the
        // prefix test below.
        var path = Path.GetFullPath(Path.Combine(directory, fileName));
        return path.StartsWith(directory, StringComparison.Ordinal) && File.Exists(path) ? path : null;
    }

    /// <summary>
    /// Matched case-insensitively; callers also lower-case the extension before the lookup.
    /// </summary>
    private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3", ".flac", ".wav", ".m4a", ".ogg", ".opus", ".aac", ".aif", ".aiff", ".wma",
    };

    /// <summary>
    /// Shared empty map returned when no pool callback is set or it throws.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, CsvPool> EmptyPools = new Dictionary<string, CsvPool>();

    /// <summary>
    /// Per-path memo for ListFileFacts, keyed ordinally, with size and write time stored so that a
    /// changed file is read again.
    /// </summary>
    private readonly ConcurrentDictionary<string, (long Size, DateTime Modified, SessionRowFacts Row)> _rowFacts = new(StringComparer.Ordinal);

    /// <summary>
    /// Lock key used for locks and export flags: none for Exported rows, the prefix-free base name
    /// of the audio when there is a file, artist and title for Downloaded rows without a file, and
    /// none for other rows, for example New or NotFound.
    /// </summary>
    internal static string? TrackBaseOf(SessionTrack t) => t switch
    {
        { Status: "Exported" } => null,
        { FileName: { } audio } => AudioRemoval.LockKey(StatePrefix.BaseNameOf(audio)),
        { Status: "Downloaded" } => AudioRemoval.LockKey(DownloaderPaths.TrackBaseName(t.Artist, t.Title)),
        _ => null,
    };

    /// <summary>
    /// Exported is set only for primary files whose export copy is current; alternatives always get
    /// false.
    /// </summary>
    public sealed record ArchiveCandidate(string Path, string FileName, string BaseName,
        string? Prefix, long Size, DateTime ModifiedUtc, bool Favorite, bool Locked, bool Exported = false);

    /// <summary>
    /// Record equality lets Summarize use Except to separate exported files from active ones.
    /// </summary>
    private sealed record AudioFile(string FileName, string BaseName, string? Prefix);
}
