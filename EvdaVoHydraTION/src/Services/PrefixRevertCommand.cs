/*
 * Runs a separate command-line mode that gives renamed files back their old names from a saved
 * list. Claims spots the request, and Run then checks the arguments and resolves the database
 * through the caller's delegate. Run refuses a database from a newer version or a list that does
 * not belong to it, then takes two file locks through TryHold and calls PrefixMigration.Revert
 * while holding them. The locks are files in an errors folder beside the database, and InProgress
 * lets another process probe the revert lock without taking it. Every outcome becomes exit code 0,
 * 1 or 2 plus text on the given writers, rather than an exception.
 */
namespace EvdaVo.HydraTION.Services;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvdaVo.HydraTION.Data;

/// <summary>
/// The auxiliary mode that puts files renamed by the prefix migration back under their old
/// names — <c>--revert-prefix-rename &lt;manifest.json&gt;</c>.
///
/// <para>It needs no data root option: the database path is resolved by the caller. It
/// refuses to run when the database comes from a newer version, when the list cannot be read
/// or belongs elsewhere, or when another revert or the application holds the data. It returns
/// 0/1/2 and writes its report and refusals to the given writers instead of throwing.</para>
/// </summary>
public static class PrefixRevertCommand
{
    /// <summary>The option itself; <c>args[0]</c> when the mode is on.</summary>
    public const string Option = "--revert-prefix-rename";

    /// <summary>Every entry put back under its old name.</summary>
    public const int AllReverted = 0;

    /// <summary>The run was refused or stopped by an error.</summary>
    public const int Refused = 1;

    /// <summary>Part was put back; some entries were left as they were.</summary>
    public const int SomeLeft = 2;

    /// <summary>
    /// The Polish line shown when the application is started while a revert is in progress.
    /// </summary>
    public const string StartRefusal = "Trwa przywracanie starych nazw plików "
        + $"({Option}). Uruchom HydraTION po jego zakończeniu.";

    /// <summary>
    /// Held exclusively by a revert run for as long as it lasts; InProgress probes this file.
    /// </summary>
    private const string RevertLock = "revert.lock";

    /// <summary>
    /// Taken by a revert after its own lock; if it cannot be opened exclusively, the refusal says
    /// the application is running on this data.
    /// </summary>
    private const string InstanceLock = "instance.lock";

