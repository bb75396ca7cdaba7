using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;

namespace EvdaVo.HydraTION.Data;

/// <summary>
/// Operacje na sesjach: <c>create</c> materializuje indeks od razu (przez
/// cache <see cref="IndexSnapshotService"/>), edycje (tylko
/// <c>Field = "target" | "filters"</c>; nieznane → ArgumentException)
/// dopisują wiersze do <see cref="DownloadSessionEdit"/> i mutują bieżący
/// pre-set, ale nie zmieniają zamrożonego indeksu; wyprowadzenie tworzy
/// nową sesję z <c>DerivedFromSessionId</c>.
/// </summary>
public static class DownloadSessionService
{
    /// <summary>
    /// Materializuje sesję: pobiera lub tworzy wpis
    /// <see cref="ResolvedIndexCacheEntry"/>, następnie zapisuje
    /// <see cref="DownloadSession"/> z <c>IndexSnapshotHash</c>.
    /// <paramref name="filtersJson"/> zapisywane jako-jest, bez walidacji kształtu.
    /// </summary>
    public static async Task<DownloadSession> CreateAsync(
        DownloaderDbContext db, long? templateId, string filtersJson,
        IReadOnlyList<SelectionItem> positions, CancellationToken ct = default)
    {
        // The cache entry is saved before the session, so a session never points at a hash with no
        // cache row, though a failed session insert can leave an unused cache row.
        var hash = await IndexSnapshotService.GetOrCreateAsync(db, positions, ct);
        var session = new DownloadSession
        {
            TemplateId = templateId,
            StartedAt = DateTimeOffset.UtcNow,
            BotVersion = BotVersion.Current,
            FiltersSnapshot = filtersJson,
            IndexSnapshotHash = hash,
        };
        // Id is assigned by the database on save, so it is valid in the returned object only after
        // this save.
        db.DownloadSessions.Add(session);
        await db.SaveChangesAsync(ct);
        return session;
    }

    /// <summary>
    /// Edytuje <see cref="SessionEditField.Target"/> albo
    /// <see cref="SessionEditField.Filters"/> sesji i dopisuje wiersz dziennika edycji.
    /// </summary>
    public static async Task ApplyEditAsync(
        DownloaderDbContext db, long sessionId,
        string field, string newValueJson, string diffJson,
        CancellationToken ct = default)
    {
        // Checked before the database is touched, so an unknown field writes nothing and does not
        // load the session.
        if (field != SessionEditField.Target && field != SessionEditField.Filters)
            throw new ArgumentException(
                $"Nieznane pole edycji: '{field}'. Dozwolone: {string.Join(", ", SessionEditField.All)}.",
                nameof(field));

        // FirstAsync throws InvalidOperationException when no session has this Id, before any edit
        // row is added.
        var session = await db.DownloadSessions.FirstAsync(s => s.Id == sessionId, ct);
        if (field == SessionEditField.Target) session.CurrentTarget = newValueJson;
        else session.CurrentFilters = newValueJson;

        // The field change and its edit row go out in one SaveChangesAsync, so neither is stored
        // without the other.
        db.DownloadSessionEdits.Add(new DownloadSessionEdit
        {
            SessionId = sessionId,
            EditedAt = DateTimeOffset.UtcNow,
            Field = field,
            Diff = diffJson,
        });
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Materializuje <em>nową</em> <see cref="DownloadSession"/> z
    /// <see cref="DownloadSession.DerivedFromSessionId"/> ustawionym na
    /// <paramref name="fromSessionId"/> — oryginał pozostaje bez zmian.
    /// </summary>
    public static async Task<DownloadSession> DeriveAsync(
        DownloaderDbContext db, long fromSessionId, long? templateId, string filtersJson,
        IReadOnlyList<SelectionItem> positions, CancellationToken ct = default)
    {
        // CreateAsync has already saved the new session, so for a moment it exists without a
        // parent link; a failure in the second save leaves it looking like an original session.
        var derived = await CreateAsync(db, templateId, filtersJson, positions, ct);
        derived.DerivedFromSessionId = fromSessionId;
        await db.SaveChangesAsync(ct);
        return derived;
    }
}
