/*
 * The export copies a session owns, read from the export records. A record belongs to the session
 * its SourceSession names, and the artist and title of its track give the base name (as
 * DownloaderPaths names the files), compared by lock key. Only active records count; readyOnly
 * narrows them to copies ready for import. ReadyPaths lists where one track's ready copies lie.
 */
using EvdaVo.HydraTION.Data;

namespace EvdaVo.HydraTION.Services;

public sealed class ExportedCopies(AudioRemoval audio)
{
    public bool Contains(string sessionName, string trackBaseName, bool readyOnly)
        => Keys(sessionName, readyOnly).Contains(AudioRemoval.LockKey(trackBaseName));

    /// <summary>
    /// The lock keys of all active copies of the session, as a set the caller may change.
    /// </summary>
    public HashSet<string> OfSessionFiles(string sessionName) => Keys(sessionName, false);

    public HashSet<string> Keys(string sessionName, bool readyOnly)
        => Rows(sessionName, readyOnly).Select(r => r.Key).ToHashSet(StringComparer.Ordinal);

    public IReadOnlyList<string> ReadyPaths(string sessionName, string trackBaseName)
    {
        var key = AudioRemoval.LockKey(trackBaseName);
        return Rows(sessionName, true).Where(r => r.Key == key).Select(r => r.Location).ToList();
    }

    private List<(string Key, string Location)> Rows(string sessionName, bool readyOnly)
    {
        var session = AudioRemoval.LockKey(sessionName);
        var states = readyOnly ? new[] { ExportState.ReadyForImport } : ExportState.Active;
        using var db = audio.OpenDb();
        return (from r in db.ExportRecords
                join t in db.Tracks on r.TrackId equals t.Id
                where r.SourceSession != null && states.Contains(r.State)
                select new { r.SourceSession, r.Location, t.Artist, t.Title })
            .AsEnumerable()
            .Where(x => AudioRemoval.LockKey(x.SourceSession!) == session)
            .Select(x => (AudioRemoval.LockKey(DownloaderPaths.TrackBaseName(x.Artist ?? "", x.Title)), x.Location))
            .ToList();
    }
}