    /// <summary>
    /// The path of a lock file, in the <c>errors</c> folder beside the database.
    /// </summary>
    private static string LockPath(string databasePath, string name) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(databasePath))!, "errors", name);

    /// <summary>
    /// Whether a revert run holds its lock — probed by opening the lock file for reading.
    /// </summary>
    public static bool InProgress(string databasePath)
    {
        // Opening with FileShare.Read fails only while some process holds the file with
        // FileShare.None, which is how Exclusive holds it.
        try
        {
            using (new FileStream(
                LockPath(databasePath, RevertLock), FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The open succeeded, so nobody holds the file; a lock file left behind by a
                // finished run therefore reads as no revert in progress.
                return false;
            }
        }
        catch (FileNotFoundException)
        {
            // No lock file, or no errors folder, means no revert has ever started here.
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            return false;
        }
        catch (IOException)
        {
            // Must stay after the two catches above, because both of those exceptions derive from
            // IOException; any other IO failure, such as a sharing violation, counts as a run in
            // progress.
            return true;
        }
    }

    /// <summary>
    /// Takes the revert lock and then the application&#8217;s instance lock. When either
    /// cannot be taken, what was taken is released and the Polish reason is returned in
    /// <paramref name="refusal"/>.
    /// </summary>
    internal static IDisposable? TryHold(string databasePath, out string? refusal)
    {
        // The revert lock comes first, so once it is held, InProgress in other processes reports a
        // run even before the instance lock is tried.
        var own = Exclusive(LockPath(databasePath, RevertLock));
        if (own is null)
        {
            refusal = "Nic nie zmieniłem. Na tych danych trwa już powrót albo właśnie "
                + "startuje HydraTION. Poczekaj chwilę i uruchom polecenie jeszcze raz.";
            return null;
        }

        var running = Exclusive(LockPath(databasePath, InstanceLock));
        if (running is null)
        {
            // Releases the revert lock taken above, so a failed attempt leaves nothing held.
            own.Dispose();
            refusal = "Nic nie zmieniłem. HydraTION działa na tych danych. "
                + "Zamknij aplikację i uruchom polecenie jeszcze raz.";
            return null;
        }

        refusal = null;
        // Ownership of both streams passes to the caller, and disposing the result releases them.
        return new Held(own, running);
    }

    /// <summary>The lock file, exclusively held; null when it cannot be opened.</summary>
    private static FileStream? Exclusive(string path)
    {
        // Creates the errors folder on first use, so the open below does not fail for a missing
        // directory.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        try
        {
            // OpenOrCreate creates the file if it is absent, and FileShare.None makes any other
            // open fail while this stream lives, including the read-only probe.
            return new FileStream(
                path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            // A sharing violation surfaces as IOException and becomes null, which TryHold turns
            // into a refusal.
            return null;
        }
    }

    /// <summary>
    /// Whether the command line asks for this mode — judged before the logger and the
    /// data root. Any option mentioning <c>revert</c> or <c>prefix-rename</c> counts, and so
    /// does any argument ending in <c>manifest.json</c>, so that a mistyped call is not
    /// taken for an ordinary start of the application.
    /// </summary>
    public static bool Claims(IReadOnlyList<string> args) =>
        args.Any(argument =>
        {
            // Only the part before '=' is tested as an option name; for example,
            // --revert-prefix=x.json gives --revert-prefix, which contains revert.
            var name = argument.Split('=')[0];
            // Example: C:\lists\manifest.json matches by its ending, while a plain -v matches
            // neither test.
            return (name.StartsWith('-')
                    && (name.Contains("revert", StringComparison.OrdinalIgnoreCase)
                        || name.Contains("prefix-rename", StringComparison.OrdinalIgnoreCase)))
                   || argument.EndsWith(
                       "manifest.json",
                       StringComparison.OrdinalIgnoreCase);
        });

    /// <summary>
    /// The whole run: <paramref name="databasePath"/> resolves the database, the report goes
    /// to <paramref name="output"/> and refusals to <paramref name="error"/>.
    /// </summary>
    public static int Run(
        IReadOnlyList<string> args, Func<string> databasePath,
        TextWriter output, TextWriter error)
    {
        // Every refusal passes through here: the reason goes to the error writer and exit code 1
        // is returned.
        int Refuse(string why)
        {
            error.WriteLine(why);
            return Refused;
        }

        // Claims accepts loose forms, but a run needs exactly the option plus an existing list
        // file; --revert-prefix-rename=x.json is a single argument, so it is refused here.
        if (args.Count != 2 || args[0] != Option || !File.Exists(args[1]))
        {
            return Refuse("Nic nie zmieniłem. Wywołanie przyjmuje tylko: "
                + $"{Option} <ścieżka do istniejącego manifest.json>");
        }

        string root;
        try
        {
            // The delegate runs only after the arguments check out, and an
            // InvalidOperationException from it means no data root is known.
            root = databasePath();
        }
        catch (InvalidOperationException)
        {
            return Refuse("Nic nie zmieniłem. Nie wiadomo, gdzie są dane: "
                + "ustaw HYDRATION_ROOT na katalog danych aplikacji.");
        }

        if (!File.Exists(root))
        {
            return Refuse($"Nic nie zmieniłem. Nie ma bazy {root}. "
                + "Sprawdź HYDRATION_ROOT.");
        }

        // Both are assigned inside the try below; every path that leaves the try without assigning
        // them returns first.
        PrefixMigration migration;
        IDisposable lockScope;
        try
        {
            // A null or empty result means no unknown migrations, so the run goes on.
            var newer = NewerDatabaseGuard.UnknownMigrations(root);
            if (newer is { Count: > 0 })
            {
                return Refuse($"Nic nie zmieniłem. Baza {root} pochodzi z nowszej wersji "
                    + $"HydraTION (nieznane migracje: {string.Join(", ", newer)}).");
            }

            PrefixManifest? manifest;
            try
            {
                // A failure of any type while reading the list becomes a refusal that carries the
                // exception message.
                manifest = PrefixMigration.ReadManifest(args[1]);
            }
            catch (Exception ex)
            {
                return Refuse($"Nic nie zmieniłem. Listy {args[1]} nie da się odczytać: "
                    + ex.Message);
            }

            // A list that does not belong to this database is refused before anything is locked.
            migration = new PrefixMigration(new AudioRemoval(root), root);
            // ForeignList returns a reason when the list does not match this database, and null
            // when it does.
            var stale = migration.ForeignList(manifest!);
            if (stale is not null)
            {
                return Refuse("Nic nie zmieniłem. " + stale);
            }

            // Locks are taken only after every read-only check has passed, so a refused run never
            // holds them.
            var held = TryHold(root, out var busy);
            if (held is null)
            {
                return Refuse(busy!);
            }

            lockScope = held;
        }
        catch (Exception ex)
        {
            // Anything else thrown before the locks are held, for example by the version guard or
            // the constructor, is reported as the revert failing to start.
            return Refuse("Nic nie zmieniłem. Powrót nie mógł ruszyć: " + ex.Message);
        }

        // Both locks stay held through the revert and the report, and are released even when an
        // exception leaves the try.
        using (lockScope)
        {
            try
            {
                var report = migration.Revert(args[1]);

                // When the database copy could not be saved, no file was touched, so the result is
                // a plain refusal with code 1.
                if (report.NothingSaved)
                {
                    // The database copy could not be saved, so no file was renamed.
                    return Refuse("Nic nie zmieniłem. Nie udało się zapisać "
                        + $"kopii bazy: {report.Error}");
                }

                output.WriteLine("Kopia bazy sprzed powrotu: " + report.DatabaseCopy);
                output.WriteLine($"Przywrócone stare nazwy: {report.Renamed} z {report.Total}.");
                if (report.AlreadyOld > 0)
                {
                    output.WriteLine(
                        "Pod starą nazwą były już, nic w nich nie przenoszono: "
                        + $"{report.AlreadyOld}.");
                }

                // Each entry left unchanged is listed with its reason; whether any exist decides
                // between codes 0 and 2.
                foreach (var item in report.Items)
                {
                    output.WriteLine(
                        $"  zostawione bez zmian ({item.Reason}): {item.Session} / {item.Name}");
                }

                ListOtherRuns(migration, args[1], output);

                // Example: 8 of 10 renamed and 2 left in Items gives 2; empty Items gives 0
                // whatever AlreadyOld counts.
                return report.Items.Count == 0 ? AllReverted : SomeLeft;
            }
            catch (Exception ex)
            {
                // A failure mid-revert is still code 1, and the message asks for a rerun with the
                // same list, since some files may already have their old names.
                return Refuse(
                    $"Powrót przerwał błąd: {ex.Message} Część plików może mieć już stare "
                    + "nazwy; uruchom polecenie jeszcze raz z tą samą listą.");
            }
        }
    }

    /// <summary>
    /// When the list folder holds more than one list that belongs to this database (or
    /// cannot be read), names them all, newest first, and marks the one just used.
    /// </summary>
    private static void ListOtherRuns(
        PrefixMigration migration, string used, TextWriter output)
    {
        if (!Directory.Exists(migration.ListFolder))
        {
            return;
        }

        // Only subfolders of the list folder that hold a manifest.json are considered.
        var older = Directory.EnumerateDirectories(migration.ListFolder)
            .Select(run => Path.Combine(run, "manifest.json"))
            .Where(File.Exists)
            .Where(path =>
            {
                try
                {
                    return migration.ForeignList(PrefixMigration.ReadManifest(path)) is null;
                }
                catch (Exception)
                {
                    // A list that cannot be read is kept rather than dropped, so the user still
                    // sees it named.
                    return true;
                }
            })
            .OrderByDescending(path => path, StringComparer.Ordinal)
            .ToList();
        // With fewer than two lists there is no order of runs to explain.
        if (older.Count < 2)
        {
            return;
        }

        // Paths are in descending ordinal order, which the message presents as newest first.
        output.WriteLine($"List z przemianowania jest {older.Count}. Pełny powrót to uruchomienie "
            + "polecenia dla każdej, od najnowszej:");
        foreach (var path in older)
        {
            // The list just used is marked by exact string equality with its full path.
            output.WriteLine("  " + path + (path == Path.GetFullPath(used) ? "   (ta)" : ""));
        }
    }

    /// <summary>Holds both locks until disposed.</summary>
    private sealed class Held : IDisposable
    {
        private readonly FileStream own;

        private readonly FileStream running;

        public Held(FileStream own, FileStream running) { this.own = own; this.running = running; }

        /// <summary>
        /// Releases the locks in reverse order of acquisition: the instance lock first, then the
        /// revert lock.
        /// </summary>
        public void Dispose() { running.Dispose(); own.Dispose(); }
    }
}
