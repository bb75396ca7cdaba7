/*
 * Finds the directory for one track's files. Among the track's sources that have a FilePath, the
 * one with the highest Id is treated as the latest.
 */
using System.IO;

using Microsoft.EntityFrameworkCore;

namespace EvdaVo.HydraTION.Data;

// Rozstrzygniecie katalogu docelowego dla jednego utworu: katalog ostatniego wariantu ze
// sciezka pliku, inaczej podkatalog FallbackDirectoryName w quarantineRoot.
public static class TrackSessionDirectoryResolver
{
    public const string FallbackDirectoryName = "_bez-sesji-aktywnej";

    public static async Task<string> ResolveAsync(DownloaderDbContext db, long trackId,
        string quarantineRoot, CancellationToken ct = default)
    {
        string? quarantinedFilePath = await db.TrackSources
            .Where(s => s.TrackId == trackId && s.FilePath != null)
            .OrderByDescending(s => s.Id)
            .Select(s => s.FilePath)
            .FirstOrDefaultAsync(ct);
        // With no such source, the result is quarantineRoot joined with the fallback name, e.g.
        // root "Q" gives "Q/_bez-sesji-aktywnej" on a '/' separator system.
        return quarantinedFilePath is not null
            ? Path.GetDirectoryName(quarantinedFilePath)!
            : Path.Combine(quarantineRoot, FallbackDirectoryName);
    }
}
