/*
 * Loads seeded pool sessions and their entries from the database into immutable per-folder pools,
 * then reshapes a pool for its callers. Loading takes two queries: the matching sessions first,
 * then all their entries at once, grouped in memory. A pool can be narrowed to a playlist
 * snapshot, turned into queue tracks with operator edits laid over live rows, or shown as a
 * snapshot or plain track list. Supersedes answers whether an operator edit in the pool replaces a
 * given track. Each of these returns a new object or list, and none of them writes back to the
 * database.
 */
using Microsoft.EntityFrameworkCore;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Data;

/// <summary>Seeded pools, read for browsing (the repair/recompile views) and for queuing - one load path.</summary>
public static class PoolReader
{
    /// <summary>A pool-backed session's display name: its playlist name, else the deck's own label.</summary>
    public static string SessionNameFor(SessionInfo? info, string label) =>
        string.IsNullOrEmpty(info?.PlaylistName) ? label : info.PlaylistName;

    /// <summary>
    /// Any seed source counts here, CSV or not; a null folderKey loads every seeded session.
    /// </summary>
    public static IReadOnlyDictionary<string, CsvPool> LoadSeededPools(
        DownloaderDbContext db, string? folderKey = null) => Load(db, folderKey, csvOnly: false);

    /// <summary>Only CSV-seeded sessions: the manual repair/recompile views walk these pools, entry by entry.</summary>
    public static IReadOnlyDictionary<string, CsvPool> LoadCsvPools(
        DownloaderDbContext db, string? folderKey = null) => Load(db, folderKey, csvOnly: true);

    /// <summary>
    /// Two queries: first the candidate sessions (only id, folder key and seed source loaded), then every
    /// entry of those sessions in a single WHERE-IN round trip. Disabled entries stay out of the pool, but
    /// their names still count towards AllNames.
    /// </summary>
    private static IReadOnlyDictionary<string, CsvPool> Load(
        DownloaderDbContext db, string? folderKey, bool csvOnly)
    {
        // A session qualifies only with both SeededAt and SeededFrom set; csvOnly further requires
        // the "csv:" prefix. The query first projects to an anonymous type and only turns it into
        // a tuple after ToList, because expression trees cannot hold tuple literals.
        List<(long Id, string FolderKey, string? SeededFrom)> sessions = db.PoolSessions
            .AsNoTracking()
            .Where(s => s.SeededAt != null && s.SeededFrom != null
                && (!csvOnly || s.SeededFrom.StartsWith("csv:")))
            .Where(s => folderKey == null || s.FolderKey == folderKey)
            .Select(s => new { s.Id, s.FolderKey, s.SeededFrom })
            .ToList()
            .Select(s => (s.Id, s.FolderKey, s.SeededFrom))
            .ToList();
        // With no sessions the entries query is skipped, and callers still get an ordinal-keyed
        // dictionary.
        if (sessions.Count == 0)
            return new Dictionary<string, CsvPool>(StringComparer.Ordinal);

        // ids.Contains inside the query becomes the single IN filter, so each session costs no
        // extra round trip.
        List<long> ids = sessions.Select(s => s.Id).ToList();
        // Projected, not materialized wholesale: only what Entry needs goes over the wire.
        List<(long PoolSessionId, int Position, string Title, string Artist, int? DurationMs,
            string? SpotifyId, string Source, string? MergeKey, bool TitleEdited, bool ArtistEdited,
            bool DurationEdited, bool RepairOpen, DateTimeOffset? DisabledAt)> all = db.PoolEntries
            .AsNoTracking()
            .Where(e => ids.Contains(e.PoolSessionId))
            .Select(e => new
            {
                e.PoolSessionId, e.Position, e.Title, e.Artist, e.DurationMs, e.SpotifyId, e.Source,
                e.MergeKey, e.TitleEdited, e.ArtistEdited, e.DurationEdited, e.RepairOpen, e.DisabledAt,
            })
            .ToList()
            .Select(e => (e.PoolSessionId, e.Position, e.Title, e.Artist, e.DurationMs, e.SpotifyId,
                e.Source, e.MergeKey, e.TitleEdited, e.ArtistEdited, e.DurationEdited, e.RepairOpen,
                e.DisabledAt))
            .ToList();
        // Only enabled entries go into the pool. A session whose entries are all disabled finds no
        // key in the lookup and gets an empty sequence, not an error.
        ILookup<long, (long PoolSessionId, int Position, string Title, string Artist, int? DurationMs,
            string? SpotifyId, string Source, string? MergeKey, bool TitleEdited, bool ArtistEdited,
            bool DurationEdited, bool RepairOpen, DateTimeOffset? DisabledAt)> entries =
            all.Where(e => e.DisabledAt == null).ToLookup(e => e.PoolSessionId);
        // Built from every entry, disabled ones included, so AllNames still recognises a name the
        // operator switched off.
        ILookup<long, string> names = all.ToLookup(e => e.PoolSessionId,
            e => PoolCsv.EntryKey(e.Title, e.Artist));
        // Keyed by folder key with ordinal comparison, so each folder key must belong to at most
        // one selected session or ToDictionary throws. FileName falls back to an empty string when
        // no display name comes back, and entries are sorted by Position.
        return sessions.ToDictionary(
            s => s.FolderKey,
            s => new CsvPool(
                s.FolderKey,
                PoolImport.CsvFileNameForDisplay(s.SeededFrom) ?? "",
                [.. entries[s.Id].OrderBy(e => e.Position)
                    .Select(e => new Entry(e.Position, e.Title, e.Artist, e.DurationMs,
                        e.SpotifyId, e.Source, e.MergeKey, e.TitleEdited, e.ArtistEdited,
                        e.DurationEdited, e.RepairOpen))],
                IsCsv: PoolImport.IsFromCsv(s.SeededFrom),
                AllNames: names[s.Id].ToHashSet(StringComparer.Ordinal)),
            StringComparer.Ordinal);
    }

