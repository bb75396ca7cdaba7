/*
 * Reports migration ids recorded in a SQLite file that this build does not define.
 * UnknownMigrations gets the recorded ids from ReadApplied, then drops every id that the context's
 * compiled migrations also list. ReadApplied queries the file in place when no journal beside it
 * holds data. Otherwise ReadFromCopy copies the file and its live journals into a temporary folder
 * and queries that copy, retrying when the file changed during copying. CopyWindow runs before
 * each copy step.
 */
using System.Data.Common;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace EvdaVo.HydraTION.Data;

/// <summary>
/// Sprawdza, czy plik bazy zapisała nowsza wersja programu, czytając historię migracji
/// bez przeszkadzania innym procesom. Bez aktywnego dziennika baza jest czytana przez
/// URI z `immutable=1`; w przeciwnym razie z kopii bazy i dziennika, a kopia jest
/// powtarzana, gdy plik zmienił się w trakcie kopiowania. Ostatnie podejście
/// przyjmuje kopię bez sprawdzania i przepuszcza błędy kopiowania.
/// </summary>
public static class NewerDatabaseGuard
{
    /// <summary>
    /// Attempts 1 to 4 may return null and loop again; attempt 5 either returns a list or throws,
    /// so the loop always ends there.
    /// </summary>
    private const int Attempts = 5;

    /// <summary>Test hook; null in shipped code.</summary>
    internal static Action<string, string>? CopyWindow;

    /// <summary>
    /// Migration ids recorded in the database file that this build's context does not know
    /// about — a sign that a newer build already wrote here, in which case opening through it
    /// would silently write pre-upgrade state on top. Empty when there is nothing to check
    /// (no file, empty history) or every recorded migration is known.
    /// </summary>
    public static IReadOnlyList<string> UnknownMigrations(string databasePath)
    {
        if (!File.Exists(databasePath))
        {
            return Array.Empty<string>();
        }

        // Different product, or a path typed wrongly: no
        // `__EFMigrationsHistory` — nothing to check.
        var applied = ReadApplied(databasePath);
        if (applied.Count == 0)
        {
            return Array.Empty<string>();
        }

        using var context = new DownloaderDbContext(databasePath);
        // Matching ignores case, so applied ["A1","B2"] against known {"a1"} yields ["B2"].
        var known = context.Database.GetMigrations().ToHashSet(StringComparer.OrdinalIgnoreCase);
        return applied.Where(id => !known.Contains(id)).ToList();
    }

    private static List<string> ReadApplied(string databasePath)
    {
        string[] journals = ["-wal", "-journal"];
        for (var attempt = 1; ; attempt++)
        {
            // A missing or zero-length journal is left out, so a database whose journals are all
            // empty is read in place.
            var live = journals.Where(suffix =>
            {
                var file = new FileInfo(databasePath + suffix);
                return file is { Exists: true, Length: > 0 };
            }).ToList();

            if (live.Count == 0)
            {
                return Query(ImmutableUri(databasePath), SqliteOpenMode.ReadOnly);
            }

            // lastAttempt is true only when attempt reaches 5.
            var snapshot = ReadFromCopy(databasePath, live, lastAttempt: attempt == Attempts);
            if (snapshot is not null)
            {
                return snapshot;
            }
            // Writer finished a commit mid-copy: the copy may mix pages from two
            // moments and has no main + WAL pair for a WAL snapshot. Read again.
        }
    }

    private static List<string>? ReadFromCopy(
        string databasePath, List<string> journals, bool lastAttempt)
    {
        var temp = Directory.CreateTempSubdirectory("hydration-db-check-");

        try
        {
            CopyWindow?.Invoke(databasePath, "baza");
            // The stamp is taken before any copying, so a write during the main or journal copies
            // shows up when it is compared afterwards.
            var before = Stamp(databasePath);
            var copy = Path.Combine(temp.FullName, "check.db");

            // A file held by a writer fails this attempt; only the last attempt
            // lets the error through.
            try
            {
                File.Copy(databasePath, copy);
            }
            catch (IOException) when (!lastAttempt)
            {
                return null;
            }

            CopyWindow?.Invoke(databasePath, "dziennik");
            foreach (var suffix in journals)
            {
                try
                {
                    // Each journal copy keeps the database's name plus its suffix, so SQLite finds
                    // it beside the copied file.
                    File.Copy(databasePath + suffix, copy + suffix);
                }
                catch (IOException) when (!lastAttempt)
                {
                    return null;
                }
            }

            // Equal size and write time are the only test; for example, a before stamp of (4096,
            // t1) and an after stamp of (4096, t2) leads to another try.
            if (!lastAttempt)
            {
                var after = Stamp(databasePath);
                if (after.Length != before.Length || after.Stamp != before.Stamp)
                {
                    return null;
                }
            }

            // The copy is opened read-write because it belongs only to this check and SQLite may
            // have to write to it while applying the copied journal.
            return Query(copy, SqliteOpenMode.ReadWrite);
        }
        finally
        {
            // Runs on success, on a null return and on a thrown error.
            temp.Delete(recursive: true);
        }
    }

    private static (long Length, DateTime Stamp) Stamp(string path)
    {
        var file = new FileInfo(path);
        return (file.Length, file.LastWriteTimeUtc);
    }

    // `immutable=1` otwiera plik bez blokad i bez szukania dziennika.
    private static string ImmutableUri(string databasePath)
    {
        var full = Path.GetFullPath(databasePath).Replace('\\', '/');
        var escaped = string.Join('/', full.Split('/').Select(Uri.EscapeDataString))
            .Replace("%3A", ":", StringComparison.Ordinal);
        return (full.StartsWith("//", StringComparison.Ordinal) ? "file://" : "file:")
            + escaped + "?immutable=1";
    }

    private static List<string> Query(string dataSource, SqliteOpenMode mode)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = dataSource,
            Mode = mode,
            Pooling = false,
        };

        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = '__EFMigrationsHistory'";
        // If the table is missing, an empty list is returned, which UnknownMigrations treats as
        // nothing to check.
        if (Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) == 0)
        {
            return [];
        }

        // Sorting by id keeps the unknown ids that UnknownMigrations returns in this order.
        command.CommandText = "SELECT MigrationId FROM __EFMigrationsHistory ORDER BY MigrationId";
        using var reader = command.ExecuteReader();
        var ids = new List<string>();
        while (reader.Read())
        {
            ids.Add(reader.GetString(0));
        }

        return ids;
    }
}
