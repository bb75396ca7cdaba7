/*
 * Builds what the export panel's reimport warning shows for one folder. It loads that folder's
 * ready-for-import Rekordbox rows through PreviousRowsAsync and keeps only those with an XML
 * snapshot. It counts their distinct tracks as at risk and passes the same rows to UnratedAsync.
 * FirstExport is true when the folder has no XML file yet. Each query opens and disposes its own
 * context from the factory.
 */
using Microsoft.EntityFrameworkCore;
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.Export;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>
/// What the export panel's warning shows.
/// </summary>
/// <remarks>
/// Reads the raw rows, not <c>ExportHub.LastRecords</c>: those are deduplicated,
/// which would give the unrated-at-risk check — and its singular branch — the wrong
/// count, while the at-risk count is the same either way.
/// </remarks>
public static class RekordboxXmlReimportPlan
{
    public sealed record Description(string Mode, bool FirstExport, int AtRisk, int? AtRiskUnrated);

    public static async Task<Description> DescribeAsync(
        Func<DownloaderDbContext> newDb,
        string folder,
        string mode,
        bool ratingFieldOn,
        CancellationToken ct)
    {
        // UnratedAsync only ever sees snapshot rows from here, so its rating-off branch gives the
        // same number as AtRisk.
        var rows = (await PreviousRowsAsync(newDb, folder, ct))
            .Where(r => r.XmlSnapshotKey is not null).ToList();
        return new Description(
            mode,
            FirstExport: !XmlExists(folder),
            AtRisk: rows.Select(r => r.TrackId).Distinct().Count(),
            AtRiskUnrated: await UnratedAsync(rows, ratingFieldOn, ct));
    }

    /// <summary>
    /// Every record of this folder still liable for a prompt: Rekordbox rows that are
    /// ready for import. Keyed on the directory of each row's location only.
    /// </summary>
    public static async Task<IReadOnlyList<ExportRecord>> PreviousRowsAsync(
        Func<DownloaderDbContext> newDb,
        string folder,
        CancellationToken ct)
    {
        var folderNorm = ExportLocation.Normalize(folder);
        using var db = newDb();
        // Target and State are filtered in the database, but the folder match runs in memory on
        // every loaded row, because it goes through Path and ExportLocation.Normalize.
        return (await db.ExportRecords.AsNoTracking()
            .Where(r => r.Target == "rekordbox" && r.State == "ready_for_import")
            .ToListAsync(ct))
            .Where(r => ExportLocation.Normalize(
                Path.GetDirectoryName(r.Location) ?? "") == folderNorm)
            .ToList();
    }

    /// <summary>
    /// With the rating field on, the rows the generator counts as unrated; otherwise
    /// every distinct track that has an XML snapshot.
    /// </summary>
    public static Task<int?> UnratedAsync(
        IReadOnlyList<ExportRecord> rows, bool ratingFieldOn, CancellationToken ct)
        => Task.FromResult<int?>(ratingFieldOn
            ? RekordboxXmlGenerator.CountWithoutRating(rows)
            : rows.Where(r => r.XmlSnapshotKey is not null).Select(r => r.TrackId).Distinct().Count());

    /// <summary>
    /// Any IO, permission or bad-path error counts as no file, which makes FirstExport true.
    /// </summary>
    private static bool XmlExists(string folder)
    {
        try
        {
            return File.Exists(Path.Combine(folder, "landaLor-rekordbox.xml"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }
}