    /// <summary>One pool entry: the name the CSV gave, with overrides if the operator laid new metadata on it.</summary>
    public sealed record Entry(
        int Position,
        string Title,
        string Artist,
        int? DurationMs,
        string? SpotifyId = null,
        string Source = "csv",
        string? MergeKey = null,
        bool TitleEdited = false,
        bool ArtistEdited = false,
        bool DurationEdited = false,
        bool RepairOpen = false)
    {
        /// <summary>The stored merge key where there is one, else the base-name built from artist and title.</summary>
        public string KeyOrFallback => MergeKey ?? DownloaderPaths.TrackBaseName(Artist ?? "", Title);
    }

    /// <summary>A seeded pool: the names, in playlist order, that a seeder gets to work with.</summary>
    public sealed record CsvPool(
        string FolderKey,
        string FileName,
        IReadOnlyList<Entry> Entries,
        bool IsCsv = true,
        IReadOnlySet<string>? AllNames = null)
    {
        /// <summary>
        /// True once an operator edit in the pool stands in for the given track. With a Spotify id: an entry of
        /// that id the operator edited to a different name. For a CSV pool: the name is unknown to AllNames and
        /// some entry has been edited. Otherwise: an edited entry without a Spotify id whose merge key is the
        /// track's base-name.
        /// </summary>
        public bool Supersedes(string? spotifyId, string? artist, string? title)
        {
            // Worked out once from the asked title and artist. The CSV branch and marked both
            // compare against it.
            string name = PoolCsv.EntryKey(title, artist);
            // A Spotify id decides alone. Example: the track has id X, and an entry with id X has
            // its title edited so its key no longer matches the asked name; that returns true. If
            // the edited entry still yields the same key, it returns false.
            if (!string.IsNullOrEmpty(spotifyId))
                return Entries.Any(e => e.SpotifyId == spotifyId && marked(e));
            // A null AllNames means false. Otherwise the name must be absent from every entry,
            // disabled ones too, and any title or artist edit anywhere in the pool is enough.
            // Duration-only edits never count.
            if (IsCsv)
                return AllNames is not null && !AllNames.Contains(name) && Entries.Any(e => e.TitleEdited || e.ArtistEdited);
            // A non-CSV pool merges on the base-name the track rode in on.
            string oldKey = DownloaderPaths.TrackBaseName(artist, title);
            // Only edited entries without a Spotify id are considered. The comparison ignores
            // case, so a MergeKey differing from oldKey only in letter case still matches.
            return Entries.Any(e => e.SpotifyId is null && marked(e)
                && string.Equals(e.MergeKey, oldKey, StringComparison.OrdinalIgnoreCase));

            // Edited by the operator, and now named differently from the track asked about.
            bool marked(Entry e) => (e.TitleEdited || e.ArtistEdited)
                && PoolCsv.EntryKey(e.Title, e.Artist) != name;
        }

        /// <summary>
        /// The pool narrowed to the current playlist, order preserved. Entries that did not come from Spotify
        /// are always kept; Spotify entries stay only while the snapshot still holds them, by Spotify id or,
        /// lacking one, by base-name. Without a snapshot the pool is returned as it is.
        /// </summary>
        public CsvPool OnCurrentPlaylist(PlaylistSnapshot? snapshot)
        {
            // A missing snapshot or a null track list leaves the pool unfiltered and returns this
            // same instance.
            List<PlaylistSnapshotTrack>? tracks = snapshot?.Tracks;
            if (tracks == null) return this;
            // Null tracks are dropped so the two sets below can read their fields.
            List<PlaylistSnapshotTrack> live = tracks.Where(t => t != null).ToList();
            // Ids compare exactly, so an entry's Spotify id must match the snapshot's character
            // for character.
            HashSet<string> ids = live.Where(t => !string.IsNullOrEmpty(t.SpotifyId))
                .Select(t => t.SpotifyId).ToHashSet(StringComparer.Ordinal);
            // Names come only from snapshot tracks lacking an id and compare ignoring case. An
            // entry without an id therefore stays only if an id-less snapshot track has the same
            // base-name.
            HashSet<string> keys = live.Where(t => string.IsNullOrEmpty(t.SpotifyId))
                .Select(t => DownloaderPaths.TrackBaseName(t.Artist, t.Title))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The with copy keeps FolderKey, FileName, IsCsv and AllNames and replaces only
            // Entries, in their original order.
            return this with
            {
                Entries = [.. Entries.Where(e => e.Source != "spotify"
                    || (e.SpotifyId is not null ? ids.Contains(e.SpotifyId) : keys.Contains(e.KeyOrFallback)))],
            };
        }

        /// <summary>
        /// Re-form the seed's own queue rows, operator edits laid over a live Spotify row where one is. An entry
        /// is matched to the original tracks by Spotify id, or - for a Spotify entry without one - by base-name;
        /// an entry with no match is queued from its own title, artist and duration.
        /// </summary>
        /// <remarks>
        /// An edited duration replaces the track's own only where the pool holds one.
        /// </remarks>
        public List<PlaylistTrack> ToQueueTracks(
            IReadOnlyList<PlaylistTrack> originals, string playlistName, string playlistUrl)
        {
            // Null tracks and tracks without an id are left out. For a repeated id the first track
            // wins.
            var bySpotifyId = originals
                .Where(t => t is not null && !string.IsNullOrEmpty(t.SpotifyId))
                .GroupBy(t => t.SpotifyId!)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            // Tracks without an id are indexed by base-name, ignoring case. The first track of
            // each name wins.
            var byName = originals
                .Where(t => t is not null && string.IsNullOrEmpty(t.SpotifyId))
                .GroupBy(t => DownloaderPaths.TrackBaseName(t.PrimaryArtist, t.Title),
                    StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var queue = new List<PlaylistTrack>();
            foreach (Entry e in Entries)
            {
                // An entry with an id is looked up by id only and never falls back to its name.
                // Name lookup serves only Spotify-sourced entries without an id, so CSV entries
                // without an id always take the unmatched path.
                PlaylistTrack? currentTrack = e.SpotifyId is not null
                    ? bySpotifyId.GetValueOrDefault(e.SpotifyId)
                    : e.Source == "spotify"
                        ? byName.GetValueOrDefault(e.KeyOrFallback)
                        : null;
                // Unmatched entries are rebuilt from their own fields. A missing duration becomes
                // zero, and a missing artist or id becomes an empty string.
                if (currentTrack == null)
                    queue.Add(new PlaylistTrack(
                        e.Title,
                        new[] { e.Artist ?? "" },
                        TimeSpan.FromMilliseconds(e.DurationMs ?? 0),
                        e.SpotifyId ?? "",
                        playlistName,
                        playlistUrl));
                else // lay operator edits over the current playlist's track
                    queue.Add(currentTrack with
                    {
                        Title = e.TitleEdited ? e.Title : currentTrack.Title,
                        Artists = e.ArtistEdited ? new[] { e.Artist ?? "" } : currentTrack.Artists,
                        Duration = e.DurationEdited && e.DurationMs is { } ms ? TimeSpan.FromMilliseconds(ms) : currentTrack.Duration,
                    });
            }
            // One queue row per enabled entry, in pool order. A matched row keeps the original's
            // other fields, including its playlist values, not the playlistName and playlistUrl
            // passed in.
            return queue;
        }

        /// <summary>The pool as a snapshot, for a session's own viewport - a version, not the playlist's latest.</summary>
        public PlaylistSnapshot AsSnapshot(DateTimeOffset at) => new(
            "", FileName, at,
            Entries.Select(e => new PlaylistSnapshotTrack(
                e.Position, e.SpotifyId ?? "", e.Artist ?? "", e.Title, Duration(e.DurationMs))
            ).ToList());

        /// <summary>The pool as plain tracks, order kept - for the queue builder, same shape as any other source.</summary>
        public List<PlaylistTrack> ToTracks(string playlistName, string playlistUrl = "") =>
            Entries.Select(e => new PlaylistTrack(
                e.Title,
                new[] { e.Artist ?? "" },
                TimeSpan.FromMilliseconds(e.DurationMs ?? 0),
                e.SpotifyId ?? "",
                playlistName,
                playlistUrl)).ToList();

        /// <summary>
        /// An entry without a duration shows as empty text rather than zero.
        /// </summary>
        private static string Duration(int? ms) =>
            ms is { } v ? DurationText.FormatMs(v) : "";
    }
}
