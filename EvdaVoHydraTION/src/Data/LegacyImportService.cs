/*
 * Walks each session folder under the quarantine root and reads its index.csv records, matching
 * each one to a track by content hash and then by catalog id, or creating a new track. For each
 * record it then records the peer source, the missing metadata fields with their provider
 * observations, and the DJ style profiles from the metadata sidecar. After that it marks the
 * session's rejected sources as dead. Tracks and observations are saved as they are created so
 * their generated ids can be used as keys. All other changes are saved once at the end of each
 * session.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Data;

public sealed record ImportSummary(
    int SessionsScanned,
    int TracksCreated,
    int TracksMatched,
    int SourcesUpserted,
    int MetadataFieldsImported);

/// <summary>
/// Imports the sessions found under the quarantine root (their index, metadata sidecars and
/// rejected sources) into the database.
/// </summary>
public sealed class LegacyImportService
{
    /// <summary>
    /// Folder whose immediate subdirectories are treated as sessions. It is read only by
    /// ImportAllAsync.
    /// </summary>
    private readonly string _quarantineRoot;

    public LegacyImportService(string quarantineRoot)
    {
        _quarantineRoot = quarantineRoot;
    }

    public async Task<ImportSummary> ImportAllAsync(DownloaderDbContext db, CancellationToken ct = default)
    {
        int created = 0;
        int matched = 0;
        int sources = 0;
        int fields = 0;
        int sessions = 0;

        // A missing root is not an error. It yields an all-zero summary.
        if (!Directory.Exists(_quarantineRoot))
        {
            return new ImportSummary(0, 0, 0, 0, 0);
        }

        foreach (string sessionDir in Directory.EnumerateDirectories(_quarantineRoot))
        {
            ct.ThrowIfCancellationRequested();
            // Folders without an index.csv are skipped and are not counted in SessionsScanned.
            string indexPath = Path.Combine(sessionDir, "index.csv");
            if (!File.Exists(indexPath))
            {
                continue;
            }

            sessions++;
            var records = new DownloadIndexService(indexPath).ReadRecords();
            // Keyed case-insensitively by base name. A later record with the same name replaces
            // the earlier track. The map lives for one session only, so rejected sources can only
            // reach tracks listed in their own session's index.
            var byBaseName = new Dictionary<string, Track>(StringComparer.OrdinalIgnoreCase);

            foreach (DownloadRecord record in records)
            {
                string baseName = record.TrackBaseName;
                (Track track, bool isNew) = await FindOrCreateTrackAsync(db, sessionDir, record, ct);
                byBaseName[baseName] = track;
                if (isNew)
                {
                    created++;
                }
                else
                {
                    matched++;
                }

                // Only records that name both a user and a file produce a source. The counter
                // grows on every call, even when the source row already existed and nothing was
                // added.
                if (record.SourceUsername.Length > 0 && record.SourceFilename.Length > 0)
                {
                    await UpsertSourceAsync(db, track.Id, record.SourceUsername, record.SourceFilename,
                        record.Status == "Downloaded", record.DownloadedAtUtc, ct);
                    sources++;
                }

                string sidecarPath = TrackMetadata.SidecarPath(sessionDir, baseName);
                TrackMetadata? sidecar = TrackMetadata.Read(sidecarPath);
                if (sidecar is not null)
                {
                    fields += await ImportMetadataAsync(db, track.Id, sidecar, ct);
                    await ImportDjStyleProfilesAsync(db, track.Id, sidecar, ct);
                }
            }

            // Rejected entries whose base name does not appear in this session's index are
            // silently ignored.
            foreach (RejectedSource rejected in new RejectedSourcesStore(sessionDir).ReadAll())
            {
                if (byBaseName.TryGetValue(rejected.TrackBaseName, out Track? track))
                {
                    await UpsertDeadSourceAsync(db, track.Id, rejected, ct);
                    sources++;
                }
            }

            // Sources, fields and profiles added during the session stay pending until this save.
            // Lookups earlier in the session find them through the Local checks.
            await db.SaveChangesAsync(ct);
        }

        return new ImportSummary(sessions, created, matched, sources, fields);
    }

    private static async Task<(Track Track, bool Created)> FindOrCreateTrackAsync(
        DownloaderDbContext db, string sessionDir, DownloadRecord record, CancellationToken ct)
    {
        // Takes the last path segment of the URL, so ".../track/abc" gives "abc". A URL ending in
        // '/' gives an empty string, which is treated as no id.
        string? spotifyId = record.SpotifyUrl.Split('/').LastOrDefault();
        // Hashing runs only for records marked "Downloaded" whose file still exists. Every other
        // record can only match by catalog id.
        byte[]? contentHash = record.Status == "Downloaded" && File.Exists(record.FilePath)
            ? await HashFileAsync(record.FilePath, ct)
            : null;

        Track? existing = null;
        if (contentHash is not null)
        {
            // Local is checked first so that tracks from this run are found even before they are
            // saved. In memory, arrays must be compared byte by byte with SequenceEqual, because
            // == would compare references.
            existing = db.Tracks.Local.FirstOrDefault(t => t.ContentHash != null && t.ContentHash.AsSpan().SequenceEqual(contentHash))
                ?? await db.Tracks.FirstOrDefaultAsync(t => t.ContentHash != null && t.ContentHash == contentHash, ct);
        }

        // Hash takes priority. The catalog id is tried only when no hash is available or no track
        // matched it.
        if (existing is null && !string.IsNullOrEmpty(spotifyId))
        {
            existing = db.Tracks.Local.FirstOrDefault(t => t.SpotifyId == spotifyId)
                ?? await db.Tracks.FirstOrDefaultAsync(t => t.SpotifyId == spotifyId, ct);
        }

        if (existing is not null)
        {
            // An existing hash is never overwritten. A missing hash is filled in from this file.
            if (contentHash is not null && existing.ContentHash is null)
            {
                existing.ContentHash = contentHash;
            }
            // The state can only be promoted from candidate to accepted, never demoted.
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
        // Saved immediately so that track.Id is assigned before sources, fields and observations
        // refer to it.
        await db.SaveChangesAsync(ct);
        return (track, true);
    }

    private static async Task UpsertSourceAsync(
        DownloaderDbContext db, long trackId, string username, string filename, bool success,
        DateTimeOffset at, CancellationToken ct)
    {
        // The anonymous type fixes the property order, so the same user and path always give the
        // same JSON string. That makes plain string equality work as the lookup key.
        string locator = JsonSerializer.Serialize(new { user = username, path = filename });
        TrackSource? existing = db.TrackSources.Local.FirstOrDefault(s => s.TrackId == trackId && s.Kind == "soulseek" && s.Locator == locator)
            ?? await db.TrackSources.FirstOrDefaultAsync(s => s.TrackId == trackId && s.Kind == "soulseek" && s.Locator == locator, ct);

        // An existing source is left unchanged: its attempt counts and state are not updated.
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
        DownloaderDbContext db, long trackId, RejectedSource rejected, CancellationToken ct)
    {
        string locator = JsonSerializer.Serialize(new { user = rejected.Username, path = rejected.Filename });
        TrackSource? existing = db.TrackSources.Local.FirstOrDefault(s => s.TrackId == trackId && s.Kind == "soulseek" && s.Locator == locator)
            ?? await db.TrackSources.FirstOrDefaultAsync(s => s.TrackId == trackId && s.Kind == "soulseek" && s.Locator == locator, ct);

        // The source is forced to dead whatever its previous state was, including materialized.
        if (existing is not null)
        {
            existing.State = "dead";
            return;
        }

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

    private static async Task<int> ImportMetadataAsync(
        DownloaderDbContext db, long trackId, TrackMetadata sidecar, CancellationToken ct)
    {
        static string? JoinList(IReadOnlyList<string>? items) =>
            items is { Count: > 0 } ? string.Join(",", items) : null;

        (string Field, string? Value)[] candidates =
        [
            ("genres", JoinList(sidecar.Genres)),
            ("styles", JoinList(sidecar.Styles)),
            ("bpm", sidecar.Bpm?.ToString(CultureInfo.InvariantCulture)),
            ("key", sidecar.Key),
            ("label", sidecar.Label),
            ("catalogNumber", sidecar.CatalogNumber),
            ("year", sidecar.Year?.ToString(CultureInfo.InvariantCulture)),
            ("album", sidecar.Album),
            ("country", sidecar.Country),
        ];

        var missing = new List<(string Field, string Value)>();
        foreach ((string name, string? value) in candidates)
        {
            if (string.IsNullOrEmpty(value))
            {
                continue;
            }

            TrackMetadataField? existing = db.TrackMetadataFields.Local.FirstOrDefault(f => f.TrackId == trackId && f.Field == name)
                ?? await db.TrackMetadataFields.FirstOrDefaultAsync(f => f.TrackId == trackId && f.Field == name, ct);
            // Only fields the track does not yet have are imported. Existing values are never
            // overwritten.
            if (existing is null)
            {
                missing.Add((name, value));
            }
        }

        if (missing.Count == 0)
        {
            return 0;
        }

        // Collects one entry per distinct provider named for the missing fields, excluding manual
        // and unnamed sources, so each provider gets a single observation.
        List<string> providers = missing
            .Select(m => sidecar.Sources.GetValueOrDefault(m.Field))
            .Where(p => p != null && p != "manual")
            .Distinct()
            .ToList()!;

        var observationIdByProvider = new Dictionary<string, long>();
        foreach (string provider in providers)
        {
            // When the provider's raw result is absent from the sidecar, the observation payload
            // falls back to "{}".
            string payload = sidecar.Providers.TryGetValue(provider, out var result)
                ? JsonSerializer.Serialize(result)
                : "{}";
            var observation = new MetadataObservation
            {
                TrackId = trackId,
                Provider = provider,
                Payload = payload,
                ObservedAt = sidecar.FetchedAtUtc,
            };
            db.MetadataObservations.Add(observation);
            // Saved one at a time so that observation.Id exists before fields point at it. For
            // example, genres and bpm both sourced from one provider share a single observation
            // id.
            await db.SaveChangesAsync(ct);
            observationIdByProvider[provider] = observation.Id;
        }

        int imported = 0;
        foreach ((string field, string value) in missing)
        {
            string? provider = sidecar.Sources.GetValueOrDefault(field);
            db.TrackMetadataFields.Add(new TrackMetadataField
            {
                TrackId = trackId,
                Field = field,
                Value = value,
                OriginKind = provider == "manual" ? "manual" : "provider",
                OriginId = provider != null && observationIdByProvider.TryGetValue(provider, out long observationId) ? observationId : null,
                ApprovedAt = sidecar.FetchedAtUtc,
            });
            imported++;
        }

        return imported;
    }

    private static async Task ImportDjStyleProfilesAsync(
        DownloaderDbContext db, long trackId, TrackMetadata sidecar, CancellationToken ct)
    {
        // A null profile list is treated as empty. At most one profile per style is added, and
        // existing profiles are kept unchanged.
        foreach (DjingStyleProfile profile in sidecar.DjingStyleProfiles ?? Array.Empty<DjingStyleProfile>())
        {
            TrackDjStyleProfile? existing = db.TrackDjStyleProfiles.Local.FirstOrDefault(p => p.TrackId == trackId && p.Style == profile.Style)
                ?? await db.TrackDjStyleProfiles.FirstOrDefaultAsync(p => p.TrackId == trackId && p.Style == profile.Style, ct);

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
    /// Streams the whole file through SHA-256, giving a 32-byte hash that is used for the content
    /// match.
    /// </summary>
    private static async Task<byte[]> HashFileAsync(string path, CancellationToken ct)
    {
        await using FileStream stream = File.OpenRead(path);
        return await SHA256.HashDataAsync(stream, ct);
    }
}
