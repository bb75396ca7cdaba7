/*
 * Gives each playlist entry, download-index record and audio file in a session folder a track
 * identity number, reusing a number the folder already holds before asking IdentityResolver for a
 * new one. ReadCandidates gathers what is on disk, FolderNumbers matches by SpotifyId and name
 * keys, and only unmatched candidates become RowIdentity rows. EnsureFolderAsync does this for one
 * folder inside a serializable transaction. StartAsync raises the counter from sidecars, runs a
 * backfill over every session once (guarded by an IdentityBackfillMark) and can mirror the results
 * to sidecars. In each path the resolver's counter is saved before SaveChangesAsync.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Data;

public static class TrackNumbers
{
    /// <summary>
    /// Entries are numbered per session against that session's FolderNumbers, and one resolver
    /// serves all groups with its counter saved once at the end.
    /// </summary>
    internal static void AssignToEntries(DownloaderDbContext db,
        IReadOnlyList<PoolEntry> entries)
    {
        var resolver = new IdentityResolver(db);
        foreach (var group in entries.GroupBy(e => e.PoolSessionId))
        {
            // Tracked sessions are searched first, so a session added but not yet saved is still
            // found; a session without a folder key gets an empty FolderNumbers, so its entries
            // match only one another.
            var folderKey = db.PoolSessions.Local
                                .FirstOrDefault(s => s.Id == group.Key)?.FolderKey
                         ?? db.PoolSessions.AsNoTracking()
                                .Where(s => s.Id == group.Key)
                                .Select(s => s.FolderKey).FirstOrDefault();
            var numbers = folderKey is null
                ? new FolderNumbers()
                : FolderNumbers.Load(db, folderKey);
            // Ordering by Position lets the earliest entry claim a number; a later entry with the
            // same keys then finds it through numbers.Add.
            foreach (var entry in group.OrderBy(e => e.Position))
                Assign(entry, numbers, resolver);
        }
        resolver.SaveCounter();
    }

    /// <summary>
    /// Undoes AssignToEntries in memory: every TrackIdentity tracked as added or modified is
    /// detached so SaveChanges will not write it, and the entries lose their IdentityId; unchanged
    /// identities stay attached.
    /// </summary>
    internal static void Withdraw(DownloaderDbContext db, IReadOnlyList<PoolEntry> entries)
    {
        foreach (var tracked in db.ChangeTracker.Entries<TrackIdentity>()
            .Where(e => e.State != EntityState.Unchanged).ToList())
            tracked.State = EntityState.Detached;
        foreach (var entry in entries) entry.IdentityId = null;
    }

    static void Assign(PoolEntry entry, FolderNumbers numbers, IdentityResolver resolver)
    {
        // The title/artist key is always tried; a MergeKey adds its name key as a second match.
        List<string> keys =
        [
            PoolCsv.EntryKey(entry.Title, entry.Artist),
        ];
        if (!string.IsNullOrEmpty(entry.MergeKey)) keys.Add(FolderNumbers.NameKey(entry.MergeKey));

        entry.IdentityId = numbers.Find(entry.SpotifyId, keys.ToArray())
            ?? resolver.Resolve(new IdentityDefinition(entry.SpotifyId, entry.Artist,
                entry.Title, entry.DurationMs));
        // The entry is added whether its number was found or resolved, so later entries with the
        // same SpotifyId or keys reuse it.
        numbers.Add(entry);
    }


    /// <summary>
    /// Candidates are read and Missing is checked before any transaction opens, so a folder with
    /// nothing missing costs no lock; the tracker is cleared afterwards so nothing from this folder
    /// stays attached to db.
    /// </summary>
    public static async Task EnsureFolderAsync(DownloaderDbContext db, string directory,
        CancellationToken ct = default)
    {
        var folderKey = PoolSeeder.FolderKeyOf(directory);
        var candidates = ReadCandidates(directory);
        if (!Missing(db, folderKey, candidates)) return;

        await using var tx = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var resolver = new IdentityResolver(db);
        AssignFolder(db, resolver, folderKey, candidates);
        resolver.SaveCounter();
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        db.ChangeTracker.Clear();
    }

    public static async Task TryEnsureFolderAsync(string databasePath, string directory)
    {
        try
        {
            // A missing database file or folder returns quietly; any other failure becomes one
            // console line naming the folder and exception type, leaving the folder unassigned.
            if (!File.Exists(databasePath) || !Directory.Exists(directory)) return;
            using var db = new DownloaderDbContext(databasePath);
            db.ConfigureConnection();
            await EnsureFolderAsync(db, directory);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"track numbers: session {Path.GetFileName(directory)} left for later: {ex.GetType().Name}");
        }
    }

    /// <summary>
    /// True when the session has entries without IdentityId or any candidate is absent from
    /// FolderNumbers; playlist candidates are ignored once the session has SeededAt, the same rule
    /// AssignFolder applies.
    /// </summary>
    static bool Missing(DownloaderDbContext db, string folderKey,
        IReadOnlyList<Candidate> candidates)
    {
        var session = db.PoolSessions.AsNoTracking()
            .FirstOrDefault(s => s.FolderKey == folderKey);
        if (session is not null
            && db.PoolEntries.Any(e => e.PoolSessionId == session.Id && e.IdentityId == null))
            return true;

        var numbers = FolderNumbers.Load(db, folderKey);
        return candidates.Any(c =>
            !(c.FromPlaylist && session?.SeededAt is not null)
            && numbers.Find(c.Definition.SpotifyId, c.NameKey) is null);
    }

    /// <summary>
    /// Returns how many entries and rows were numbered. Entries go first, so their numbers are
    /// already in FolderNumbers when the candidates are matched.
    /// </summary>
    static (int entries, int rows) AssignFolder(DownloaderDbContext db,
        IdentityResolver resolver, string folderKey, IReadOnlyList<Candidate> candidates)
    {
        var numbers = FolderNumbers.Load(db, folderKey);
        var session = db.PoolSessions.AsNoTracking()
            .FirstOrDefault(s => s.FolderKey == folderKey);
        var entries = session is null ? [] : db.PoolEntries
            .Where(e => e.PoolSessionId == session.Id && e.IdentityId == null)
            .OrderBy(e => e.Position)
            .ToList();
        foreach (var entry in entries) Assign(entry, numbers, resolver);

        var rows = 0;
        // A candidate matching an earlier one finds it through numbers.Add(row) and adds no second
        // row.
        foreach (var candidate in candidates)
        {
            if (candidate.FromPlaylist && session?.SeededAt is not null) continue;
            var spotifyId = candidate.Definition.SpotifyId;
            if (numbers.Find(spotifyId, candidate.NameKey) is not null) continue;
            var row = new RowIdentity
            {
                FolderKey = folderKey,
                RowKey = FolderNumbers.RowKey(spotifyId, candidate.NameKey),
                NameKey = candidate.NameKey,
                IdentityId = resolver.Resolve(candidate.Definition),
            };
            db.RowIdentities.Add(row);
            numbers.Add(row);
            rows++;
        }
        return (entries.Count, rows);
    }

    /// <summary>
    /// The list order decides which candidate claims a number first: snapshot tracks by Position,
    /// then index records, then audio files in the folder and its "_zamiennik" subfolder in ordinal
    /// name order. Only snapshot tracks are flagged FromPlaylist.
    /// </summary>
    static List<Candidate> ReadCandidates(string directory)
    {
        var candidates = new List<Candidate>();
        var snapshot = PlaylistSnapshot.Read(directory);
        foreach (var track in (snapshot?.Tracks ?? new List<PlaylistSnapshotTrack>())
                     .Where(t => t is not null).OrderBy(t => t.Position))
        {
            // A duration is kept only if it parses and is positive; for example, a 185-second span
            // gives 185000 ms, and a zero or unparsable value gives null.
            var duration = DurationText.TryParse(track.Duration, out var span) && span > TimeSpan.Zero
                ? (int?)span.TotalMilliseconds
                : null;
            candidates.Add(new Candidate(new IdentityDefinition(
                    NullIfEmpty(track.SpotifyId), track.Artist, track.Title, duration),
                PoolCsv.EntryKey(track.Title ?? "", track.Artist), true));
        }

        // Records read before an IOException stay in the list; the rest of the index is skipped.
        try
        {
            foreach (var record in new DownloadIndexService(
                         Path.Combine(directory, "index.csv")).ReadRecords())
            {
                var duration = record.Duration > TimeSpan.Zero
                    ? (int?)record.Duration.TotalMilliseconds
                    : null;
                // The SpotifyId is the last '/' segment of SpotifyUrl; an empty URL or a trailing
                // slash yields an empty segment, which becomes null.
                candidates.Add(new Candidate(new IdentityDefinition(
                        NullIfEmpty(record.SpotifyUrl.Split('/').LastOrDefault()),
                        record.Artist, record.Title, duration),
                    PoolCsv.EntryKey(record.Title, record.Artist), false));
            }
        }
        catch (IOException)
        {
        }

        foreach (var subdirectory in new[] { directory, Path.Combine(directory, "_zamiennik") })
        {
            if (!Directory.Exists(subdirectory)) continue;
            foreach (var file in Directory.EnumerateFiles(subdirectory)
                         .Select(Path.GetFileName).OfType<string>()
                         .Where(f => !f.StartsWith('.') && AudioFiles.LooksLikeAudio(f))
                         .Order(StringComparer.Ordinal))
            {
                // The state prefix is dropped, then the name is split at the first " - " only. For
                // example, "A - Song - Live" gives artist "A" and title "Song - Live"; a name
                // without " - " gets an empty artist and the whole name as title.
                var name = StatePrefix.Split(Path.GetFileNameWithoutExtension(file)).Item2;
                var split = name.Split(" - ", 2);
                candidates.Add(new Candidate(new IdentityDefinition(null,
                        split.Length == 2 ? split[0] : "", split.Length == 2 ? split[1] : name, null),
                    FolderNumbers.NameKey(name), false));
            }
        }
        return candidates;
    }

    public static async Task<IdentityBackfillReport?> StartAsync(DownloaderDbContext db,
        string quarantineRoot, bool mirrorSidecars, CancellationToken ct = default)
    {
        var sessions = Directory.Exists(quarantineRoot)
            ? Directory.EnumerateDirectories(quarantineRoot).OrderBy(Path.GetFileName, StringComparer.Ordinal).ToList()
            : [];
        // The counter is raised to the highest number found in any session's sidecars, or 0 when
        // there are no sessions.
        var path = IdentityCounter.PathFor(db.DatabasePath);
        if (path is not null)
            IdentityCounter.RaiseTo(path, sessions.Select(IdentitySidecars.Highest).DefaultIfEmpty(0).Max());

        IdentityBackfillReport? report = null;
        // Candidates are read before the transaction opens, so disk reads do not hold it open.
        if (!db.IdentityBackfillMarks.Any())
        {
            var byKey = new List<(string key, List<Candidate> candidates)>();
            foreach (var directory in sessions)
                byKey.Add((PoolSeeder.FolderKeyOf(directory), ReadCandidates(directory)));

            await using var tx = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
            // The mark is checked again inside the serializable transaction, so a backfill
            // finished in the meantime is not repeated.
            if (!db.IdentityBackfillMarks.Any())
            {
                // Sessions with no folder under quarantineRoot are added with no candidates, so
                // their unnumbered entries are still numbered; they come after the disk folders in
                // ordinal order.
                foreach (var key in db.PoolSessions.AsNoTracking().Select(s => s.FolderKey)
                             .ToList().Except(byKey.Select(k => k.key)).Order(StringComparer.Ordinal))
                    byKey.Add((key, new List<Candidate>()));

                var resolver = new IdentityResolver(db);
                int entries = 0, rows = 0;
                foreach (var (key, candidates) in byKey)
                {
                    var (e, r) = AssignFolder(db, resolver, key, candidates);
                    entries += e; rows += r;
                    // Changes are saved after each folder, but all of them commit together at the
                    // end.
                    resolver.SaveCounter();
                    await db.SaveChangesAsync(ct);
                }

                // The mark is a single row with Id 1; only the run that writes it builds a report,
                // and every other call returns null.
                db.IdentityBackfillMarks.Add(new IdentityBackfillMark
                {
                    Id = 1,
                    DoneAt = DateTimeOffset.UtcNow,
                });
                await db.SaveChangesAsync(ct);
                report = Report(db, resolver, entries, rows);
            }
            await tx.CommitAsync(ct);
            db.ChangeTracker.Clear();
        }

        // Mirroring runs whether or not the backfill ran, using numbers loaded after the commit.
        if (mirrorSidecars)
            foreach (var directory in sessions)
                IdentitySidecars.Mirror(directory,
                    FolderNumbers.Load(db, PoolSeeder.FolderKeyOf(directory)));
        return report;
    }

    static IdentityBackfillReport Report(DownloaderDbContext db, IdentityResolver resolver,
        int entries, int rows) =>
        new(db.TrackIdentities.Count(), entries, rows,
            resolver.SameDefinitionOtherSpotifyId, resolver.WithoutDuration,
            resolver.NewBecauseAmbiguous, resolver.CounterUnreadable);

    internal static string? NullIfEmpty(string? text) => string.IsNullOrEmpty(text) ? null : text;

    /// <summary>
    /// NameKey is the key FolderNumbers matches against, and FromPlaylist exempts snapshot tracks
    /// in seeded sessions.
    /// </summary>
    sealed record Candidate(IdentityDefinition Definition, string NameKey, bool FromPlaylist);
}
