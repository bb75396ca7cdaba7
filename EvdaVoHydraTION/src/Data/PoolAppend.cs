/*
 * Adds rows from a parsed CSV to the pool session in a folder that was seeded from a CSV, and can
 * clear the mute on pool entries the CSV names again. Entries are matched by a key built from
 * title and artist. Each row is sorted into new, duplicate of an active entry, or match of a muted
 * entry. ImportAsync holds a process-wide gate. Inside it, ImportCoreAsync opens a fresh context
 * and a serializable transaction, looks up the session again and redoes the sorting there. It then
 * appends, restores, saves and commits. A callback captures the result at commit, so a later
 * exception still reports success.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Data;

/// <summary>
/// Adds approved tracks to a playlist pool seeded "from csv:" (exact length).
/// Classify + Import.
/// </summary>
public static class PoolAppend
{
    /// <summary>
    /// NotCsvSession means no matching session was found inside the transaction. NothingToAdd means
    /// there were no new rows and nothing to restore. Imported is returned only after a commit.
    /// </summary>
    public enum Outcome { Imported, NotCsvSession, NothingToAdd }

    /// <summary>
    /// Added is the count of new rows and Restored the count of entries whose mute was cleared.
    /// Both are zero for any outcome other than Imported.
    /// </summary>
    public sealed record Result(Outcome Outcome, int Added, int Restored);

    /// <param name="DuplicateLines">pozycje wydruku CSV (asc) — duplikaty z parsera i z aktywnych wierszy puli.</param>
    /// <param name="DisabledLines">pozycje wydruku CSV (asc) nowych, wyciszonych na puli.</param>
    /// <param name="DisabledEntryIds">Id wyciszonych wierszy puli (dla Restore).</param>
    public sealed record Classified(
        IReadOnlyList<PoolCsv.Row> NewRows,
        IReadOnlyList<int> NewLines,
        IReadOnlyList<int> DuplicateLines,
        IReadOnlyList<int> DisabledLines,
        IReadOnlyList<long> DisabledEntryIds);

    /// <summary>
    /// Latest session "from csv:" in the same folder. Pure guarded lookup —
    /// no columns, shared by Pools preview and Import (no duplicated predicate).
    /// </summary>
    public static Task<PoolSession?> CsvSessionAsync(DownloaderDbContext db, string folderKey, CancellationToken ct = default)
        => db.PoolSessions
            .FirstOrDefaultAsync(s => s.FolderKey == folderKey
                                      && s.SeededAt != null
                                      && s.SeededFrom != null
                                      && s.SeededFrom.StartsWith("csv:"), ct);

    /// <summary>
    /// Zwykłe klasyfikac:
    /// wejście = wiersze CSV + ich linie wydruku + zbiór kluczy puli.
    /// </summary>
    public static async Task<Classified> ClassifyAsync(DownloaderDbContext db,
        long poolSessionId, PoolCsv.Parsed parsed, CancellationToken ct = default)
    {
        // klucze aktywnych i OSOBNO wyciszonych wierszy tej puli (jeden select, minimum pamięci).
        var all = await db.PoolEntries.Where(e => e.PoolSessionId == poolSessionId)
            .OrderBy(e => e.Position).ThenBy(e => e.Id)
            .Select(e => new { e.Id, e.Title, e.Artist, e.DurationMs, e.DisabledAt })
            .ToListAsync(ct);
        // The key takes only title and artist, so the same track with a different duration still
        // counts as a duplicate.
        var active = all.Where(e => e.DisabledAt is null)
            .Select(e => PoolCsv.EntryKey(e.Title, e.Artist)).ToHashSet();
        // Muted entries that share a key collapse to one id. Because of the ordering above, First
        // picks the lowest Position, then the lowest Id. Example: muted matches at positions 3 and
        // 7 yield the id at position 3.
        var disabled = all.Where(e => e.DisabledAt is not null)
            .GroupBy(e => PoolCsv.EntryKey(e.Title, e.Artist))
            .ToDictionary(g => g.Key, g => g.First().Id);

        var newRows = new List<PoolCsv.Row>();
        var newLines = new List<int>();
        // Starts from the parser's in-file duplicate lines, with null treated as empty. Rows found
        // active in the pool are then added to the same list.
        var dupLines = parsed.DuplicateLines?.ToList() ?? [];   // wewnątrz-plikowe z parsera
        var disLines = new List<int>();
        var disIds = new List<long>();
        // RowLines must run parallel to Rows and have at least as many items, or the indexer
        // throws.
        for (var i = 0; i < parsed.Rows.Count; i++)
        {
            var row = parsed.Rows[i];
            var line = parsed.RowLines[i];
            var key = PoolCsv.EntryKey(row.Title, row.Artist);
            // Active wins over muted. A key that is both active and muted in the pool counts as a
            // duplicate and is never restored.
            if (active.Contains(key)) dupLines.Add(line);
            else if (disabled.TryGetValue(key, out var did)) { disLines.Add(line); disIds.Add(did); }
            else { newRows.Add(row); newLines.Add(line); }
        }
        // Only this list needs sorting, because it merges two sources. The other lists already
        // follow row order.
        dupLines.Sort();
        return new Classified(newRows, newLines, dupLines, disLines, disIds);
    }

    /// <summary>
    /// Returns whole untracked entities in Position order. With includeDisabled false, muted
    /// entries are left out.
    /// </summary>
    public static Task<List<PoolEntry>> EntriesAsync(DownloaderDbContext db, long poolSessionId, bool includeDisabled, CancellationToken ct = default)
        => db.PoolEntries.AsNoTracking()
            .Where(e => e.PoolSessionId == poolSessionId && (includeDisabled || e.DisabledAt == null))
            .OrderBy(e => e.Position)
            .ToListAsync(ct);

    /// <summary>Aktywne wiersze puli w porządku `Position` — dla lookupów cross-source.</summary>
    public sealed record ActiveEntry(int Position, string Title, string? Artist, int? DurationMs, string Source);
    /// <summary>
    /// Active entries only, projected to plain records and not tracked by the context.
    /// </summary>
    public static Task<List<ActiveEntry>> ActiveEntriesAsync(DownloaderDbContext db, long poolSessionId, CancellationToken ct = default)
        => db.PoolEntries.AsNoTracking()
            .Where(e => e.PoolSessionId == poolSessionId && e.DisabledAt == null)
            .OrderBy(e => e.Position)
            .Select(e => new ActiveEntry(e.Position, e.Title, e.Artist, e.DurationMs, e.Source))
            .ToListAsync(ct);

    /// <summary>
    /// Serialize import: process gate + SQLite Serializable transaction
    /// + busy timeout.
    /// </summary>
    /// <param name="beforeCommitForTest">Tylko test: oczekiwanie wewnątrz txn przed commit — ·K7 LockConflict.</param>
    /// <param name="afterCommitForTest">Test: oczekiwanie PO udanym commit (wewnątrz gate) — cold DuplicateSkip = 0.</param>
    /// <param name="beforeCommitWithDbForTest">Test: callback z DbContext w obrębie txn PRZED commit (np. SELECT licznika, który ma być czytelny po commit).</param>
    public static async Task<Result> ImportAsync(
        Func<DownloaderDbContext> newDb,
        string folderKey,
        PoolCsv.Parsed parsed,
        bool restoreDisabled,
        TimeProvider? time = null,
        CancellationToken ct = default,
        Func<Task>? beforeCommitForTest = null,
        Func<Task>? afterCommitForTest = null,
        Func<DownloaderDbContext, Task>? beforeCommitWithDbForTest = null,
        TimeSpan? gateTimeoutForTest = null)
    {
        // Gate waiting is bounded: a longer wait would freeze the transport Exception path,
        // which cannot return a mark for a client that timed out (UnknownDelivery); on timeout
        // the caller shows `ImportBusyPool` without touching the database.
        if (!await PoolImport.Gate.WaitAsync(gateTimeoutForTest ?? PoolImport.GateTimeout, ct))
            throw new TimeoutException("pool import: gate_timeout");
        // Set only through the onCommitted callback, which runs after CommitAsync succeeds.
        Result? committed = null;
        try
        {
            return await ImportCoreAsync(newDb, folderKey, parsed, restoreDisabled, time, ct,
                beforeCommitForTest, afterCommitForTest, r => committed = r, beforeCommitWithDbForTest);
        }
        catch (Exception ex) when (committed is not null)
        {
            // Durability: exception AFTER a successful commit (e.g. SQLITE_BUSY on connection
            // disposal after a successful COMMIT would otherwise lose known-durable success -> card WITHOUT end-mark).
            Console.WriteLine($"pool import: exception after commit ignored ({ex.GetType().Name}); import saved");
            // The filter means any exception before the commit propagates unchanged. The gate is
            // released in finally on every path.
            return committed;
        }
        finally { PoolImport.Gate.Release(); }
    }

    private static async Task<Result> ImportCoreAsync(
        Func<DownloaderDbContext> newDb, string folderKey, PoolCsv.Parsed parsed, bool restoreDisabled,
        TimeProvider? time, CancellationToken ct, Func<Task>? beforeCommitForTest, Func<Task>? afterCommitForTest,
        Action<Result>? onCommitted, Func<DownloaderDbContext, Task>? beforeCommitWithDbForTest)
    {
        // One timestamp is used for every row added in this import.
        var now = (time ?? TimeProvider.System).GetUtcNow();

        // Each import gets its own context, disposed on return. An early return or exception
        // disposes the transaction uncommitted, so nothing is written.
        await using var db = newDb();
        // no DbContext instance reuse after transaction rollback (SCE/desync).
        db.ConfigureConnection();
        await PoolImport.ApplyImportTimeoutAsync(db, ct);
        // The session lookup and classification run again here, under the transaction, so changes
        // made since the preview decide the outcome.
        await using var tx = await db.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);

        var session = await CsvSessionAsync(db, folderKey, ct);
        // state_changed_since_preview
        if (session is null)
            return new Result(Outcome.NotCsvSession, 0, 0);

        var classified = await ClassifyAsync(db, session.Id, parsed, ct);
        // Example: no new rows and two muted matches with restoreDisabled false gives
        // NothingToAdd. With restoreDisabled true it proceeds and ends with Added 0, Restored 2.
        if (classified.NewRows.Count == 0 && (!restoreDisabled || classified.DisabledEntryIds.Count == 0))
            return new Result(Outcome.NothingToAdd, 0, 0);

        // The maximum is taken over muted entries too, so new positions never collide with them.
        // An empty pool gives 0, so the first new row gets 1. Example: max 12 and three new rows
        // gives 13, 14, 15.
        var position = await db.PoolEntries
            .Where(e => e.PoolSessionId == session.Id)
            .MaxAsync(e => (int?)e.Position, ct) ?? 0;

        foreach (var row in classified.NewRows)
            db.PoolEntries.Add(new PoolEntry
            {
                PoolSessionId = session.Id,
                Position = ++position,
                Title = row.Title,
                Artist = string.IsNullOrEmpty(row.Artist) ? null : row.Artist,
                DurationMs = row.Duration is { } d ? (int)d.TotalMilliseconds : null,
                Source = "csv",
                AddedAt = now,
            });

        var restored = 0;
        if (restoreDisabled && classified.DisabledEntryIds.Count > 0)
        {
            // A muted id can appear once per matching CSV row, so it is de-duplicated before the
            // query.
            var ids = classified.DisabledEntryIds.Distinct().ToList();
            foreach (var e in await db.PoolEntries.Where(e => ids.Contains(e.Id)).ToListAsync(ct))
            { e.DisabledAt = null; restored++; }
        }

        // Writes the inserts and unmutes within the open transaction. Nothing is durable until the
        // commit below.
        await db.SaveChangesAsync(ct);
        if (beforeCommitForTest is not null) await beforeCommitForTest();   // okno LockConflict (·K7)
        if (beforeCommitWithDbForTest is not null) await beforeCommitWithDbForTest(db);   // producent chce SELECT licznika z txn
        // Commits the underlying ADO.NET transaction directly.
        await tx.GetDbTransaction().CommitAsync(ct);
        var result = new Result(Outcome.Imported, classified.NewRows.Count, restored);
        // Runs before the after-commit hook, so a failure there still lets ImportAsync return this
        // result.
        onCommitted?.Invoke(result);     // durability handle: committed before AND after afterCommitForTest
        if (afterCommitForTest is not null) await afterCommitForTest();
        return result;
    }
}
