/*
 * Creates download sessions tied to a content hash of their positions, logs edits to a session's
 * target or filters, and derives sessions linked to their source. CreateAsync first calls
 * IndexSnapshotService.GetOrCreateAsync, which may save a cache row of its own, and then adds and
 * saves the session. DeriveAsync runs CreateAsync and saves once more. LatestFiltersSnapshotAsync
 * treats the highest Id as the newest session and returns null when no session has that directory.
 */
namespace EvdaVo.HydraTION.Data;

using System.Text.Json;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Operacje na sesjach downloadu, w tym shared <c>resolved_index_cache</c>.
/// Hash indeksu sesji pochodzi z <see cref="IndexSnapshotService.GetOrCreateAsync"/>,
/// który reuse'uje istniejący wiersz cache zamiast ponownie go zapisywać.
/// </summary>
public static class DownloadSessionService
{
    /// <summary>
    /// Tworzy sesję; wcześniej zapewnia shared wiersz cache dla <paramref name="positions"/>.
    /// </summary>
    public static async Task<DownloadSession> CreateAsync(
        DownloaderDbContext db,
        long? templateId,
        string filtersJson,
        IReadOnlyList<SelectionItem> positions,
        CancellationToken ct = default)
    {
        // Najpierw oblicz / dostarcz hash przez cache lookup.
        string hash = await IndexSnapshotService.GetOrCreateAsync(db, positions, ct);

        // CurrentTarget, CurrentFilters, DerivedFromSessionId and SessionDirectory are left unset
        // here. FiltersSnapshot keeps the filters as given at creation.
        var session = new DownloadSession
        {
            TemplateId = templateId,
            StartedAt = DateTimeOffset.UtcNow,
            BotVersion = BotVersion.Current,
            FiltersSnapshot = filtersJson,
            IndexSnapshotHash = hash,
        };

        db.DownloadSessions.Add(session);
        // After this save the returned session carries its database Id.
        await db.SaveChangesAsync(ct);
        return session;
    }

    /// <summary>
    /// Odczyt snapshotu filtrów ostatnio utworzonej sesji dla danego katalogu.
    /// </summary>
    public static Task<string?> LatestFiltersSnapshotAsync(
        DownloaderDbContext db, string sessionDirectory, CancellationToken ct = default)
        => db.DownloadSessions
            .Where(s => s.SessionDirectory == sessionDirectory)
            .OrderByDescending(s => s.Id)
            .Select(s => (string?)s.FiltersSnapshot)
            .FirstOrDefaultAsync(ct);

    /// <summary>
    /// Zmień pole sesji, zapisz <see cref="DownloadSessionEdit"/>
    /// i zaktualizuj odpowiednie kolumny sesji. <paramref name="field"/> to jedno z
    /// <see cref="SessionEditField.Target"/> albo <see cref="SessionEditField.Filters"/>.
    /// </summary>
    public static async Task ApplyEditAsync(
        DownloaderDbContext db,
        long sessionId,
        string field,
        string newValueJson,
        string diffJson,
        CancellationToken ct = default)
    {
        // The field is checked before anything is loaded, so an unknown field changes nothing. The
        // comparison is ordinal and case-sensitive, so "Target" is rejected while "target" passes.
        if (field != SessionEditField.Target && field != SessionEditField.Filters)
        {
            throw new ArgumentException(
                $"Nieznane pole edycji: '{field}'. Dozwolone: {string.Join(", ", SessionEditField.All)}.",
                nameof(field));
        }

        // FirstAsync throws when no session has this Id, and nothing is saved.
        DownloadSession s = await db.DownloadSessions.FirstAsync(x => x.Id == sessionId, ct);
        // Only the Current* column changes; FiltersSnapshot stays as it was at creation.
        if (field == SessionEditField.Target) s.CurrentTarget = newValueJson;
        else s.CurrentFilters = newValueJson;

        db.DownloadSessionEdits.Add(new DownloadSessionEdit
        {
            SessionId = sessionId,
            EditedAt = DateTimeOffset.UtcNow,
            Field = field,
            Diff = diffJson,
        });
        // The new value and its edit row go out in one SaveChangesAsync, so both are stored
        // together.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Provenance zapisze jako "z sesji X" (<see cref="DownloadSession.DerivedFromSessionId"/>).
    /// </summary>
    public static async Task<DownloadSession> DeriveAsync(
        DownloaderDbContext db,
        long fromSessionId,
        long? templateId,
        string filtersJson,
        IReadOnlyList<SelectionItem> positions,
        CancellationToken ct = default)
    {
        DownloadSession session = await CreateAsync(db, templateId, filtersJson, positions, ct);
        // CreateAsync has already saved the session, so setting provenance needs this second save.
        // fromSessionId is stored as given, without checking that such a session exists.
        session.DerivedFromSessionId = fromSessionId;
        await db.SaveChangesAsync(ct);
        return session;
    }
}
