/*
 * Walks each session folder directly under the quarantine root that holds an index.csv. Every
 * index row becomes a found or created track, its recorded peer file becomes a soulseek source,
 * and its sidecar becomes metadata fields and DJ style profiles. Each rejected candidate becomes a
 * dead source of the session's track with the same base name. Lookups search the context's unsaved
 * Local entities before the database. Changes are saved once per session, except tracks and
 * observations, which are saved at once so their generated Ids can be referenced.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;
namespace EvdaVo.HydraTION.Data;
/// <summary>
/// Imports a legacy file-based Quarantine tree into <see cref="DownloaderDbContext"/>, idempotently.
/// A download's identity is content-first: the SHA-256 of a file that is still on disk preserves
/// the fact independently of its URL; a track with no file falls back to its Spotify ID.
/// </summary>
public sealed class LegacyImportService
{
    /// <summary>
    /// Folder whose immediate subdirectories are treated as import sessions; nested folders below
    /// those are not scanned.
    /// </summary>
    private readonly string _quarantineRoot;

    public LegacyImportService(string quarantineRoot)
    {
        _quarantineRoot = quarantineRoot;
    }

    /// <summary>
    /// Returns counts in the order sessions, created, matched, sources, fields. sources counts
    /// every row that reached an upsert, including ones that found an existing source, so a rerun
    /// reports the same number without adding rows.
    /// </summary>
    public async Task<ImportSummary> ImportAllAsync(DownloaderDbContext db, CancellationToken ct = default)
    {
        var created = 0;
        var matched = 0;
        var sources = 0;
        var fields = 0;
        var sessions = 0;

        // A missing root yields an all-zero summary instead of letting EnumerateDirectories throw.
        if (!Directory.Exists(_quarantineRoot))
        {
            return new ImportSummary(0, 0, 0, 0, 0);
        }

        foreach (var sessionDir in Directory.EnumerateDirectories(_quarantineRoot))
        {
            ct.ThrowIfCancellationRequested();
            var indexPath = Path.Combine(sessionDir, "index.csv");
            // Folders without an index are skipped and not counted as sessions.
            if (!File.Exists(indexPath))
            {
                continue;
            }

            sessions++;
            var records = new DownloadIndexService(indexPath).ReadRecords();
            // Maps each row's base name to its track so rejected candidates below can find it;
            // case-insensitive, and a later row with the same base name replaces the earlier
            // entry.
            var byBaseName = new Dictionary<string, Track>(StringComparer.OrdinalIgnoreCase);

            foreach (var record in records)
            {
                var baseName = record.TrackBaseName;
                var (track, isNew) = await FindOrCreateTrackAsync(db, sessionDir, record, ct);
                byBaseName[baseName] = track;

                if (isNew)
                {
                    created++;
                }
                else
                {
                    matched++;
                }

                // A row with both a recorded peer and a recorded file becomes a source.
                if (record.SourceUsername.Length > 0 && record.SourceFilename.Length > 0)
                {
                    // The source counts as a success only when the row's status is exactly
                    // "Downloaded"; any other status is stored as a failed attempt.
                    await UpsertSourceAsync(
                        db,
                        track.Id,
                        record.SourceUsername,
                        record.SourceFilename,
                        record.Status == "Downloaded",
                        record.DownloadedAtUtc,
                        ct);
                    sources++;
                }

                // The sidecar is looked up by base name within the session folder; a null result
                // means no metadata or profiles are imported for this row.
                var sidecarPath = TrackMetadata.SidecarPath(sessionDir, baseName);
                var sidecar = TrackMetadata.Read(sidecarPath);
                if (sidecar is not null)
                {
                    fields += await ImportMetadataAsync(db, track.Id, sidecar, ct);
                    await ImportDjStyleProfilesAsync(db, track.Id, sidecar, ct);
                }
            }

            // Rejected candidates are dead sources of the track this session attached to,
            // never tracks in their own right.
            foreach (var rejected in new RejectedSourcesStore(sessionDir).ReadAll())
            {
                if (byBaseName.TryGetValue(rejected.TrackBaseName, out var track))
                {
                    await UpsertDeadSourceAsync(db, track.Id, rejected, ct);
                    sources++;
                }
            }

            // Persists this session's sources, metadata fields and profiles; they stay pending
            // until here, which is why every lookup also searches the Local cache to avoid adding
            // duplicates.
            await db.SaveChangesAsync(ct);
        }

        return new ImportSummary(sessions, created, matched, sources, fields);
    }

    /// <summary>
    /// Matches by content hash, then by the ID, then, only when both are absent, by title, artist
    /// and duration, creating a track when all miss. A matched track gains the hash if it had none
    /// and moves from candidate to accepted on a downloaded row.
    /// </summary>
    private static async Task<(Track Track, bool IsNew)> FindOrCreateTrackAsync(
        DownloaderDbContext db,
        string sessionDir,
        DownloadRecord record,
        CancellationToken ct)
    {
        // Takes the text after the last '/', e.g. a/track/abc gives abc; an empty URL or a
        // trailing slash gives an empty string, which is treated below as no ID.
        var spotifyId = record.SpotifyUrl.Split('/').LastOrDefault();

        // Only downloaded rows whose file still exists are hashed, so a moved or deleted file
        // falls back to the ID.
        var contentHash = (record.Status == "Downloaded" && File.Exists(record.FilePath))
            ? await HashFileAsync(record.FilePath, ct)
            : null;

        Track? existing = null;

        if (contentHash is not null)
        {
            // Local compares with SequenceEqual because == on in-memory arrays compares
            // references, while the database query's == compares the stored bytes.
            existing = db.Tracks.Local.FirstOrDefault(
                t => t.ContentHash is not null && t.ContentHash.SequenceEqual(contentHash))
                ?? await db.Tracks.FirstOrDefaultAsync(
                    t => t.ContentHash != null && t.ContentHash == contentHash,
                    ct);
        }

        existing ??= string.IsNullOrEmpty(spotifyId)
            ? null
            : db.Tracks.Local.FirstOrDefault(t => t.SpotifyId == spotifyId)
              ?? await db.Tracks.FirstOrDefaultAsync(t => t.SpotifyId == spotifyId, ct);

        // A row with neither a hashed file nor an ID falls back to title, artist and duration, so a
        // later run matches the track an earlier run created for it.
        if (existing is null && contentHash is null && string.IsNullOrEmpty(spotifyId))
        {
            // The cast truncates, e.g. 205567.8 ms gives 205567, the same value stored when the
            // track was created.
            var durationMs = (int)record.Duration.TotalMilliseconds;
            existing = db.Tracks.Local.FirstOrDefault(
                t => t.SpotifyId == null && t.Title == record.Title && t.Artist == record.Artist
                    && t.DurationMs == durationMs)
                ?? await db.Tracks.FirstOrDefaultAsync(
                    t => t.SpotifyId == null && t.Title == record.Title && t.Artist == record.Artist
                        && t.DurationMs == durationMs,
                    ct);
        }

        if (existing is not null)
        {
            if (contentHash is not null && existing.ContentHash is null)
            {
                existing.ContentHash = contentHash;
            }

            // Only candidate tracks are promoted; any other state is left as it is.
            if (record.Status == "Downloaded" && existing.State == "candidate")
            {
                existing.State = "accepted";
            }

            return (existing, false);
        }

        var track = new Track
        {
            SpotifyId = string.IsNullOrEmpty(spotifyId) ? null : spotifyId,
            Title = record.Title,
            Artist = record.Artist,
            DurationMs = (int)record.Duration.TotalMilliseconds,
            ContentHash = contentHash,
            State = record.Status == "Downloaded" ? "accepted" : "candidate",
        };
        db.Tracks.Add(track);
        // Saved at once so the generated Id is available to the sources, fields and profiles that
        // reference it.
        await db.SaveChangesAsync(ct);
        return (track, true);
    }

    private static async Task UpsertSourceAsync(
        DownloaderDbContext db,
        long trackId,
        string username,
        string filename,
        bool success,
        DateTimeOffset at,
        CancellationToken ct)
    {
        // The locator is the JSON object of peer and file name, e.g.
        // {"username":"u","filename":"f"}; identical text identifies the same source of a track.
        var locator = System.Text.Json.JsonSerializer.Serialize(new { username, filename });
        var existing = db.TrackSources.Local.FirstOrDefault(
            s => s.TrackId == trackId && s.Kind == "soulseek" && s.Locator == locator)
            ?? await db.TrackSources.FirstOrDefaultAsync(
                s => s.TrackId == trackId && s.Kind == "soulseek" && s.Locator == locator,
                ct);
        // An existing source is left unchanged, so rerunning an import neither adds an attempt nor
        // alters its outcome.
        if (existing is null)
        {
            db.TrackSources.Add(new TrackSource
            {
                TrackId = trackId,
                Kind = "soulseek",
                Locator = locator,
                Attempts = 1,
                Successes = success ? 1 : 0,
                LastAttemptAt = at,
                LastSuccessAt = success ? at : null,
                LastOutcome = success ? "Downloaded" : "NotFound",
                State = success ? "materialized" : "candidate",
            });
        }
    }

    private static async Task UpsertDeadSourceAsync(
        DownloaderDbContext db,
        long trackId,
        RejectedSource rejected,
        CancellationToken ct)
    {
        var locator = System.Text.Json.JsonSerializer.Serialize(
            new { username = rejected.Username, filename = rejected.Filename });
        var existing = db.TrackSources.Local.FirstOrDefault(
            s => s.TrackId == trackId && s.Kind == "soulseek" && s.Locator == locator)
            ?? await db.TrackSources.FirstOrDefaultAsync(
                s => s.TrackId == trackId && s.Kind == "soulseek" && s.Locator == locator,
                ct);
        // An already known source, whatever its state or counters, is only marked dead.
        if (existing is not null)
        {
            existing.State = "dead";
            return;
        }

        // A newly seen rejected candidate is stored as one failed attempt with no success time.
        db.TrackSources.Add(new TrackSource
        {
            TrackId = trackId,
            Kind = "soulseek",
            Locator = locator,
            Attempts = 1,
            Successes = 0,
            LastAttemptAt = rejected.RejectedAtUtc,
            LastOutcome = "Rejected",
            State = "dead",
        });
    }

    /// <summary>
    /// Files the legacy sidecar's aggregated fields that the track doesn't have yet, each
    /// linked to an observation of the provider the sidecar records for it.
    /// </summary>
    private static async Task<int> ImportMetadataAsync(
        DownloaderDbContext db, long trackId, TrackMetadata sidecar, CancellationToken ct)
    {
        // Each field becomes one string: lists are joined with commas and no spaces, numbers use
        // invariant culture so decimals always use '.', and empty lists or nulls give null and are
        // skipped.
        var aggregatedFields = new (string Name, string? Value)[]
        {
            ("genres", sidecar.Genres is { Count: > 0 } g ? string.Join(",", g) : null),
            ("styles", sidecar.Styles is { Count: > 0 } s ? string.Join(",", s) : null),
            ("bpm", sidecar.Bpm?.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            ("key", sidecar.Key),
            ("label", sidecar.Label),
            ("catalogNumber", sidecar.CatalogNumber),
            ("year", sidecar.Year?.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            ("album", sidecar.Album),
            ("country", sidecar.Country),
        };

        var missing = new List<(string Name, string Value)>();
        foreach (var (name, value) in aggregatedFields)
        {
            if (string.IsNullOrEmpty(value))
            {
                continue;
            }

            // A field the track already has, from any origin, is never overwritten.
            var existing = db.TrackMetadataFields.Local.FirstOrDefault(
                f => f.TrackId == trackId && f.Field == name)
                ?? await db.TrackMetadataFields.FirstOrDefaultAsync(
                    f => f.TrackId == trackId && f.Field == name,
                    ct);
            if (existing is null)
            {
                missing.Add((name, value));
            }
        }

        // With nothing to add, no observations are created either.
        if (missing.Count == 0)
        {
            return 0;
        }

        // One observation per distinct provider that supplies a still-missing field,
        // carrying the provider's recorded result.
        var providers = missing
            .Select(m => sidecar.Sources.GetValueOrDefault(m.Name))
            .Where(p => p is not null and not "manual")
            .Distinct();
        var observationIdByProvider = new Dictionary<string, long>();
        foreach (var provider in providers)
        {
            // The payload is the provider's recorded result as JSON, or an empty object when the
            // sidecar has no entry for that provider.
            var payload = sidecar.Providers.TryGetValue(provider!, out var recorded)
                ? System.Text.Json.JsonSerializer.Serialize(recorded)
                : "{}";
            var observation = new MetadataObservation
            {
                TrackId = trackId,
                Provider = provider!,
                Payload = payload,
                ObservedAt = sidecar.FetchedAtUtc,
            };
            db.MetadataObservations.Add(observation);
            // Saved per observation so its generated Id can serve as the origin of the fields
            // below.
            await db.SaveChangesAsync(ct);
            observationIdByProvider[provider!] = observation.Id;
        }

        var added = 0;
        foreach (var (name, value) in missing)
        {
            var provider = sidecar.Sources.GetValueOrDefault(name);
            // Fields with no recorded provider still get kind provider but a null origin; manual
            // fields never get an origin.
            var originKind = provider == "manual"
                ? "manual"
                : "provider";
            long? originId = provider is not null && observationIdByProvider.TryGetValue(provider, out var obsId)
                ? obsId
                : null;

            db.TrackMetadataFields.Add(new TrackMetadataField
            {
                TrackId = trackId,
                Field = name,
                Value = value,
                OriginKind = originKind,
                OriginId = originId,
                ApprovedAt = sidecar.FetchedAtUtc,
            });
            added++;
        }

        return added;
    }

    /// <summary>
    /// Files the sidecar's DJing Style Profiles that the track doesn't have yet.
    /// </summary>
    private static async Task ImportDjStyleProfilesAsync(
        DownloaderDbContext db, long trackId, TrackMetadata sidecar, CancellationToken ct)
    {
        // A null profile list is treated as empty. Profiles are keyed by style per track, and an
        // existing one keeps its values.
        foreach (var profile in sidecar.DjingStyleProfiles ?? Array.Empty<DjingStyleProfile>())
        {
            var existing = db.TrackDjStyleProfiles.Local.FirstOrDefault(
                p => p.TrackId == trackId && p.Style == profile.Style)
                ?? await db.TrackDjStyleProfiles.FirstOrDefaultAsync(
                    p => p.TrackId == trackId && p.Style == profile.Style,
                    ct);

            if (existing is null)
            {
                db.TrackDjStyleProfiles.Add(new TrackDjStyleProfile
                {
                    TrackId = trackId,
                    Style = profile.Style,
                    Strength = profile.Strength,
                    Energy = profile.Energy,
                    Rate = profile.Rate,
                    SetTime = profile.SetTime,
                    IsDefault = profile.IsDefault,
                });
            }
        }
    }

    /// <summary>
    /// Reads the whole file to produce the 32-byte SHA-256 digest stored as the track's content
    /// hash.
    /// </summary>
    private static async Task<byte[]> HashFileAsync(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        return await SHA256.HashDataAsync(stream, ct);
    }
}
