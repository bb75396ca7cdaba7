/*
 * Builds an in-memory lookup of the identity numbers one folder already uses, then answers which
 * number a track should reuse. Load reads the folder's first pool session entries that have a
 * number, in position order, and then its stored row identities. Each becomes a carrier holding an
 * optional spotify id, its name keys and the number. Find matches by spotify id first, then by any
 * shared name key, checking active entries before disabled ones and rows last.
 */
using Microsoft.EntityFrameworkCore;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Data;

/// <summary>
/// The identity numbers known to one folder - all of them: the pool's, including the ones
/// disabled this time (so not written again), and the catalog's (so a track bought in an earlier
/// folder does not get a second number). Names belong to an identity: whichever one we know, any
/// field of the same identity matches, and within a name the artist must be one of the row's
/// artists: `author "title" -> Zero T`/`... real author` share a merge key but not an identity,
/// and the wrong one must not come out of that pairing.
///
/// The spotifyId matters on its own: the pool stores the sanitized album name, the request keeps
/// the original (brackets, periods), so the name does not always join - and two different
/// productions may carry the same name-level identity; searching by name would then give back a
/// different number than the one already made.
/// </summary>
public sealed class FolderNumbers
{
    /// <summary>
    /// A null base name becomes the empty key; Normalize uses form C, so composed and decomposed
    /// accents give the same key before lowercasing.
    /// </summary>
    public static string NameKey(string baseName) => (baseName ?? "").Normalize().ToLowerInvariant();

    /// <summary>
    /// A non-empty spotify id always wins: ("abc", "x") gives "sp:abc", while (null or "", "x")
    /// gives "name:x".
    /// </summary>
    public static string RowKey(string? spotifyId, string nameKey) =>
        !string.IsNullOrEmpty(spotifyId) ? "sp:" + spotifyId : "name:" + nameKey;

    // Nothing read here goes into change tracking: this type only aggregates readings, it writes
    // nothing.
    public static FolderNumbers Load(DownloaderDbContext db, string folderKey)
    {
        var numbers = new FolderNumbers();
        // When the folder has no session, the pool part is skipped and only rows are loaded.
        if (db.PoolSessions.AsNoTracking().Where(s => s.FolderKey == folderKey).Select(s => (long?)s.Id).FirstOrDefault() is { } sid)
            foreach (var entry in db.PoolEntries.AsNoTracking().Where(e => e.PoolSessionId == sid && e.IdentityId != null).OrderBy(e => e.Position).ToList())
                numbers.Add(entry);
        foreach (var row in db.RowIdentities.AsNoTracking().Where(r => r.FolderKey == folderKey).ToList())
            numbers.Add(row);
        return numbers;
    }

    /// <summary>
    /// The lists stay separate so Find can concatenate them in precedence order.
    /// </summary>
    private readonly List<Carrier> _active = new(), _disabled = new(), _rows = new();

    internal void Add(PoolEntry entry)
    {
        if (entry.IdentityId is not { } id) return;
        var names = new List<string> { PoolCsv.EntryKey(entry.Title, entry.Artist) };
        if (!string.IsNullOrEmpty(entry.MergeKey)) names.Add(NameKey(entry.MergeKey));
        (entry.DisabledAt is null ? _active : _disabled).Add(new Carrier(Empty(entry.SpotifyId), names, id));
    }

    /// <summary>
    /// Stripping "sp:" recovers the spotify id; "name:" rows get a null id, so they match only by
    /// name.
    /// </summary>
    internal void Add(RowIdentity row) =>
        _rows.Add(new Carrier(row.RowKey.StartsWith("sp:", StringComparison.Ordinal) ? row.RowKey[3..] : null,
            new[] { row.NameKey }, row.IdentityId));

    /// <summary>
    /// The number already used for this identity, or null. Looks into the pool first - there are
    /// folders where a name is claimed twice, and the pool speaks for the current production -
    /// then the rows for all the rest.
    /// </summary>
    public long? Find(string? spotifyId, params string[] names)
    {
        var id = Empty(spotifyId);
        var all = _active.Concat(_disabled).Concat(_rows);

        // Skipping the id pass for a missing id keeps null from matching every carrier without an
        // id.
        if (id is not null)
            if (all.FirstOrDefault(c => c.SpotifyId == id) is { } same) return same.Number;

        // Keys are compared by exact string equality, so callers must pass keys already built by
        // NameKey or EntryKey.
        return all.FirstOrDefault(c => c.Names.Any(names.Contains))?.Number;
    }

    private sealed record Carrier(string? SpotifyId, IReadOnlyList<string> Names, long Number);

    private static string? Empty(string? text) => string.IsNullOrEmpty(text) ? null : text;
}
