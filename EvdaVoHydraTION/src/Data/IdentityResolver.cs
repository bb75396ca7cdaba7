/*
 * Resolves tracks to stable numeric identities for one database context. The constructor loads
 * every stored identity into two in-memory indexes and starts numbering above the largest of three
 * values: the highest stored Id, the counter file and SQLite's sequence for the table. Resolve
 * reads and extends those indexes, and it adds new rows to the context without saving them. The
 * caller saves the context and calls SaveCounter, which records the last number issued. Because
 * the indexes are built only once, rows written through another path after construction are not
 * seen.
 */
using System.Globalization;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Data;

/// <summary>
/// Resolves a download's track to its <see cref="TrackIdentity"/> row: exact Spotify ID
/// first, then normalized artist + title with a duration tolerance, then a new identity.
/// </summary>
internal sealed class IdentityResolver
{
    /// <summary>
    /// The first identity indexed under a Spotify ID keeps the slot, because Index uses TryAdd.
    /// </summary>
    private readonly Dictionary<string, TrackIdentity> _bySpotify = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by normalized artist and title; one key can hold several identities that differ only
    /// by duration.
    /// </summary>
    private readonly Dictionary<(string Artist, string Title), List<TrackIdentity>> _byDefinition = new();
    private readonly DownloaderDbContext _db;
    private readonly string? _counterPath;
    /// <summary>
    /// Counts identities created by this instance; SaveCounter writes only when this is non-zero.
    /// </summary>
    private int _issued;
    /// <summary>
    /// The highest number known to be used or issued; each new identity takes ++_last.
    /// </summary>
    private long _last;

    /// <summary>
    /// Resolutions where no identity agreed at the second and more than one identity
    /// with the same artist + title lay within the duration tolerance, so a new identity
    /// was issued rather than guessing.
    /// </summary>
    public int NewBecauseAmbiguous { get; private set; }

    /// <summary>
    /// Resolutions where the definition matched an identity already recorded under
    /// another Spotify ID. Counted, not acted on.
    /// </summary>
    public int SameDefinitionOtherSpotifyId { get; private set; }

    /// <summary>
    /// Resolutions whose definition carried no usable duration; those are never matched
    /// by artist + title.
    /// </summary>
    public int WithoutDuration { get; private set; }

    /// <summary>
    /// The counter file is there but could not be read, so new numbers are not
    /// guaranteed to be unused.
    /// </summary>
    public bool CounterUnreadable { get; }


    public IdentityResolver(DownloaderDbContext db)
    {
        _db = db;
        _counterPath = IdentityCounter.PathFor(db.DatabasePath);

        // Ordered by Id, so _last ends at the largest stored Id.
        foreach (var identity in db.TrackIdentities.AsNoTracking().OrderBy(i => i.Id).ToList())
        {
            Index(identity);
            _last = identity.Id;
        }

        var unreadable = false;
        var counter = _counterPath is null ? null : IdentityCounter.Read(_counterPath, out unreadable);
        CounterUnreadable = unreadable;
        if (unreadable)
        {
            Console.WriteLine("track numbers: counter file unreadable, new numbers are not guaranteed to be unused");
        }
        // Taking the largest of the three means a number still recorded in the counter or in
        // sqlite_sequence is not reissued. For example, highest row 40, counter 55 and sequence 48
        // give 55, so the next identity is 56.
        _last = Math.Max(_last, Math.Max(counter ?? 0, Sequence(db)));
    }

    /// <summary>
    /// The artist/title form applied uniformly at write and match time: diacritics
    /// removed, normalized for search, trimmed.
    /// </summary>
    public static string Normalize(string? text) =>
        SearchTextNormalizer.Normalize(QueryNormalization.RemoveDiacritics(text ?? "")).Trim();

