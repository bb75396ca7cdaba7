/*
 * Records which peer files were rejected for a track and keeps them in a rejected.json file inside
 * a session directory. Every operation rereads the whole file. Add and Remove change that list in
 * memory and rewrite it whole through Save, so the file on disk is the only shared state. Records
 * match on the track base name without regard to case, plus the exact user and remote path.
 */
namespace EvdaVo.HydraTION.Services;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

/// <summary>
/// A candidate marked as wrong for a track, so that it is not offered again.
/// </summary>
/// <param name="TrackBaseName">Track basename – key for matching candidates (without extension).</param>
/// <param name="Username">The peer who served the wrong version.</param>
/// <param name="Filename">Remote path of the specific file to avoid.</param>
/// <param name="RejectedAtUtc">Moment of rejection (UTC).</param>
/// <param name="Reason">
/// Why the candidate was not acceptable – <c>null</c> for an explicit rejection by the user.
/// It is optional (<c>= null</c>), so existing call sites and already saved
/// <c>rejected.json</c> files work without any change.
/// </param>
public sealed record RejectedSource(
    string TrackBaseName,
    string Username,
    string Filename,
    DateTimeOffset RejectedAtUtc,
    RejectReason? Reason = null)
{
    /// <summary>Filename‑only basename of the remote path, whatever its separators.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string RemoteBaseName => RemoteBaseNameOf(Filename);

    /// <summary>
    /// Reduces a raw Soulseek path to its basename, splitting on both <c>\</c> and <c>/</c>.
    /// </summary>
    public static string RemoteBaseNameOf(string remotePath) =>
        remotePath.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault()
        ?? remotePath;
}

/// <summary>
/// Permanent store of <see cref="RejectedSource"/> entries (<c>rejected.json</c>).
///
/// The file is not locked; every change rewrites the whole list.
/// </summary>
public sealed class RejectedSourcesStore
{
    /// <summary>File name in the store directory.</summary>
    public const string FileName = "rejected.json";

    /// <summary>
    /// Web defaults give camelCase property names when writing and case-insensitive property
    /// matching when reading; output is indented.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    /// <summary>
    /// Derived from the session directory in the constructor, which does no I/O.
    /// </summary>
    private readonly string _path;

    private readonly string _storeDir;

    public RejectedSourcesStore(string sessionDirectory)
    {
        _storeDir = sessionDirectory;
        _path = Path.Combine(_storeDir, FileName);
    }

    /// <summary>All records; missing or unparsable file → empty list.</summary>
    public List<RejectedSource> ReadAll()
    {
        // A missing file is not created here; it only reads as an empty list.
        if (!File.Exists(_path))
        {
            return new List<RejectedSource>();
        }

        try
        {
            var json = File.ReadAllText(_path);
            // A file holding JSON null deserializes to null, which also becomes an empty list;
            // only JsonException is caught.
            return JsonSerializer.Deserialize<List<RejectedSource>>(json, JsonOptions) ?? new List<RejectedSource>();
        }
        catch (JsonException)
        {
            return new List<RejectedSource>();
        }
    }

    /// <summary>
    /// Adds a record (idempotent: if a record with the same Track + User + Filename key
    /// already exists, it is not duplicated). Case insensitive match on <c>TrackBaseName</c>.
    /// </summary>
    public void Add(RejectedSource source)
    {
        var all = ReadAll();

        // The key ignores RejectedAtUtc and Reason, so rejecting the same file again with another
        // reason keeps the first record as it was.
        var exists = all.Any(r =>
            r.TrackBaseName.Equals(source.TrackBaseName, StringComparison.OrdinalIgnoreCase) &&
            r.Username == source.Username &&
            r.Filename == source.Filename);
        // A duplicate returns before Save, so the file is not rewritten.
        if (exists)
        {
            return;
        }

        all.Add(source);
        Save(all);
    }

    /// <summary>
    /// Removes the exact record of (track, user, file) – when the user revokes a
    /// rejection.
    /// </summary>
    public void Remove(string trackBaseName, string username, string filename)
    {
        var all = ReadAll();
        // Uses the same key rule as Add; for example, track Song matches a record stored as song
        // for the same user and path.
        var removed = all.RemoveAll(r =>
            r.TrackBaseName.Equals(trackBaseName, StringComparison.OrdinalIgnoreCase) &&
            r.Username == username &&
            r.Filename == filename);
        // When nothing matched, the file is left untouched.
        if (removed > 0)
        {
            Save(all);
        }
    }

    /// <summary>
    /// Rejected records for a given track (case-insensitive),
    /// so the caller can check them against candidate search results.
    /// </summary>
    public IReadOnlyList<RejectedSource> ForTrack(string trackBaseName)
        => ReadAll()
            .Where(r => r.TrackBaseName.Equals(trackBaseName, StringComparison.OrdinalIgnoreCase))
            .ToList();

    private void Save(List<RejectedSource> all)
    {
        // Creates the session directory on the first save, so the write below has a folder to go
        // into.
        Directory.CreateDirectory(_storeDir);
        File.WriteAllText(_path, JsonSerializer.Serialize(all, JsonOptions));
    }
}
