/*
 * Creates, edits, lists and deletes session templates, saving each write at once with
 * SaveChangesAsync. ListAsync pairs every template with a run count taken from DownloadSessions
 * grouped by TemplateId. CreateAsync and UpdateAsync both turn a null target into "{}" and stamp
 * UpdatedAt, which sets the list order.
 */
using Microsoft.EntityFrameworkCore;

namespace EvdaVo.HydraTION.Data;

// Obsługa szablonów sesji. Szablon to gotowe ustawienia startu, ktore operator zapisuje
// raz i odpala jednym kliknieciem - za kazdym startem powstaje nowa, niezalezna sesja.
public static class SessionTemplateService
{
    // Lista szablonow, najswiezej zmieniane najwyzej, obok liczby uruchomien (ile razy
    // kazdy byl startowany).
    public sealed record TemplateWithRunCount(SessionTemplate Template, int RunCount);

    public static async Task<List<TemplateWithRunCount>> ListAsync(DownloaderDbContext db, CancellationToken ct = default)
    {
        List<SessionTemplate> templates = await db.SessionTemplates.ToListAsync(ct);
        List<SessionTemplate> ordered = templates.OrderByDescending(t => t.UpdatedAt).ToList();
        // Sessions with no TemplateId are left out, and the grouping yields keys only for
        // templates that have at least one session, so templates never run have no entry.
        Dictionary<long, int> runCounts = await db.DownloadSessions
            .Where(s => s.TemplateId != null)
            .GroupBy(s => s.TemplateId!.Value)
            .Select(g => new { TemplateId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.TemplateId, x => x.Count, ct);

        // GetValueOrDefault turns a missing key into 0, so a template with no sessions gets
        // RunCount 0 rather than causing a lookup failure.
        return ordered.Select(t => new TemplateWithRunCount(t, runCounts.GetValueOrDefault(t.Id))).ToList();
    }

    public static async Task<SessionTemplate> CreateAsync(
        DownloaderDbContext db, string name,
        string targetKind, string? target, string filters,
        CancellationToken ct = default)
    {
        // One timestamp fills both CreatedAt and UpdatedAt, so a new template starts with equal
        // values.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        SessionTemplate template = new()
        {
            Name = name,
            TargetKind = targetKind,
            Target = target ?? "{}",
            Filters = filters,
            CreatedAt = now,
            UpdatedAt = now,
        };
        db.SessionTemplates.Add(template);
        await db.SaveChangesAsync(ct);
        return template;
    }

    public static async Task<SessionTemplate?> UpdateAsync(
        DownloaderDbContext db, long id, string name,
        string targetKind, string? target, string filters,
        CancellationToken ct = default)
    {
        // An unknown id returns null instead of throwing, leaving the caller to report not-found.
        SessionTemplate? template = await db.SessionTemplates.FindAsync([id], ct);
        if (template is null)
        {
            return null;
        }
        template.Name = name;
        template.TargetKind = targetKind;
        template.Target = target ?? "{}";
        template.Filters = filters;
        // Refreshing UpdatedAt moves the edited template to the top of ListAsync's order.
        template.UpdatedAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(ct);
        return template;
    }

    public static async Task<bool> DeleteAsync(DownloaderDbContext db, long id, CancellationToken ct = default)
    {
        // Returns false for an unknown id and true only after the row is removed and saved.
        SessionTemplate? template = await db.SessionTemplates.FindAsync([id], ct);
        if (template is null)
        {
            return false;
        }
        db.SessionTemplates.Remove(template);
        await db.SaveChangesAsync(ct);
        return true;
    }
}
