/*
 * Catalogs quarantine sessions, where each subdirectory of QuarantineRoot is one session holding
 * audio files, an index.csv of download records, per-track metadata sidecars, and an optional
 * playlist snapshot and session info. ListSessions and GetSession build their views by merging
 * index records with the audio files on disk, the sidecars and the snapshot. SetPrefix,
 * ApplyPlaylist, DetectPhantoms and SetPhantomStatus change that state by renaming files,
 * rewriting sidecars, appending index records and updating the rejected-sources store.
 * Caller-supplied names pass through ResolveSessionDirectory or ResolveFileInSession before any
 * path is touched. File reads go through one semaphore that caps concurrent opens at 64.
 */
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Dashboard.Services;

public sealed class SessionCatalog
{
    public SessionCatalog(string quarantineRoot)
    {
        this.QuarantineRoot = quarantineRoot;
// Initial and maximum counts are equal, so at most 64 reads through ThrottledRead run at once
// across all threads that share this instance.
_fileOpenSemaphore = new SemaphoreSlim(SessionCatalogMaxConcurrentFileOpens, SessionCatalogMaxConcurrentFileOpens);
    }

    public string QuarantineRoot { get; }

/// <summary>
/// Blocks until a slot is free and runs the whole delegate while holding it. The finally block
/// releases the slot even when the read throws, so failures cannot leak capacity.
/// </summary>
private T ThrottledRead<T>(Func<T> read)
{
    _fileOpenSemaphore.Wait();
    try
    {
        return read();
    }
    finally
    {
        _fileOpenSemaphore.Release();
    }
}

private TrackMetadata? ReadMetadataThrottled(string path)
    => ThrottledRead(() => TrackMetadata.Read(path));

private List<DownloadRecord> ReadIndexThrottled(string directory)
    => ThrottledRead(() => new DownloadIndexService(Path.Combine(directory, "index.csv")).ReadRecords());

/// <summary>
/// ToList runs inside the delegate so the enumeration finishes while the slot is held. A lazy
/// sequence would be enumerated after the slot was released.
/// </summary>
private List<string> EnumerateFilesThrottled(string directory, string searchPattern = "*")
    => ThrottledRead(() => Directory.EnumerateFiles(directory, searchPattern).ToList());

    /// <summary>
    /// Returns an empty list when the root is missing. Number is the 1-based creation rank, with
    /// ties broken by name ignoring case, but the list itself is ordered by most recent activity.
    /// For example, a session created first but idle longest gets Number 1 and is returned last.
    /// </summary>
    public IReadOnlyList<SessionSummary> ListSessions()
    {
        if (!Directory.Exists(this.QuarantineRoot))
            return Array.Empty<SessionSummary>();

        var sessions = Directory.EnumerateDirectories(this.QuarantineRoot)
            .Select(Summarize)
            .ToList();

        var byCreation = sessions
            .OrderBy(s => s.CreatedAtUtc)
            .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Summarize leaves Number at 0, and this replaces it with the position in byCreation plus
        // one.
        return sessions
            .Select(s => s with { Number = byCreation.IndexOf(s) + 1 })
            .OrderByDescending(s => s.LastActivityUtc)
            .ToList();
    }

