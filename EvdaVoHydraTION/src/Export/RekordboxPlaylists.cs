/*
 * Turns export records into Rekordbox playlist descriptions that all hang under one root folder.
 * FromSnapshots reads the parsed groups of each snapshotted record. It files the record's
 * track/alias entry into one playlist per tag, style, set time, strength or energy level and
 * kreacja name, plus a favourites playlist. BuildAsync loads pool sessions and their enabled
 * entries from the database. It resolves each entry to an exported track and emits one playlist
 * per session. Every returned playlist carries its parent folder path, so the result is a flat
 * list.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using EvdaVo.HydraTION.Data;

namespace EvdaVo.HydraTION.Export;

// Playlisty Rekordboxa HydraTION: ciag wejsciowy -> spłaszczone playlisty XML
// (porzadek FromSnapshots jest deterministyczny).
public static class RekordboxPlaylists
{
    // Katalog korzenia.
    public const string RootFolder = "HydraTION";
    public const string TagsFolder = "Tagi";
    public const string StylesFolder = "Style";
    public const string SetTimeFolder = "Set Time";
    public const string StrengthFolder = "Strength";
    public const string EnergyFolder = "Energy";
    public const string KreacjeFolder = "Kreacje";
    public const string FavoritePlaylist = "Ulubione";
    public const string SessionsFolderName = "Sesje";
    /// <summary>
    /// Parent path shared by every session playlist built in BuildAsync.
    /// </summary>
    public static readonly IReadOnlyList<string> SessionsFolder = new[] { RootFolder, SessionsFolderName };

    // Nazwa playlisty poziomu = "<Nazwa_tagu> <Wartosc_param>" (np. 'Strength 6').
    public static string LevelPlaylistName(string tag, int value) =>
        tag + " " + value.ToString(CultureInfo.InvariantCulture);

    public static IReadOnlyList<RekordboxXmlGenerator.Playlist> FromSnapshots(IEnumerable<ExportRecord> rows)
    {
        // Keyed by folder plus upper-cased name, while Name keeps the spelling first seen. The
        // order list keeps creation order, because the result is built from order rather than from
        // dictionary enumeration.
        var groups = new Dictionary<(string Folder, string Key), (string Name, List<RekordboxXmlGenerator.EntryRef> Entries)>();
        var order = new List<(string Folder, string Key)>();

        void Add(string folder, string raw, RekordboxXmlGenerator.EntryRef entry)
        {
            // Strips '#' and '|' and then trims, so " #Deep|House " becomes "DeepHouse". A name
            // left empty creates no playlist.
            string name = raw.Replace("#", "").Replace("|", "").Trim();
            if (name.Length == 0) return;
            // "deep" and "DEEP" in the same folder therefore share one playlist.
            var key = (folder, name.ToUpperInvariant()); // bez rozróżniania wielkości liter
            if (!groups.TryGetValue(key, out var g))
            {
                g = (name, new List<RekordboxXmlGenerator.EntryRef>());
                groups[key] = g;
                order.Add(key);
            }
            // An entry equal to one already listed is not added again.
            if (!g.Entries.Contains(entry)) g.Entries.Add(entry);
        }

        // Only records with a snapshot key take part. The ordinal sort on LocationNorm fixes both
        // playlist order and entry order.
        foreach (var r in rows.Where(r => r.XmlSnapshotKey is not null)
                              .OrderBy(r => r.LocationNorm, StringComparer.Ordinal))
        {
            var groups2 = ExportSnapshot.Groups.Parse(r.XmlGroups);
            var entry = new RekordboxXmlGenerator.EntryRef(r.TrackId, r.AliasStyleId);

            foreach (var t in groups2.Tags) Add(TagsFolder, t, entry);
            foreach (var s in groups2.Styles) Add(StylesFolder, s, entry);
            foreach (var st in groups2.SetTimeNames) Add(SetTimeFolder, st, entry);
            // Level values become names such as "Strength 6", grouped inside their own folder.
            foreach (var lv in groups2.StrengthLevels) Add(StrengthFolder, LevelPlaylistName(StrengthFolder, lv.Value), entry);
            foreach (var lv in groups2.EnergyLevels) Add(EnergyFolder, LevelPlaylistName(EnergyFolder, lv.Value), entry);
            // The empty folder sends this playlist straight under the root, as the branch below
            // shows.
            if (groups2.Favorite) Add("", FavoritePlaylist, entry);
            foreach (var kr in groups2.KreacjaNames) Add(KreacjeFolder, kr, entry);
        }

        return order.Select(k =>
        {
            var g = groups[k];
            // rodzic = Folder pusty ? Root : Root/Folder
            return new RekordboxXmlGenerator.Playlist(g.Name, g.Entries,
                k.Folder.Length > 0 ? new[] { RootFolder, k.Folder } : new[] { RootFolder });
        }).ToList();
    }

    // Playlisty sesji: wpisy puli (PoolEntries) dopasowane do eksportowanych track-ów
    //  a) po Track.Id, jesli jest wsrod eksportowanych,
    //  b) po SpotifyId,
    //  c) po Title+Artist (bez rozróżniania wielkości liter).
    public static async Task<IReadOnlyList<RekordboxXmlGenerator.Playlist>> BuildAsync(
        DownloaderDbContext db, IReadOnlyCollection<ExportRecord> rows, CancellationToken ct = default)
    {
        // Records whose AliasStyleId is 0 are ignored. Each track keeps its distinct entries in
        // location order.
        var entriesOf = rows.Where(r => r.AliasStyleId != 0)
                            .OrderBy(r => r.LocationNorm, StringComparer.Ordinal)
                            .GroupBy(r => r.TrackId)
                            .ToDictionary(g => g.Key,
                                g => g.Select(r => new RekordboxXmlGenerator.EntryRef(r.TrackId, r.AliasStyleId)).Distinct().ToList());
        var exportedTrackIds = entriesOf.Keys.ToHashSet();
        // With nothing exported, the method returns early and never queries the database.
        if (exportedTrackIds.Count == 0) return Array.Empty<RekordboxXmlGenerator.Playlist>();

        var tracks = await db.Tracks.Where(t => exportedTrackIds.Contains(t.Id))
            .Select(t => new { t.Id, t.SpotifyId, t.Title, t.Artist })
            .ToListAsync(ct);
        // When several tracks share a SpotifyId, the first one loaded wins.
        var bySpotify = tracks.Where(t => !string.IsNullOrEmpty(t.SpotifyId))
            .GroupBy(t => t.SpotifyId!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.Ordinal);
        // Keys are invariant lower-case, with a null artist treated as "". The first track wins on
        // a clash.
        var byTitleArtist = tracks
            .GroupBy(t => (Title: t.Title.ToLowerInvariant(), Artist: (t.Artist ?? "").ToLowerInvariant()))
            .ToDictionary(g => g.Key, g => g.First().Id);
        // Track.Id eksportowany <=> Id w tym zbiorze
        var snapping = tracks.Select(t => t.Id).ToHashSet();

        var sessions = await db.PoolSessions.ToListAsync(ct);
        // Disabled entries are dropped, and each session's entries are ordered by Position.
        var entries = (await db.PoolEntries.Where(e => e.DisabledAt == null).ToListAsync(ct))
            .GroupBy(e => e.PoolSessionId)
            .ToDictionary(g => g.Key, g => g.OrderBy(e => e.Position).ToList());

        var result = new List<RekordboxXmlGenerator.Playlist>();
        foreach (var sess in sessions)
        {
            // A session with no enabled entries gets no playlist.
            if (!entries.TryGetValue(sess.Id, out var pes)) continue;
            var trackIds = new List<long>();
            foreach (var pe in pes)
            {
                // Tries the entry's own TrackId first if it was exported, then SpotifyId, then
                // title and artist. An entry that matches none of them is dropped.
                long? tid = pe.TrackId is { } known && snapping.Contains(known) ? known
                          : (pe.SpotifyId != null && bySpotify.TryGetValue(pe.SpotifyId, out var spotifyMatch) ? spotifyMatch
                          : (byTitleArtist.TryGetValue((pe.Title.ToLowerInvariant(), (pe.Artist ?? "").ToLowerInvariant()), out var ta) ? ta : null));
                // A track appears once per session even if several entries resolve to it.
                if (tid is { } t && !trackIds.Contains(t)) trackIds.Add(t);
            }
            if (trackIds.Count == 0) continue;
            // The entriesOf lookup cannot miss, because every resolved ID comes from tracks
            // filtered by exportedTrackIds. Each track contributes all of its alias entries.
            result.Add(new RekordboxXmlGenerator.Playlist(
                sess.FolderName,
                trackIds.SelectMany(id => entriesOf[id]).ToList(),
                SessionsFolder));
        }
        return result;
    }
}
