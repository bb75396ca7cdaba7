/*
 * Applies pending Entity Framework migrations when the database opens. Before that, it writes a
 * backup when an existing database is about to receive the migration that renumbers tracks. The
 * backup goes through DatabaseBackup, or through the supplied writeCopy in tests. Its path is
 * printed, and only then is the migration run.
 */
using Microsoft.EntityFrameworkCore;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Data;

/// <summary>
/// The open-time work the schema needs: one dated copy of the file before a migration
/// that renumbers tracks, then the migration itself.
/// </summary>
public static class DownloaderDatabase
{
    /// <summary>Matches the migration id by its suffix.</summary>
    private const string NumbersMigration = "_O1NumerUtworu";

    /// <param name="writeCopy">Optional for tests.</param>
    public static void Migrate(DownloaderDbContext db, Func<DownloaderDbContext, string>? writeCopy = null)
    {
        // A fresh database has no applied migrations and no data to renumber, so it is never
        // copied.
        bool brought = db.Database.GetAppliedMigrations().Any();
        bool renumbers = brought && db.Database.GetPendingMigrations()
            .Any(m => m.EndsWith(NumbersMigration, StringComparison.Ordinal));
        if (brought && renumbers)
        {
            string path = writeCopy is null
                ? DatabaseBackup.WriteBeforeNumbers(db, DateTimeOffset.UtcNow)
                : writeCopy(db);
            Console.WriteLine($"database copy before track numbers: {path}");
        }
        // This runs after the copy, so the copy still holds the track numbers from before the
        // renumbering.
        db.Database.Migrate();
    }
}