    public long Resolve(IdentityDefinition definition)
    {
        // Blank or whitespace IDs are treated as absent, so they are neither looked up nor stored.
        var spotifyId = string.IsNullOrWhiteSpace(definition.SpotifyId) ? null : definition.SpotifyId;
        if (spotifyId is not null && _bySpotify.TryGetValue(spotifyId, out var known))
        {
            return known.Id;
        }

        var normArtist = Normalize(definition.Artist);
        var normTitle = Normalize(definition.Title);
        // Zero or negative durations count as missing, the same as null.
        int? durationMs = definition.DurationMs is > 0 ? definition.DurationMs : null;
        if (durationMs is null)
        {
            WithoutDuration++;
        }

        // Unless both normalized names are non-empty and a duration is present, no definition
        // match is tried, and a new identity is issued even when an identical one exists.
        if (normArtist.Length > 0 && normTitle.Length > 0 && durationMs is { } ms
            && _byDefinition.TryGetValue((normArtist, normTitle), out var candidates))
        {
            // Stored identities without a duration are never candidates.
            var compatible = candidates.Where(i => i.DurationMs is not null).ToList();

            // Exact-second agreement wins, the earliest identity first; otherwise a single
            // identity within two seconds does, and more than one is ambiguous.
            var match = compatible.Where(i => i.DurationMs!.Value / 1000 == ms / 1000).MinBy(i => i.Id);
            // With an incoming 200500 ms, a stored 200900 agrees at the second (200) and wins.
            // Failing that, stored 198600 and 202000 both lie within 2000 ms, so the match is
            // ambiguous and a new identity is issued.
            if (match is null)
            {
                var near = compatible.Where(i => Math.Abs(i.DurationMs!.Value - ms) <= 2_000).ToList();
                if (near.Count == 1)
                {
                    match = near[0];
                }
                else if (near.Count > 1)
                {
                    NewBecauseAmbiguous++;
                }
            }

            if (match is not null)
            {
                // An identity matched by definition that has no ID takes the incoming one, while
                // one holding a different ID keeps its own and the disagreement is only counted.
                if (spotifyId is not null && match.SpotifyId is null)
                {
                    Adopt(match, spotifyId);
                }
                else if (spotifyId is not null && match.SpotifyId != spotifyId)
                {
                    SameDefinitionOtherSpotifyId++;
                }
                return match.Id;
            }
        }

        // The new row stores the normalized names, which Index uses so that later resolves in the
        // same run can match it.
        var row = new TrackIdentity
        {
            Id = ++_last,
            SpotifyId = spotifyId,
            NormArtist = normArtist,
            NormTitle = normTitle,
            DurationMs = durationMs,
            CreatedAt = DateTimeOffset.UtcNow,
        };
        // The row is only added to the context; saving it is left to the caller.
        _db.TrackIdentities.Add(row);
        _issued++;
        Index(row);
        return row.Id;
    }

    /// <summary>
    /// Persist the high-water mark — only when this run actually issued a number, so a
    /// run that resolved nothing new costs no write.
    /// </summary>
    public void SaveCounter()
    {
        // Also skipped when there is no counter path, as for an in-memory database.
        if (_issued > 0 && _counterPath is not null)
        {
            IdentityCounter.Write(_counterPath, _last);
        }
    }

    /// <summary>
    /// Record a Spotify ID against an identity matched by definition that had none.
    /// </summary>
    private void Adopt(TrackIdentity identity, string spotifyId)
    {
        // Use the tracked instance if there is one, so the assignment below is a tracked
        // change rather than a second instance of the same key.
        var row = _db.TrackIdentities.Local.FirstOrDefault(i => i.Id == identity.Id);
        // When the context is not tracking this row, the no-tracking instance loaded in the
        // constructor is attached, so changing its ID below becomes an update on save.
        if (row is null)
        {
            _db.TrackIdentities.Attach(row = identity);
        }
        row.SpotifyId = spotifyId;
        // Keeps the indexed instance in step when the change went to a different, already tracked
        // instance.
        identity.SpotifyId = spotifyId;
        // This ID was not indexed before, or Resolve would have returned early, so later resolves
        // of it now take the first branch.
        _bySpotify[spotifyId] = identity;
    }

    /// <summary>
    /// The identity table's own allocation high-water mark, from sqlite_sequence.
    /// </summary>
    private static long Sequence(DownloaderDbContext db)
    {
        // The raw command below needs an open connection.
        db.Database.OpenConnection();
        using var command = db.Database.GetDbConnection().CreateCommand();
        // Microsoft.Data.Sqlite requires a command to carry the connection's active transaction,
        // so the context's current one is passed along when there is one.
        command.Transaction = db.Database.CurrentTransaction?.GetDbTransaction();
        // COALESCE yields 0 when the table has no sequence row yet.
        command.CommandText = "SELECT COALESCE(MAX(seq), 0) FROM sqlite_sequence WHERE name = 'track_identity'";
        return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    private void Index(TrackIdentity identity)
    {
        var spotifyId = identity.SpotifyId;
        if (spotifyId is not null)
        {
            _bySpotify.TryAdd(spotifyId, identity);
        }
        // Identities with an empty normalized artist or title stay reachable by Spotify ID only.
        if (identity.NormArtist.Length == 0 || identity.NormTitle.Length == 0)
        {
            return;
        }

        var key = (identity.NormArtist, identity.NormTitle);
        if (!_byDefinition.TryGetValue(key, out var candidates))
        {
            _byDefinition[key] = candidates = [];
        }
        candidates.Add(identity);
    }
}
