/*
 * Checks and stores the alternative searches (aliases) of one pool entry. Input first passes
 * through Validate, which cleans it and turns blank fields into null. Then each change opens a
 * fresh context through BeginAsync, reads and checks inside one serializable transaction, and
 * writes. AfterChangeAsync runs in that same transaction before the commit. A returned Outcome
 * tells the caller why nothing was written, and every early return disposes the transaction
 * without committing. The engine-side methods read aliases through their own context and set or
 * clear failure marks outside these transactions.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Data;

/// <summary>Relajaciones de una entrada de la pool a demanda. Cada cambio va en una
///          transacción SERIALIZABLE abierta por BeginAsync y devuelve un Outcome
///          al llamante.</summary>
public static class PoolAliases
{
    /// <summary>
    /// Per-entry alias cap when the caller passes none. ClampMax and the free-position search in
    /// AddAsync both stop at 3, so raising this alone allows no more aliases.
    /// </summary>
    public const int DefaultMax = 3;
    public const int QueryMinLength = 3;
    /// <summary>
    /// Measured in UTF-8 bytes, not characters, so 90 two-byte characters already reach the limit.
    /// </summary>
    public const int QueryMaxBytes = 180;

    /// <summary>
    /// Only Saved means a commit happened; every other value is returned before SaveChangesAsync.
    /// </summary>
    public enum Outcome
    {
        Saved, NoChange, NotFound, LimitReached, Duplicate,
        Empty, QueryTooShort, QueryTooLong, QueryOperators, InvalidFormat, InvalidQuality,
        EqualsMainQuery
    }

    /// <summary>
    /// Worked values: null gives 3, 0 gives 1, and 7 gives 3.
    /// </summary>
    public static int ClampMax(int? requested) => requested is int v ? Math.Clamp(v, 1, 3) : DefaultMax;

    public sealed record Input(string? Query, string? Format, string? MinQuality);

    /// <summary>
    /// When Refusal is set, all other fields are null; when it is null, empty fields are null
    /// rather than "".
    /// </summary>
    public sealed record Validated(Outcome? Refusal, string? Query, string? Format, string? MinQuality);

    /// <summary>
    /// ConflictId is set only with Duplicate and holds the Id of the alias already holding the same
    /// key.
    /// </summary>
    public sealed record Result(Outcome Outcome, PoolAlias? Alias = null, long? ConflictId = null);

    /// <summary>Limpia la consulta (Clean + operadores) y comprueba extensiones y
    ///          calidades de AudioFiles.</summary>
    public static Validated Validate(Input input)
    {
        // Splitting with a null separator breaks on any whitespace, and the join uses single
        // spaces, so " a\t b " becomes "a b".
        string query = string.Join(' ', IncomingNameCleaner.Clean(input.Query, int.MaxValue)
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        string? format = (input.Format ?? "").Trim().ToLowerInvariant();
        string? quality = (input.MinQuality ?? "").Trim();

        // A format or a quality alone, without a query, is accepted.
        if (query.Length == 0 && format.Length == 0 && quality.Length == 0)
            return new Validated(Outcome.Empty, null, null, null);

        if (query.Length > 0)
        {
            if (Encoding.UTF8.GetByteCount(query) > QueryMaxBytes)
                return new Validated(Outcome.QueryTooLong, null, null, null);
            // Refuses any token that starts with '-' or contains '*'; "live -remix" is refused,
            // while "ac-dc" passes.
            if (query.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Any(t => t.StartsWith('-') || t.Contains('*')))
                return new Validated(Outcome.QueryOperators, null, null, null);
            // Counted after SearchTextNormalizer.Normalize and ignoring spaces, so "a b" counts 2
            // and is refused.
            if (SearchTextNormalizer.Normalize(query).Count(c => c != ' ') < QueryMinLength)
                return new Validated(Outcome.QueryTooShort, null, null, null);
        }

        if (format.Length > 0 && !AudioFiles.IsKnownExtension(format))
            return new Validated(Outcome.InvalidFormat, null, null, null);

        if (quality.Length > 0)
        {
            // Quality is compacted before the check and stored in that form, so "320 kbps" becomes
            // "320kbps". It is judged together with the format, which may be "".
            quality = quality.Replace(" ", "").ToLowerInvariant();
            if (!AliasQuality.IsValid(format, quality))
                return new Validated(Outcome.InvalidQuality, null, null, null);
        }

        return new Validated(null, query.Length == 0 ? null : query,
            format.Length == 0 ? null : format, quality.Length == 0 ? null : quality);
    }

    /// <summary>La misma clave normalizada que usan Add y Edit.</summary>
    public static string DedupKey(string? query, string? format, string? minQuality) =>
        SearchTextNormalizer.Normalize(query ?? "") + "|" + (format ?? "").ToLowerInvariant() + "|" + (minQuality ?? "").ToLowerInvariant();

    /// <summary>
    /// Only the query part is normalized; format and quality are just lowercased, so a key has the
    /// form "normalized-query|mp3|". Add and Edit compare these keys in memory, because this method
    /// cannot be translated to SQL.
    /// </summary>
    private static string DedupKey(PoolAlias a) => DedupKey(a.Query, a.Format, a.MinQuality);

    /// <summary>Deniega búsquedas redundantes. Solo compara consultas puras (sin
    ///          formato ni calidad) con artista y título, título y artista de la
    ///          entrada, usando ComparableKey.</summary>
    public static bool EqualsMainQuery(PoolEntry entry, Validated v)
    {
        // An alias with a format or a quality narrows the main search, so it is never treated as a
        // copy of it.
        if (v.Query is null || v.Format is not null || v.MinQuality is not null) return false;
        // Unlike DedupKey, this key also goes through QueryNormalization.RemoveDiacritics, so the
        // two checks can disagree on accented text.
        string alias = ComparableKey(v.Query);
        // With a null Artist, the first candidate is the title with a leading space, and the empty
        // last candidate is dropped by the Where.
        return new[] { $"{entry.Artist} {entry.Title}", entry.Title, entry.Artist ?? "" }
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Any(x => ComparableKey(x) == alias);
    }

    /// <summary>
    /// Sorting runs in memory after the query. AddedAt breaks the order by insertion and Id breaks
    /// ties. The returned aliases are untracked.
    /// </summary>
    public static async Task<List<PoolAlias>> ListAsync(DownloaderDbContext db, long poolEntryId, CancellationToken ct = default) =>
        (await db.PoolAliases.AsNoTracking()
            .Where(a => a.PoolEntryId == poolEntryId)
            .ToListAsync(ct))
        .OrderBy(a => a.AddedAt).ThenBy(a => a.Id).ToList();

    /// <summary>
    /// The caller owns and disposes both the context and the transaction. The import timeout is
    /// applied to the new context before the transaction starts.
    /// </summary>
    private static async Task<(DownloaderDbContext db, IDbContextTransaction tx)> BeginAsync(
        Func<DownloaderDbContext> newDb, CancellationToken ct)
    {
        var db = newDb();
        try
        {
            await PoolImport.ApplyImportTimeoutAsync(db, ct);
            // Serializable keeps the checks and the write consistent against concurrent callers: the
            // duplicate check, the count and the free position are read and written under one
            // transaction.
            return (db, await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct));
        }
        catch
        {
            await db.DisposeAsync();
            throw;
        }
    }

    /// <summary>Reinicia el estado de transferencia de la entrada y cierra sus
    ///          avisos abiertos.</summary>
    private static async Task AfterChangeAsync(DownloaderDbContext db, PoolEntry entry, CancellationToken ct)
    {
        // Both calls take the session and the title/artist pair, not the entry id. They run in the
        // caller's open transaction, so they commit or roll back with the alias change.
        await PoolTransferStates.ResetAsync(db, entry.PoolSessionId, entry.Title, entry.Artist, ct);
        await PoolAliasPrompts.ClearOpenAsync(db, entry.PoolSessionId, entry.Title, entry.Artist, ct);
    }

    /// <param name="afterBeginForTest">
    /// Hook de prueba de concurrencia. Se invoca tras abrir SERIALIZABLE y antes
    /// de leer. En producción no se pasa.
    /// </param>
    public static async Task<Result> AddAsync(Func<DownloaderDbContext> newDb, long poolEntryId, Input input,
        int max = DefaultMax, CancellationToken ct = default, Func<Task>? afterBeginForTest = null)
    {
        // Refusals return before any context is created.
        Validated v = Validate(input);
        if (v.Refusal is { } refusal) return new Result(refusal);

        var (db, tx) = await BeginAsync(newDb, ct);
        await using (db)
        await using (tx)
        {
            // Runs after the transaction opens and before any read, so a concurrent writer can be
            // made to race the checks below.
            if (afterBeginForTest is not null) await afterBeginForTest();

            // An entry with DisabledAt set is reported as NotFound.
            PoolEntry? entry = await db.PoolEntries.FirstOrDefaultAsync(e => e.Id == poolEntryId && e.DisabledAt == null, ct);
            if (entry is null) return new Result(Outcome.NotFound);
            if (EqualsMainQuery(entry, v)) return new Result(Outcome.EqualsMainQuery);

            List<PoolAlias> existing = await db.PoolAliases.Where(a => a.PoolEntryId == poolEntryId)
                .OrderBy(a => a.Position).ToListAsync(ct);

            string key = DedupKey(v.Query, v.Format, v.MinQuality);
            // The duplicate check comes before the limit check, so a duplicate on a full entry
            // reports Duplicate and not LimitReached.
            if (existing.FirstOrDefault(a => DedupKey(a) == key) is { } dup)
                return new Result(Outcome.Duplicate, ConflictId: dup.Id);

            int limit = ClampMax(max);
            // Disabled aliases count too, and a max of 5 is clamped to 3.
            if (existing.Count >= limit) return new Result(Outcome.LimitReached);

            // Takes the lowest free slot: positions {1,3} give 2. FirstOrDefault yields 0 when all
            // three are taken.
            int pos = Enumerable.Range(1, 3)
                .FirstOrDefault(p => existing.All(a => a.Position != p));
            if (pos == 0) return new Result(Outcome.LimitReached);

            var alias = new PoolAlias
            {
                PoolEntryId = poolEntryId,
                Position = pos,
                Query = v.Query,
                Format = v.Format,
                MinQuality = v.MinQuality,
                Enabled = true,
                AddedAt = DateTimeOffset.UtcNow
            };
            db.PoolAliases.Add(alias);

            // Save, reset and commit run in this order, so a failure before the commit keeps none
            // of the three changes. After SaveChangesAsync the alias carries its generated Id.
            await db.SaveChangesAsync(ct);
            await AfterChangeAsync(db, entry, ct);
            await tx.GetDbTransaction().CommitAsync(ct);
            return new Result(Outcome.Saved, Alias: alias);
        }
    }

    public static async Task<Result> EditAsync(Func<DownloaderDbContext> newDb, long aliasId, Input input,
        CancellationToken ct = default)
    {
        Validated v = Validate(input);
        if (v.Refusal is { } refusal) return new Result(refusal);

        var (db, tx) = await BeginAsync(newDb, ct);
        await using (db)
        await using (tx)
        {
            PoolAlias? alias = await db.PoolAliases.FirstOrDefaultAsync(a => a.Id == aliasId, ct);
            PoolEntry? entry = alias is null ? null
                : await db.PoolEntries.FirstOrDefaultAsync(e => e.Id == alias.PoolEntryId && e.DisabledAt == null, ct);
            if (alias is null || entry is null) return new Result(Outcome.NotFound);

            string key = DedupKey(v.Query, v.Format, v.MinQuality);
            // Inputs that differ only by case or by what Normalize removes give the same key, so
            // they count as no change and nothing is written.
            if (key == DedupKey(alias)) return new Result(Outcome.NoChange, alias);
            if (EqualsMainQuery(entry, v)) return new Result(Outcome.EqualsMainQuery);

            // Excludes the alias being edited, so it cannot conflict with itself.
            PoolAlias? dup = (await db.PoolAliases.Where(a => a.PoolEntryId == alias.PoolEntryId && a.Id != aliasId)
                .ToListAsync(ct)).FirstOrDefault(a => DedupKey(a) == key);
            if (dup is not null) return new Result(Outcome.Duplicate, ConflictId: dup.Id);

            alias.Query = v.Query;
            alias.Format = v.Format;
            alias.MinQuality = v.MinQuality;
            // The changed search loses its failure mark.
            alias.TransferFailedAt = null;

            await db.SaveChangesAsync(ct);
            await AfterChangeAsync(db, entry, ct);
            await tx.GetDbTransaction().CommitAsync(ct);
            return new Result(Outcome.Saved, alias);
        }
    }

    public static async Task<Result> SetEnabledAsync(Func<DownloaderDbContext> newDb, long aliasId, bool enabled,
        CancellationToken ct = default)
    {
        var (db, tx) = await BeginAsync(newDb, ct);
        await using (db)
        await using (tx)
        {
            PoolAlias? alias = await db.PoolAliases.FirstOrDefaultAsync(a => a.Id == aliasId, ct);
            PoolEntry? entry = alias is null ? null
                : await db.PoolEntries.FirstOrDefaultAsync(e => e.Id == alias.PoolEntryId && e.DisabledAt == null, ct);
            if (alias is null || entry is null) return new Result(Outcome.NotFound);
            // Setting the same value writes nothing, so it neither clears TransferFailedAt nor
            // runs the reset.
            if (alias.Enabled == enabled) return new Result(Outcome.NoChange, alias);

            alias.Enabled = enabled;
            // Switching either way clears the failure mark.
            alias.TransferFailedAt = null;

            await db.SaveChangesAsync(ct);
            await AfterChangeAsync(db, entry, ct);
            await tx.GetDbTransaction().CommitAsync(ct);
            return new Result(Outcome.Saved, alias);
        }
    }

    public static async Task<Result> RemoveAsync(Func<DownloaderDbContext> newDb, long aliasId,
        CancellationToken ct = default)
    {
        var (db, tx) = await BeginAsync(newDb, ct);
        await using (db)
        await using (tx)
        {
            PoolAlias? alias = await db.PoolAliases.FirstOrDefaultAsync(a => a.Id == aliasId, ct);
            PoolEntry? entry = alias is null ? null
                : await db.PoolEntries.FirstOrDefaultAsync(e => e.Id == alias.PoolEntryId, ct);
            if (alias is null || entry is null) return new Result(Outcome.NotFound);

            db.PoolAliases.Remove(alias);
            await db.SaveChangesAsync(ct);
            await AfterChangeAsync(db, entry, ct);
            await tx.GetDbTransaction().CommitAsync(ct);
            return new Result(Outcome.Saved);
        }
    }

    /// <summary>Lo que el loop necesita de una entrada y sus relajaciones activas
    ///          en UN solo round. Null = sin pool o entrada no vigente.</summary>
    public sealed record EngineView(long PoolSessionId, long EntryId, IReadOnlyList<PoolAlias> Enabled, int Total);

    public static async Task<EngineView?> LoadForEngineAsync(DownloaderDbContext db, string sessionDirectory,
        string title, string? artist, CancellationToken ct = default)
    {
        // The pool session is found through the folder key of the directory; with no session the
        // result is null.
        string folderKey = PoolSeeder.FolderKeyOf(sessionDirectory);
        long? poolId = await db.PoolSessions.AsNoTracking().Where(s => s.FolderKey == folderKey)
            .Select(s => (long?)s.Id).FirstOrDefaultAsync(ct);
        if (poolId is null) return null;

        string key = PoolCsv.EntryKey(title, artist);
        // Loads every active entry and matches EntryKey in memory. If two entries share a key, the
        // first loaded wins.
        var entries = await db.PoolEntries.AsNoTracking()
            .Where(e => e.PoolSessionId == poolId && e.DisabledAt == null).ToListAsync(ct);
        PoolEntry? entry = entries.FirstOrDefault(e => PoolCsv.EntryKey(e.Title, e.Artist) == key);
        if (entry is null) return null;

        var all = await ListAsync(db, entry.Id, ct);
        // Total counts disabled aliases too, and Enabled keeps the ListAsync order.
        return new EngineView(poolId.Value, entry.Id, all.Where(a => a.Enabled).ToList(), all.Count);
    }

    /// <summary>
    /// ExecuteUpdateAsync skips the change tracker and joins only a transaction the caller already
    /// opened. It returns the number of affected rows, which is 0 for an unknown id.
    /// </summary>
    public static Task<int> MarkTransferFailedAsync(DownloaderDbContext db, long aliasId, CancellationToken ct = default)
    {
        var now = DateTimeOffset.UtcNow;
        return db.PoolAliases.Where(a => a.Id == aliasId)
            .ExecuteUpdateAsync(s => s.SetProperty(a => a.TransferFailedAt, now), ct);
    }

    /// <summary>
    /// Clears the mark on every alias of the entry. The filter keeps the returned count to rows
    /// that actually had a mark.
    /// </summary>
    public static Task<int> ClearTransferFailedAsync(DownloaderDbContext db, long poolEntryId, CancellationToken ct = default) =>
        db.PoolAliases.Where(a => a.PoolEntryId == poolEntryId && a.TransferFailedAt != null)
            .ExecuteUpdateAsync(s => s.SetProperty(a => a.TransferFailedAt, (DateTimeOffset?)null), ct);

    internal static string ComparableKey(string s) => SearchTextNormalizer.Normalize(QueryNormalization.RemoveDiacritics(s));
}
