/*
 * Serves the alias editor and the prompt panel for one folder. Every call first resolves the
 * folder's seeded session and a non-disabled entry in it; anything outside that returns the same
 * 404. Mutations open a short-lived context only for that check, dispose it, and then pass the
 * factory to PoolAliases, which opens its own. Each PoolAliases result goes through FromResult,
 * where RefusalCode decides between success and refusal and StatusOf picks the status. Reads and
 * prompt actions use one context throughout.
 */
using Microsoft.EntityFrameworkCore;
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Dashboard.Services;

// The alias layer behind the round-expansion queue editor: folder-scoped
// CRUD on one entry's aliases, the note panel's pending-prompt queue, the
// file-format / quality-threshold vocabulary, and the status-code mapping
// for Data.PoolAliases refusals (ApiError envelope: {code, conflictId?}).
// Static and context-factory based so the mapping is testable without an
// HTTP host.
public static partial class AliasApi
{
    /// <summary>
    /// Shared 404 for failed ownership checks; its code matches RefusalCode(EntryNotFound), so the
    /// client sees the same body whether this layer or PoolAliases found no entry.
    /// </summary>
    private static readonly ApiResult NotFound =
        new(404, new { code = "entry_not_found" });

    // The add/edit body. Every field nullable: a browser client already
    // prevents absence, the boundary must not trust that.
    public sealed record AliasBody(string? Query, string? Format, string? MinQuality);

    // One alias as the editor lists it.
    public sealed record AliasDto(long Id, string Query, string? Format, string? MinQuality,
        bool Enabled, bool TransferFailed);

    // Outcome → ApiError.code plus the 409 variants' conflictId.
    public static string? RefusalCode(PoolAliases.Outcome outcome) => outcome switch
    {
        PoolAliases.Outcome.NotFound => "entry_not_found",
        PoolAliases.Outcome.LimitReached => "alias_limit_reached",
        PoolAliases.Outcome.Duplicate => "alias_duplicate",
        PoolAliases.Outcome.Empty => "alias_empty",
        PoolAliases.Outcome.QueryTooShort => "alias_too_short",
        PoolAliases.Outcome.QueryTooLong => "alias_too_long",
        PoolAliases.Outcome.QueryOperators => "alias_operators",
        PoolAliases.Outcome.InvalidFormat => "alias_invalid_format",
        PoolAliases.Outcome.InvalidQuality => "alias_invalid_quality",
        PoolAliases.Outcome.EqualsMainQuery => "alias_equals_main_query",
        _ => null,
    };

    /// <summary>
    /// Outcomes not listed fall to 400, which covers every validation refusal; for example
    /// AliasTooShort gives 400 with code "alias_too_short", while AliasDuplicate gives 409.
    /// </summary>
    public static int StatusOf(PoolAliases.Outcome outcome) => outcome switch
    {
        PoolAliases.Outcome.Saved or PoolAliases.Outcome.NoChange => 200,
        PoolAliases.Outcome.NotFound => 404,
        PoolAliases.Outcome.LimitReached
            or PoolAliases.Outcome.Duplicate
            or PoolAliases.Outcome.EqualsMainQuery => 409,
        _ => 400,
    };

    /// <summary>
    /// Only reached from FromResult after RefusalCode returned non-null, which is what makes the
    /// null-forgiving operator hold; conflictId is passed through from the result as it is.
    /// </summary>
    private static ApiResult Refusal(PoolAliases.Result r) =>
        new(StatusOf(r.Outcome), new { code = RefusalCode(r.Outcome)!, conflictId = r.ConflictId });

    /// <summary>
    /// Any outcome with no refusal code is a 200, and changed is true only for Applied; so
    /// Unchanged gives changed false, and alias is null when the result carries none.
    /// </summary>
    private static ApiResult FromResult(PoolAliases.Result r) =>
        RefusalCode(r.Outcome) is null
            ? new(200, new { changed = r.Outcome == PoolAliases.Outcome.Saved,
                             alias = r.Alias is null ? null : ToDto(r.Alias) })
            : Refusal(r);

    // The editor's vocabulary: the known file formats and the
    // quality-threshold formats and rules.
    public static ApiResult Options() =>
        new(200, new
        {
            formats = AudioFiles.KnownExtensions,
            qualities = new
            {
                thresholdFormats = AliasQuality.ThresholdFormats,
                rules = AliasQuality.Rules,
            },
        });

    // One folder's current seeded entry by id: the entry must belong to the
    // folder's seeded session and not be disabled.
    private static async Task<PoolEntry?> OwnEntryAsync(
        DownloaderDbContext db, string folderKey, long entryId, CancellationToken ct)
    {
        // Only a session with SeededAt set counts, so an unseeded folder's entries all come back
        // as not found.
        var session = await db.PoolSessions.AsNoTracking()
            .FirstOrDefaultAsync(s => s.FolderKey == folderKey && s.SeededAt != null, ct);
        // All three conditions must hold, so an entry that exists but belongs to another folder or
        // is disabled is treated exactly like a missing one.
        return session is null ? null : await db.PoolEntries.AsNoTracking()
            .FirstOrDefaultAsync(e => e.Id == entryId && e.PoolSessionId == session.Id && e.DisabledAt == null, ct);
    }

