/*
 * Keeps a database table of archived sessions, keyed by a normalized session name. Each operation
 * opens its own short-lived context and disposes it, so no connection is held between calls.
 * Archive and Restore add and remove rows, and their return value reports whether anything
 * changed.
 */
using Microsoft.EntityFrameworkCore;
using EvdaVo.HydraTION.Data;

namespace EvdaVo.HydraTION.Services;

public sealed class SessionArchive
{
    private readonly Func<DownloaderDbContext> _newDb;

    /// <summary>
    /// Each new context is configured through ConfigureConnection before it is returned for use.
    /// </summary>
    public SessionArchive(string databasePath)
        : this(() =>
        {
            var db = new DownloaderDbContext(databasePath);
            db.ConfigureConnection();
            return db;
        })
    { }

    public SessionArchive(Func<DownloaderDbContext> newDb) => _newDb = newDb;

    /// <summary>
    /// All lookups go through this key, so names that AudioRemoval.LockKey maps to the same value
    /// refer to the same row.
    /// </summary>
    public static string Key(string sessionName) => AudioRemoval.LockKey(sessionName);

    public bool IsArchived(string sessionName)
    {
        var key = Key(sessionName);
        using var db = _newDb();
        return db.SessionArchive.Any(a => a.SessionName == key);
    }

    public HashSet<string> Keys()
    {
        using var db = _newDb();
        // Returns the stored keys, so callers should look up Key(name) in it rather than a raw
        // name.
        return db.SessionArchive.Select(a => a.SessionName).ToHashSet(StringComparer.Ordinal);
    }

    public IReadOnlyList<SessionArchiveEntry> Entries()
    {
        using var db = _newDb();
        return db.SessionArchive.ToList();
    }

    public bool Archive(string directoryName, DateTimeOffset? at = null)
    {
        var key = Key(directoryName);
        using var db = _newDb();
        // Archiving a key that is already present returns false and keeps the existing row's
        // directory name and timestamp.
        if (db.SessionArchive.Any(a => a.SessionName == key)) return false;
        db.SessionArchive.Add(new SessionArchiveEntry
        {
            SessionName = key,
            DirectoryName = directoryName,
            ArchivedAt = at ?? DateTimeOffset.UtcNow,
        });
        db.SaveChanges();
        return true;
    }

    public bool Restore(string sessionName)
    {
        var key = Key(sessionName);
        using var db = _newDb();
        var row = db.SessionArchive.FirstOrDefault(a => a.SessionName == key);
        // Restoring a name that is not archived returns false and changes nothing.
        if (row is null) return false;
        db.SessionArchive.Remove(row);
        db.SaveChanges();
        return true;
    }
}

public sealed class SessionArchivedException : InvalidOperationException
{
    public const string Code = "session_archived";
    public SessionArchivedException(string sessionName) : base(I18n.ApiText.Pl("msg.api.session_archived"))
        => SessionName = sessionName;
    public string SessionName { get; }
}
