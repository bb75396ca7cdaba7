/*
 * Gives EF Core design-time commands a DownloaderDbContext without running the application.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace EvdaVo.HydraTION.Data;

/// <summary>
/// Fabryka kontekstu dla narzędzi design-time (<c>dotnet ef database update --startup-project EvdaVo.HydraTION</c>).
/// Używa fikcyjnej ścieżki.
/// </summary>
public sealed class DownloaderDbContextFactory : IDesignTimeDbContextFactory<DownloaderDbContext>
{
    /// <summary>
    /// Command-line args are ignored, and each call returns a new context.
    /// </summary>
    public DownloaderDbContext CreateDbContext(string[] args)
        => new DownloaderDbContext("downloader.design-time.db");
}
