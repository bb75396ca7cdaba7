using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace EvdaVo.HydraTION.Data;

/// <summary>
/// Fabryka DbContext dla narzędzi projektowych EF Core (migracje) — używana
/// przy `dotnet ef migrations add`.
/// </summary>
public sealed class DownloaderDbContextFactory : IDesignTimeDbContextFactory<DownloaderDbContext>
{
    /// <summary>
    /// Used only by EF Core design-time tooling; the relative path puts the SQLite file in the
    /// working directory of the tool, separate from any runtime database.
    /// </summary>
    public DownloaderDbContext CreateDbContext(string[] args) =>
        new("downloader.design-time.db");
}