    /// <summary>
    /// Returns null when the name does not resolve. Tracks come from three passes: index records
    /// whose latest entry is not Rejected; audio files that no record claimed; and snapshot tracks
    /// that match neither by URL nor by base name, which are marked New. When the snapshot carries
    /// positions, the result is sorted by playlist position.
    /// </summary>
    public SessionDetail? GetSession(string name)
    {
        var directory = ResolveSessionDirectory(name);
        if (directory is null)
            return null;

        var summary = Summarize(directory);
        var files = ListAudioFiles(directory);
        // Records are first reduced to one per track. Tracks whose chosen record is Rejected are
        // then dropped, so a track rejected last disappears from the detail view.
        var records = LatestRecordPerTrack(ReadIndexThrottled(directory))
            .Where(r => r.Status != RejectedStatus)
            .ToList();

        var rejected = new RejectedSourcesStore(directory).ReadAll();
        var snapshot = PlaylistSnapshot.Read(directory);
        // Maps Spotify ID to playlist position, keeping the first position when an ID repeats. A
        // missing snapshot yields an empty map, which later disables the position sort.
        var positionBySpotifyId = (snapshot?.Tracks ?? new List<PlaylistSnapshotTrack>())
            .GroupBy(t => t.SpotifyId)
            .ToDictionary(g => g.Key, g => g.First().Position);
        var tracks = new List<SessionTrack>();
        var matchedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var urlByBaseName = new Dictionary<string, (string Url, int? Position)>(StringComparer.OrdinalIgnoreCase);
        foreach (var record in records)
        {
            var baseName = DownloaderPaths.TrackBaseName(record.Artist, record.Title);
            // ListAudioFiles has already stripped prefixes from BaseName, so "K__Artist -
            // Title.mp3" still matches the record for Artist and Title.
            var file = files.FirstOrDefault(f => string.Equals(f.BaseName, baseName, StringComparison.OrdinalIgnoreCase));
            if (file is not null)
                matchedFiles.Add(file.FileName);

            // The ID is the last '/' segment of the URL, so ".../track/abc" looks up "abc". A
            // track that is not in the snapshot gets a null position.
            var position = positionBySpotifyId.TryGetValue(record.SpotifyUrl.Split('/').LastOrDefault() ?? "", out var pos) ? (int?)pos : null;
            // TryAdd keeps the first URL and position seen per base name. The second pass uses
            // them for files that no record matched.
            urlByBaseName.TryAdd(baseName, (record.SpotifyUrl, position));

            var metadata = ReadMetadataThrottled(TrackMetadata.SidecarPath(directory, baseName));
            // An exported path is considered only when no quarantine file exists and the sidecar's
            // ExportedPath still exists on disk.
            string? exportedPath = file is null
                ? metadata?.ExportedPath is { } candidate && File.Exists(candidate) ? candidate : null
                : null;
            // Status is "Downloaded" when a quarantine file exists, else "Exported" when an
            // exported file was found, else the record's own status. The rejection count counts
            // store entries with this base name, ignoring case.
            tracks.Add(new SessionTrack(
                record.Title,
                record.Artist,
                record.Duration.ToString(@"mm\:ss"),
                record.SpotifyUrl,
                file is not null ? "Downloaded" : exportedPath is not null ? "Exported" : record.Status,
                file?.FileName ?? (exportedPath is not null ? Path.GetFileName(exportedPath) : null),
                file?.Prefix,
                record.DownloadedAtUtc,
                metadata is null ? null : MetadataSummary.From(metadata),
                record.SourceUsername.Length > 0 ? record.SourceUsername : null,
                record.SourceFilename.Length > 0 ? RejectedSource.RemoteBaseNameOf(record.SourceFilename) : null,
                rejected.Count(r => r.TrackBaseName.Equals(baseName, StringComparison.OrdinalIgnoreCase)),
                position,
                ExportedPath: exportedPath));
        }

        // Handles files that no record claimed. Artist and title are split at the first " - ", so
        // "A - B - C" gives artist "A" and title "B - C", and a name without the separator becomes
        // the title with an empty artist. The timestamp is the file's last write time.
        foreach (var file in files.Where(f => !matchedFiles.Contains(f.FileName)))
        {
            var parts = file.BaseName.Split(" - ", 2);
            var sidecar = ReadMetadataThrottled(TrackMetadata.SidecarPath(directory, file.BaseName));
            var knownUrl = urlByBaseName.TryGetValue(file.BaseName, out var u) ? u : ("", null);
            tracks.Add(new SessionTrack(
                parts.Length == 2 ? parts[1] : file.BaseName,
                parts.Length == 2 ? parts[0] : "",
                "",
                knownUrl.Url,
                "Downloaded",
                file.FileName,
                file.Prefix,
                File.GetLastWriteTimeUtc(Path.Combine(directory, file.FileName)),
                sidecar is null ? null : MetadataSummary.From(sidecar), null, null, 0, knownUrl.Position));
        }

        // These lookups decide which snapshot tracks are already represented. Empty URLs are
        // excluded, so file-only tracks without a known URL do not all collide under "".
        var byUrl = tracks.Where(t => t.SpotifyUrl.Length > 0)
            .GroupBy(t => t.SpotifyUrl).ToDictionary(g => g.Key, g => g.First());
        var byBaseName = tracks
            .GroupBy(t => DownloaderPaths.TrackBaseName(t.Artist, t.Title), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var newOnes = new List<SessionTrack>();
        // snapshot! cannot fail here because a null snapshot makes the loop run over an empty
        // list. New tracks take the snapshot's fetch time as their timestamp.
        foreach (var snapshotTrack in snapshot?.Tracks ?? new List<PlaylistSnapshotTrack>())
        {
            var url = SpotifyTrackUrl(snapshotTrack.SpotifyId);
            if (byUrl.ContainsKey(url) || byBaseName.ContainsKey(DownloaderPaths.TrackBaseName(snapshotTrack.Artist, snapshotTrack.Title)))
                continue;
            newOnes.Add(new SessionTrack(
                snapshotTrack.Title, snapshotTrack.Artist, snapshotTrack.Duration,
                url, NewStatus, null, null, snapshot!.FetchedAtUtc, null, null, null, 0, snapshotTrack.Position));
        }

        tracks.AddRange(newOnes);
        // Tracks without a position sort after all positioned ones through int.MaxValue, and ties
        // are ordered by timestamp.
        if (positionBySpotifyId.Count > 0)
            tracks = tracks.OrderBy(t => t.Position ?? int.MaxValue).ThenBy(t => t.DownloadedAtUtc).ToList();

        // The playlist name and URL come from the first record that has a source URL, or stay null
        // when none has one.
        var sourceRecord = records.FirstOrDefault(r => !string.IsNullOrEmpty(r.SourcePlaylistUrl));

        return new SessionDetail(
            summary, tracks,
            SourcePlaylistName: sourceRecord?.SourcePlaylistName,
            SourcePlaylistUrl: sourceRecord?.SourcePlaylistUrl);
    }

    /// <summary>
    /// An empty prefix clears the prefix, and any other value must be in Prefixes. For example,
    /// "K__A - B.mp3" with prefix "X" becomes "X__A - B.mp3". A file that exists only as an export
    /// is refused with a distinct message. Returns the new file name.
    /// </summary>
    public string SetPrefix(string sessionName, string fileName, string prefix)
    {
        if (prefix.Length > 0 && !Prefixes.Contains(prefix))
            throw new ArgumentException($"Nieznany prefiks: '{prefix}'. Dozwolone: {string.Join(", ", Prefixes)} albo pusty.");

        var directory = ResolveSessionDirectory(sessionName)
            ?? throw new FileNotFoundException($"Nie ma sesji '{sessionName}'.");
        var path = ResolveFileInSession(directory, fileName)
            ?? throw new ArgumentException(
                ResolveExportedPath(directory, fileName) is not null
                    ? $"'{fileName}' jest wyeksportowany do kolekcji — stan kwarantanny jest zamrożony."
                    : $"Nie ma pliku '{fileName}' w sesji '{sessionName}'.");

        var (oldPrefix, baseName) = SplitPrefix(Path.GetFileNameWithoutExtension(path));
        var newName = (prefix.Length > 0 ? prefix + "__" : "") + baseName + Path.GetExtension(path);
        var newPath = Path.Combine(directory, newName);

        // Identical paths mean the prefix is unchanged, so no move happens. An existing target is
        // never overwritten.
        if (!string.Equals(path, newPath, StringComparison.Ordinal))
        {
            if (File.Exists(newPath))
                throw new IOException($"Plik '{newName}' już istnieje — nie nadpisuję.");
            File.Move(path, newPath);
        }

        // Moving to X adds a manual rejection for the latest Downloaded record that has a source
        // user, and moving away from X removes it. If no such record exists, the store is left
        // unchanged.
        if (prefix == "X" || oldPrefix == "X")
        {
            var rejected = new RejectedSourcesStore(directory);
            var record = ReadIndexThrottled(directory)
                .LastOrDefault(r => r.Status == "Downloaded"
                    && r.SourceUsername.Length > 0
                    && r.TrackBaseName.Equals(baseName, StringComparison.OrdinalIgnoreCase));
            if (record is not null)
            {
                if (prefix == "X")
                    rejected.Add(new RejectedSource(baseName, record.SourceUsername, record.SourceFilename, DateTimeOffset.UtcNow, RejectReason.Manual));
                else
                    rejected.Remove(baseName, record.SourceUsername, record.SourceFilename);
            }
        }

        return newName;
    }

    /// <summary>
    /// Exposes the same containment checks to callers outside this class.
    /// </summary>
    public string? ResolveDirectory(string sessionName) => ResolveSessionDirectory(sessionName);

    private static string SpotifyTrackUrl(string spotifyId) => "https://open.spotify.com/track/" + spotifyId;

    /// <summary>
    /// Throws when the session does not resolve. Returns the playlist size, the count of New
    /// tracks, and the two counts from DetectPhantoms.
    /// </summary>
    public PlaylistUpdateResult ApplyPlaylist(
        string sessionName,
        IReadOnlyList<PlaylistTrack> playlistTracks)
    {
        var directory = ResolveSessionDirectory(sessionName)
            ?? throw new FileNotFoundException($"Nie ma sesji '{sessionName}'.");

        // The snapshot is written before GetSession runs, so the New count reflects this playlist
        // and not the previous one.
        PlaylistSnapshot.FromTracks(playlistTracks).Write(directory);

        var (phantomsMarked, phantomsCleaned) = DetectPhantoms(sessionName, playlistTracks);

        int added = GetSession(sessionName)!.Tracks.Count(t => t.Status == NewStatus);
        return new PlaylistUpdateResult(playlistTracks.Count, added, phantomsMarked, phantomsCleaned);
    }

    /// <summary>
    /// Checks each distinct base name among audio files whose sidecar has a Spotify ID, skipping
    /// names already resolved as "zachowany" or "odrzucony". A track is in the playlist if its ID
    /// matches or its base name matches one built from PrimaryArtist and Title. Present tracks lose
    /// any mark, and absent unmarked tracks are marked "nierozpoznany".
    /// </summary>
    public (int Marked, int Unmatched) DetectPhantoms(
        string sessionName,
        IReadOnlyList<PlaylistTrack> playlistTracks)
    {
        var directory = ResolveSessionDirectory(sessionName)
            ?? throw new FileNotFoundException($"Nie ma sesji '{sessionName}'.");
        var inPlaylistIds = playlistTracks.Select(t => t.SpotifyId).ToHashSet();
        var inPlaylistNames = playlistTracks
            .Select(t => DownloaderPaths.TrackBaseName(t.PrimaryArtist, t.Title))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        int phantomsMarked = 0;
        int phantomsUnmatched = 0;
        foreach (var baseName in ListAudioFiles(directory).Select(f => f.BaseName).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var sidecarPath = TrackMetadata.SidecarPath(directory, baseName);
            var metadata = ReadMetadataThrottled(sidecarPath);
            if (metadata is null || string.IsNullOrEmpty(metadata.SpotifyTrackId))
                continue;
            if (metadata.PhantomStatus is "zachowany" or "odrzucony")
                continue;

            bool inPlaylist = inPlaylistIds.Contains(metadata.SpotifyTrackId)
                || inPlaylistNames.Contains(baseName);
            if (inPlaylist && metadata.PhantomStatus is not null)
                (metadata with { PhantomStatus = null }).Write(sidecarPath);
            else if (!inPlaylist && metadata.PhantomStatus is null)
            {
                (metadata with { PhantomStatus = "nierozpoznany" }).Write(sidecarPath);
                phantomsMarked++;
            }
            // Counts every absent track, including those already marked on an earlier run, so this
            // count can exceed the marked count.
            if (!inPlaylist) phantomsUnmatched++;
        }

        return (phantomsMarked, phantomsUnmatched);
    }

    /// <summary>
    /// Only "zachowany" or "odrzucony" is accepted, and the file's sidecar must already carry a
    /// phantom status. "zachowany" keeps the file and clears the Spotify ID, so later
    /// DetectPhantoms runs skip it.
    /// </summary>
    public void SetPhantomStatus(string sessionName, string fileName, string status)
    {
        if (status != "zachowany" && status != "odrzucony")
            throw new ArgumentException($"Nieznany status fantoma: '{status}'. Dozwolone: {"zachowany"}, {"odrzucony"}.");

        var directory = ResolveSessionDirectory(sessionName)
            ?? throw new FileNotFoundException($"Nie ma sesji '{sessionName}'.");
        var path = ResolveFileInSession(directory, fileName)
            ?? throw new ArgumentException($"Nie ma pliku '{fileName}' w sesji '{sessionName}'.");

        var baseName = TrackBaseNameOf(path);
        var sidecarPath = TrackMetadata.SidecarPath(directory, baseName);
        var metadata = ReadMetadataThrottled(sidecarPath);
        if (metadata?.PhantomStatus is null)
            throw new ArgumentException($"'{fileName}' nie jest oznaczony jako fantom.");

        if (status == "zachowany")
        {
            (metadata with { PhantomStatus = "zachowany", SpotifyTrackId = null }).Write(sidecarPath);
            return;
        }

        // For "odrzucony", every audio file with this base name (any prefix) and its sidecar are
        // deleted. A Rejected record is then appended so LatestRecordPerTrack hides the track in
        // GetSession.
        var index = new DownloadIndexService(Path.Combine(directory, "index.csv"));
        var record = ReadIndexThrottled(directory).LastOrDefault(r => r.TrackBaseName.Equals(baseName, StringComparison.OrdinalIgnoreCase));
        // Prefers the latest index record's URL and falls back to a URL built from the sidecar ID.
        // When both are missing, the URL is empty and no index record is appended.
        var url = record?.SpotifyUrl is { Length: > 0 } known ? known
            : string.IsNullOrEmpty(metadata.SpotifyTrackId) ? "" : SpotifyTrackUrl(metadata.SpotifyTrackId);

        foreach (var file in ListAudioFiles(directory).Where(f => f.BaseName.Equals(baseName, StringComparison.OrdinalIgnoreCase)))
            File.Delete(Path.Combine(directory, file.FileName));
        if (File.Exists(sidecarPath))
            File.Delete(sidecarPath);
        if (url.Length > 0)
            index.Append(new DownloadRecord(
                record?.Title ?? metadata.Title, record?.Artist ?? metadata.Artist,
                record?.Duration ?? TimeSpan.Zero, url, record?.SourcePlaylistName ?? "", record?.SourcePlaylistUrl ?? "", "", DateTimeOffset.UtcNow, RejectedStatus, "", ""));
    }

    /// <summary>
    /// Returns null when the session or file cannot be resolved, looking in quarantine first and
    /// then among exports. Artist and title come from the latest index record with this base name,
    /// or else from splitting the file name. Duration is passed only when positive. The second item
    /// is the sidecar path for that base name.
    /// </summary>
    public (MetadataQuery, string)? BuildMetadataQuery(string sessionName, string fileName)
    {
        var directory = ResolveSessionDirectory(sessionName);
        var path = directory is null ? null
            : ResolveFileInSession(directory, fileName) ?? ResolveExportedPath(directory, fileName);
        if (directory is null || path is null)
            return null;

        var (_, baseName) = SplitPrefix(Path.GetFileNameWithoutExtension(path));
        var record = ReadIndexThrottled(directory).LastOrDefault(r =>
            string.Equals(DownloaderPaths.TrackBaseName(r.Artist, r.Title), baseName, StringComparison.OrdinalIgnoreCase));

        string? artist;
        string? title;
        if (record is not null)
        {
            (artist, title) = (record.Artist, record.Title);
        }
        else
        {
            var parts = baseName.Split(" - ", 2);
            (artist, title) = parts.Length == 2 ? (parts[0], parts[1]) : ("", baseName);
        }

        string? trackId = record?.SpotifyUrl.Split('/').LastOrDefault();
        return (new MetadataQuery(
            artist, title,
            record is { Duration: { TotalMilliseconds: > 0 } d } ? d : (TimeSpan?)null,
            string.IsNullOrEmpty(trackId) ? null : trackId, null, snapshotId: null, filePath: path),
            TrackMetadata.SidecarPath(directory, baseName));
    }

    /// <summary>
    /// Uses the same lookup order as BuildMetadataQuery: quarantine file first, then exported copy.
    /// </summary>
    public string? ResolveAudioPath(string sessionName, string fileName)
    {
        var directory = ResolveSessionDirectory(sessionName);
        return directory is null ? null
            : ResolveFileInSession(directory, fileName) ?? ResolveExportedPath(directory, fileName);
    }

    /// <summary>
    /// Reads every sidecar in the session and returns the first existing exported path whose file
    /// name matches, ignoring case. Names containing separators are rejected before any read.
    /// </summary>
    string? ResolveExportedPath(string directory, string fileName)
    {
        if (string.IsNullOrEmpty(fileName) || fileName.Contains('/') || fileName.Contains('\\'))
            return null;
        foreach (var sidecarPath in EnumerateFilesThrottled(directory, "*.metadata.json"))
        {
            var exported = ReadMetadataThrottled(sidecarPath)?.ExportedPath;
            if (exported is not null && string.Equals(Path.GetFileName(exported), fileName, StringComparison.OrdinalIgnoreCase) && File.Exists(exported))
                return exported;
        }
        return null;
    }

    /// <summary>
    /// Counts sidecars whose exported path still exists on disk. Unreadable sidecars yield null and
    /// are not counted.
    /// </summary>
    int CountExported(string directory)
    {
        return EnumerateFilesThrottled(directory, "*.metadata.json")
            .Select(ReadMetadataThrottled)
            .Count(m => m?.ExportedPath is { } p && File.Exists(p));
    }

    /// <summary>
    /// Last activity is the newest record timestamp, or the directory's write time when the index
    /// is empty. When the first '_' is at index 10, the name splits as in "yyyy-MM-dd_Chill",
    /// giving date "yyyy-MM-dd" and playlist "Chill". Otherwise the date is empty and the whole
    /// name is the playlist name.
    /// </summary>
    SessionSummary Summarize(string directory)
    {
        var name = Path.GetFileName(directory);
        var records = LatestRecordPerTrack(ReadIndexThrottled(directory));
        var files = ListAudioFiles(directory);
        var lastActivity = records.Count > 0
            ? records.Max(r => r.DownloadedAtUtc)
            : new DateTimeOffset(Directory.GetLastWriteTimeUtc(directory), TimeSpan.Zero);

        var info = ThrottledRead(() => SessionInfo.Read(directory));
        // Takes the playlist URL from the session info, or else from the first record with a
        // source URL. IsPlaylistPhantom is true whenever session info was read.
        var phantomUrl = info?.PlaylistUrl is { Length: > 0 } ? info.PlaylistUrl
            : records.FirstOrDefault(r => !string.IsNullOrEmpty(r.SourcePlaylistUrl))?.SourcePlaylistUrl;

        int stamped = name.IndexOf('_');
        string date = stamped == 10 ? name[..10] : "";
        string playlistName = stamped == 10 ? name[11..] : name;

        return new SessionSummary(
            name, date, playlistName, directory,
            records.Count(r => r.Status == "Downloaded"),
            records.Count(r => r.Status == "NotFound"),
            files.Count,
            files.Count(f => f.Prefix == "K"),
            files.Count(f => f.Prefix is null),
            files.Count(f => f.Prefix == "X"),
            files.Count(f => f.Prefix == "Z"),
            CountExported(directory),
            lastActivity,
            IsPlaylistPhantom: info is not null,
            SpotifyPlaylistUrl: phantomUrl,
            LastRunStartedAtUtc: info?.LastRunStartedAtUtc,
            LastRunFinishedAtUtc: info?.LastRunFinishedAtUtc,
            LastRunCancelled: info?.LastRunCancelled ?? false,
            LastRunTrackCount: info?.LastRunTrackCount ?? 0,
            Number: 0,
            CreatedAtUtc: new DateTimeOffset(Directory.GetCreationTimeUtc(directory), TimeSpan.Zero));
    }

    /// <summary>
    /// Groups records by Spotify URL, or by "Artist - Title" when the URL is empty. If the last
    /// record in read order is Rejected, it is kept. Otherwise a Downloaded record wins over any
    /// other status, with the latest timestamp breaking ties. For example, Downloaded at t1 and
    /// NotFound at t2 keeps the Downloaded record. The result is ordered by timestamp.
    /// </summary>
    static List<DownloadRecord> LatestRecordPerTrack(List<DownloadRecord> records)
    {
        return records
            .GroupBy(r => string.IsNullOrEmpty(r.SpotifyUrl) ? $"{r.Artist} - {r.Title}" : r.SpotifyUrl)
            .Select(g => g.Last().Status != RejectedStatus
                ? g.OrderBy(r => r.Status == "Downloaded" ? 1 : 0).ThenBy(r => r.DownloadedAtUtc).Last()
                : g.Last())
            .OrderBy(r => r.DownloadedAtUtc)
            .ToList();
    }

    /// <summary>
    /// Keeps only files with a listed extension and a nonzero length, sorted by base name ignoring
    /// case.
    /// </summary>
    List<AudioFile> ListAudioFiles(string directory)
    {
        return EnumerateFilesThrottled(directory)
            .Where(f => AudioExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .Where(f => new FileInfo(f).Length > 0)
            .Select(f =>
            {
                var (prefix, baseName) = SplitPrefix(Path.GetFileNameWithoutExtension(f));
                return new AudioFile(Path.GetFileName(f), baseName, prefix);
            })
            .OrderBy(f => f.BaseName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Strips the directory, the extension and any known prefix, so "X__A - B.mp3" gives "A - B".
    /// </summary>
    public static string TrackBaseNameOf(string fileNameOrPath)
    {
        var (_, baseName) = SplitPrefix(Path.GetFileNameWithoutExtension(fileNameOrPath));
        return baseName;
    }

    /// <summary>
    /// A prefix counts only when followed by two underscores and matched case-sensitively, so
    /// "k__A" keeps its full name and a null prefix.
    /// </summary>
    static (string? Prefix, string BaseName) SplitPrefix(string nameWithoutExtension)
    {
        foreach (var prefix in Prefixes)
        {
            if (nameWithoutExtension.StartsWith(prefix + "__", StringComparison.Ordinal))
                return (prefix, nameWithoutExtension[(prefix.Length + 2)..]);
        }

        return (null, nameWithoutExtension);
    }

    /// <summary>
    /// Rejects empty names, names with separators, "." and "..". The full path must start with the
    /// root's full path and exist, and the method returns that full path.
    /// </summary>
    string? ResolveSessionDirectory(string name)
    {
        if (string.IsNullOrEmpty(name) || name.Contains('/') || name.Contains('\\') || name == "." || name == "..")
            return null;

        var full = Path.GetFullPath(Path.Combine(this.QuarantineRoot, name));
        return full.StartsWith(Path.GetFullPath(this.QuarantineRoot), StringComparison.Ordinal) && Directory.Exists(full)
            ? full
            : null;
    }

    /// <summary>
    /// The directory is expected to be a full path from ResolveSessionDirectory, because the
    /// containment check compares it as a raw prefix.
    /// </summary>
    static string? ResolveFileInSession(string directory, string fileName)
    {
        if (string.IsNullOrEmpty(fileName) || fileName.Contains('/') || fileName.Contains('\\'))
            return null;

        var full = Path.GetFullPath(Path.Combine(directory, fileName));
        return full.StartsWith(directory, StringComparison.Ordinal) && File.Exists(full)
            ? full
            : null;
    }

    /// <summary>
    /// X is the prefix that SetPrefix ties to rejected-source bookkeeping. The order of this array
    /// decides which prefix SplitPrefix tries first.
    /// </summary>
    public static readonly string[] Prefixes = { "K", "X", "Z" };

    static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3", ".flac", ".wav", ".m4a", ".ogg", ".opus", ".aac", ".aiff", ".wma"
    };

    /// <summary>
    /// The cap is shared by every read that goes through ThrottledRead on this instance.
    /// </summary>
    const int SessionCatalogMaxConcurrentFileOpens = 64;
    readonly SemaphoreSlim _fileOpenSemaphore;

    /// <summary>
    /// Rejected hides a track from GetSession and is appended by SetPhantomStatus. New marks tracks
    /// that exist only in the snapshot.
    /// </summary>
    const string RejectedStatus = "Rejected";
    const string NewStatus = "New";

    /// <summary>
    /// FileName includes the prefix and extension, BaseName has neither, and Prefix is null when
    /// the file has none.
    /// </summary>
    sealed record AudioFile(string FileName, string BaseName, string? Prefix);
}