    // The parent entry's id when the alias exists AND that entry belongs to
    // the folder — the one ownership check edit/toggle/remove all start from.
    private static async Task<long?> OwnAliasEntryIdAsync(
        DownloaderDbContext db, string folderKey, long aliasId, CancellationToken ct)
    {
        // Projecting to long? lets a missing alias come back as null rather than 0.
        var entryId = await db.PoolAliases.AsNoTracking()
            .Where(a => a.Id == aliasId)
            .Select(a => (long?)a.PoolEntryId)
            .FirstOrDefaultAsync(ct);
        // An alias under another folder's entry yields null just like a missing alias, so callers
        // cannot tell the two apart.
        return entryId is not null && await OwnEntryAsync(db, folderKey, entryId.Value, ct) is not null ? entryId : null;
    }

    // The expansion block's data: the entry's identity, its no-match round
    // count, the failed-transfer count, whether the counting window was
    // shortened, and the entry's aliases.
    public static async Task<ApiResult> ListAsync(
        Func<DownloaderDbContext> newDb, string folderKey, long entryId, int max,
        CancellationToken ct = default)
    {
        await using var db = newDb();
        var entry = await OwnEntryAsync(db, folderKey, entryId, ct);
        if (entry is null) return NotFound;
        // Aliases are loaded by entry id only; ownership was already settled by OwnEntryAsync
        // above.
        var aliases = await PoolAliases.ListAsync(db, entryId, ct);
        var noMatch = await PoolRounds.NoMatchCountAsync(db, entry.PoolSessionId,
            entry.Title, entry.Artist, ct);
        // This key is what transfer-state and round rows store in BaseName, so both lookups below
        // depend on it.
        var key = RoundKey.Of(entry.Title, entry.Artist);
        var state = await db.PoolTransferStates.AsNoTracking().FirstOrDefaultAsync(
            s => s.PoolSessionId == entry.PoolSessionId && s.BaseName == key, ct);
        // transfersFailed is null when there is no state row or its StateSince is unset; otherwise
        // it is Q as stored.
        var transfersFailed = state?.StateSince is null ? (int?)null : state.Q;
        // The window is shortened when CounterFrom is set and some queue or
        // alias round of this song lies at or before it; absent CounterFrom
        // means the window is never shortened.
        var counterFrom = state?.CounterFrom ?? DateTimeOffset.MinValue;
        // The At values are fetched and compared in memory. With CounterFrom 10:00 and rounds at
        // 09:50 and 10:30, 09:50 is at or before it, so the result is true; with only 10:30 it is
        // false. Rounds of other origins are ignored.
        var windowShortened = counterFrom > DateTimeOffset.MinValue &&
            (await db.PoolRounds.AsNoTracking()
                .Where(r => r.PoolSessionId == entry.PoolSessionId && r.BaseName == key &&
                            (r.Origin == "queue" || r.Origin.StartsWith("alias:")))
                .Select(r => r.At).ToListAsync(ct))
            .Any(at => at <= counterFrom);
        // max is returned only after PoolAliases.ClampMax, so the client sees the limit actually
        // applied rather than the requested one.
        return new(200, new
        {
            aliases = aliases.Select(ToDto),
            max = PoolAliases.ClampMax(max),
            entry = new { id = entry.Id, title = entry.Title, artist = entry.Artist },
            noMatchRounds = noMatch,
            transfersFailed,
            windowShortened,
        });
    }

    public static async Task<ApiResult> AddAsync(
        Func<DownloaderDbContext> newDb, string folderKey, long entryId, AliasBody body, int max,
        CancellationToken ct = default)
    {
        // This context is disposed before PoolAliases.AddAsync runs, because that call takes the
        // factory and opens its own context.
        await using (var db = newDb())
        {
            if (await OwnEntryAsync(db, folderKey, entryId, ct) is null) return NotFound;
        }
        // Body fields are passed on unchecked, including nulls; validation and its refusal codes
        // come from PoolAliases.
        return FromResult(await PoolAliases.AddAsync(newDb, entryId,
            new PoolAliases.Input(body.Query, body.Format, body.MinQuality), max, ct, null));
    }

    public static async Task<ApiResult> EditAsync(
        Func<DownloaderDbContext> newDb, string folderKey, long aliasId, AliasBody body,
        CancellationToken ct = default)
    {
        // An edit has no entry id in the route, so ownership is checked through the alias's parent
        // entry.
        await using (var db = newDb())
        {
            if (await OwnAliasEntryIdAsync(db, folderKey, aliasId, ct) is null) return NotFound;
        }
        return FromResult(await PoolAliases.EditAsync(newDb, aliasId,
            new PoolAliases.Input(body.Query, body.Format, body.MinQuality), ct));
    }

