/*
 * Writes a whole copy of the SQLite database file before an operation that rewrites many rows:
 * renumbering tracks, a prefix rename batch, its revert, and the first review migration. The copy
 * is taken through SQLite's online backup, so it is consistent even while the database is open,
 * and lands next to the database as "<name>.before-<step>-<UTC time><extension>". The review copy
 * is written only once: when one already exists, or the database has no file, EnsureBeforeReviewMigration
 * writes nothing and returns null.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using EvdaVo.HydraTION.Data;

namespace EvdaVo.HydraTION.Services;

public static class DatabaseBackup
{
    public static string WriteBeforeNumbers(DownloaderDbContext db, DateTimeOffset now) => Write(db, "numbers", now);

    public static string WriteBeforeRename(DownloaderDbContext db, DateTimeOffset now) => Write(db, "rename", now);

    public static string WriteBeforeRevert(DownloaderDbContext db, DateTimeOffset now) => Write(db, "revert", now);

    public static string? EnsureBeforeReviewMigration(DownloaderDbContext db, DateTimeOffset now)
    {
        // A database without a file (in memory) has nothing to copy.
        if (!HasFile(db)) return null;
        var source = SourcePath(db);
        var directory = Path.GetDirectoryName(source)!;
        var pattern = Path.GetFileNameWithoutExtension(source) + ".before-review-*";
        return Directory.EnumerateFiles(directory, pattern).Any() ? null : Write(db, "review", now);
    }

    private static string Write(DownloaderDbContext db, string step, DateTimeOffset now)
    {
        var source = SourcePath(db);
        var target = Path.Combine(Path.GetDirectoryName(source)!,
            Path.GetFileNameWithoutExtension(source) + ".before-" + step + "-"
            + now.UtcDateTime.ToString("yyyyMMdd'T'HHmmssfff'Z'", CultureInfo.InvariantCulture)
            + Path.GetExtension(source));

        var connection = (SqliteConnection)db.Database.GetDbConnection();
        var opened = connection.State != System.Data.ConnectionState.Open;
        if (opened) connection.Open();
        try
        {
            using var destination = new SqliteConnection(
                new SqliteConnectionStringBuilder { DataSource = target, Pooling = false }.ToString());
            connection.BackupDatabase(destination);
        }
        finally
        {
            if (opened) connection.Close();
        }
        return target;
    }

    private static bool HasFile(DownloaderDbContext db)
        => ((SqliteConnection)db.Database.GetDbConnection()).DataSource is { Length: > 0 } s && s != ":memory:";

    private static string SourcePath(DownloaderDbContext db)
    {
        if (!HasFile(db)) throw new InvalidOperationException("The database has no file to copy.");
        return Path.GetFullPath(((SqliteConnection)db.Database.GetDbConnection()).DataSource);
    }
}
