/*
 * Chooses the folder for a track's downloaded file. It reuses the folder of that track's newest
 * source that already has a file, and otherwise uses a fallback folder under quarantineRoot. The
 * query reads only the FilePath column and takes one row.
 */
using Microsoft.EntityFrameworkCore;

namespace EvdaVo.HydraTION.Data;

/// <summary>
/// Rozwiązuje, w którym katalogu wylądować pobrany plik dla danego trackId.
///
/// <para>Jeśli Track ma już plik, zachowujemy jego katalog; w przeciwnym razie
/// plik trafia do katalogu fallbackowego w <c>quarantineRoot</c>.</para>
///
/// <para>Przy wielu kandydatach wybierany jest wiersz o najwyższym <see cref="TrackSource.Id"/>.</para>
/// </summary>
public static class TrackSessionDirectoryResolver
{
    /// <summary>
    /// Podkatalog fallbackowy dla rekordów bez <c>FilePath</c>, liczony w
    /// <see cref="ResolveAsync"/> względem <c>quarantineRoot</c>.
    /// </summary>
    public const string FallbackDirectoryName = "_bez-sesji-aktywnej";

    /// <summary>
    /// Katalog wyjściowy dla danego Tracka: katalog istniejącego <see cref="TrackSource.FilePath"/>, inaczej
    /// <paramref name="quarantineRoot"/> + FallbackDirectoryName.
    /// </summary>
    public static async Task<string> ResolveAsync(DownloaderDbContext db, long trackId, string quarantineRoot, CancellationToken ct = default)
    {
        var existing = await db.TrackSources
            .Where(s => s.TrackId == trackId && s.FilePath != null)
            .OrderByDescending(s => s.Id)
            .Select(s => s.FilePath)
            .FirstOrDefaultAsync(ct);
        // Example: the newest FilePath "lib/A/song.mp3" gives "lib/A". When no source has a file,
        // the result is quarantineRoot combined with FallbackDirectoryName.
        return existing is not null
            ? Path.GetDirectoryName(existing)!
            : Path.Combine(quarantineRoot, FallbackDirectoryName);
    }
}