    public static async Task<ApiResult> SetEnabledAsync(
        Func<DownloaderDbContext> newDb, string folderKey, long aliasId, bool enabled,
        CancellationToken ct = default)
    {
        await using (var db = newDb())
        {
            // Same ownership check as edit; the toggle itself and whether it changed anything are
            // left to PoolAliases.
            if (await OwnAliasEntryIdAsync(db, folderKey, aliasId, ct) is null) return NotFound;
        }
        return FromResult(await PoolAliases.SetEnabledAsync(newDb, aliasId, enabled, ct));
    }

    public static async Task<ApiResult> RemoveAsync(
        Func<DownloaderDbContext> newDb, string folderKey, long aliasId,
        CancellationToken ct = default)
    {
        await using (var db = newDb())
        {
            // Removal likewise starts from the parent-entry check, so an alias id from another
            // folder returns 404 before anything is deleted.
            if (await OwnAliasEntryIdAsync(db, folderKey, aliasId, ct) is null) return NotFound;
        }
        return FromResult(await PoolAliases.RemoveAsync(newDb, aliasId, ct));
    }

    // The pending-prompt queue: one folder's open prompts, oldest first,
    // already joined to the served draft's current identity. A prompt whose
    // parent left the draft is skipped — it means nothing while that entry
    // is absent.
    public static async Task<ApiResult> PromptsAsync(
        Func<DownloaderDbContext> newDb, string folderKey, CancellationToken ct = default)
    {
        await using var db = newDb();
        var session = await db.PoolSessions.AsNoTracking()
            .FirstOrDefaultAsync(s => s.FolderKey == folderKey && s.SeededAt != null, ct);
        if (session is null) return NotFound;
        // All prompts of the session are loaded regardless of state and split by state in memory
        // by the local function below.
        var prompts = await db.PoolAliasPrompts.AsNoTracking()
            .Where(p => p.PoolSessionId == session.Id).ToListAsync(ct);
        // One entry per key (PoolCsv.EntryKey) — the lowest position wins a
        // duplicate key.
        var entries = (await db.PoolEntries.AsNoTracking()
                .Where(e => e.PoolSessionId == session.Id && e.DisabledAt == null).ToListAsync(ct))
            .GroupBy(e => PoolCsv.EntryKey(e.Title, e.Artist))
            .ToDictionary(g => g.Key, g => g.OrderBy(e => e.Position).First());
        // A prompt is kept only if its BaseName matches a current entry key. Ties on Since are
        // broken by entry id, so two waiting prompts with the same Since list the lower id first.
        List<PromptDto> of(string state) => prompts
            .Where(p => p.State == state && entries.ContainsKey(p.BaseName))
            .Select(p => new PromptDto(entries[p.BaseName].Id,
                entries[p.BaseName].Title, entries[p.BaseName].Artist, p.Since))
            .OrderBy(p => p.Since).ThenBy(p => p.EntryId).ToList();
        // waiting is built once so that waitingCount always equals the length of the returned
        // list.
        var waiting = of("waiting");
        return new(200, new { waiting, deferred = of("deferred"), muted = of("muted"),
                              waitingCount = waiting.Count });
    }

    // One prompt action on an entry of the folder: defer, mute or unmute.
    public static async Task<ApiResult> PromptAsync(
        Func<DownloaderDbContext> newDb, string folderKey, long entryId, string action,
        CancellationToken ct = default)
    {
        // The ownership check runs before the action is read, so an unknown action on a missing
        // entry returns 404, not 400.
        await using var db = newDb();
        var entry = await OwnEntryAsync(db, folderKey, entryId, ct);
        if (entry is null) return NotFound;
        // Action names are matched exactly and case-sensitively; "Defer" falls to null and no
        // helper is called.
        bool? changed = action switch
        {
            "defer" => await PoolAliasPrompts.DeferAsync(db, entry.PoolSessionId, entry.Title, entry.Artist, ct),
            "mute" => await PoolAliasPrompts.MuteAsync(db, entry.PoolSessionId, entry.Title, entry.Artist, ct),
            "unmute" => await PoolAliasPrompts.UnmuteAsync(db, entry.PoolSessionId, entry.Title, entry.Artist, ct),
            _ => null,
        };
        // Null only arises from an unknown action; otherwise changed is the helper's own answer,
        // returned with 200 even when false.
        return changed is null
            ? new(400, new { code = "invalid_prompt_action" })
            : new(200, new { changed });
    }

    /// <summary>
    /// EntryId is the lowest-position entry with the prompt's key, which is the one kept in the
    /// lookup built above.
    /// </summary>
    public sealed record PromptDto(long EntryId, string Title, string Artist, DateTimeOffset Since);
}
