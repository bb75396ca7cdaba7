using Microsoft.EntityFrameworkCore;

namespace EvdaVo.HydraTION.Data;

// Warstwa persystencji - zapis faktow o utworach i ich zrodlach do DownloaderDbContext.
public static class TrackPersistenceService
{
    // Pobranie po Spotify ID: zwraca istniejacy albo nowo utworzony Track, nie nadpisuje
    // danych istniejacego.
    public static async Task<Track> EnsureTrackAsync(DownloaderDbContext db, string? spotifyId, string title, string artist, int? durationMs,
        CancellationToken ct = default)
    {
        // Without a Spotify ID there is nothing to match on, so a new Track row is always created.
        Track? existing = spotifyId is null
            ? null
            : await db.Tracks.FirstOrDefaultAsync(t => t.SpotifyId == spotifyId, ct);
        if (existing is not null)
        {
            return existing;
        }
        Track track = new()
        {
            SpotifyId = spotifyId,
            Title = title,
            Artist = artist,
            DurationMs = durationMs,
        };
        db.Tracks.Add(track);
        try
        {
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException) when (spotifyId is not null)
        {
            // Wyscig z rownoczesnym wstawieniem tego samego utworu - odlaczamy nasz wiersz
            // i zwracamy ten, ktory juz jest w bazie.
            db.Entry(track).State = EntityState.Detached;
            // The winning row is read back; if none is found the failure was not a duplicate and
            // the original error is rethrown.
            existing = await db.Tracks.FirstOrDefaultAsync(t => t.SpotifyId == spotifyId, ct);
            if (existing is null)
            {
                // Rethrows the DbUpdateException caught above.
                throw;
            }
            track = existing;
        }
        return track;
    }

    public static async Task MarkExportedAsync(DownloaderDbContext db, string spotifyId,
        string title, string artist, DateTimeOffset exportedAtUtc, CancellationToken ct = default)
    {
        // EnsureTrackAsync keeps an existing track's title and artist; only the export time
        // changes.
        Track track = await EnsureTrackAsync(db, spotifyId, title, artist, durationMs: null, ct: ct);
        track.ExportedAt = exportedAtUtc;
        await db.SaveChangesAsync(ct);
    }

    public static async Task MarkExportedToManagerAsync(DownloaderDbContext db, string spotifyId,
        string title, string artist, string? managerTrackId, DateTimeOffset exportedAtUtc,
        CancellationToken ct = default)
    {
        Track track = await EnsureTrackAsync(db, spotifyId, title, artist, durationMs: null, ct: ct);
        // A null managerTrackId clears any stored id.
        track.ManagerTrackId = managerTrackId;
        track.ExportedAt = exportedAtUtc;
        await db.SaveChangesAsync(ct);
    }

    // Przypisanie hashu po udanym pobraniu; istniejacy hash nie jest nadpisywany.
    public static async Task SetContentHashAsync(DownloaderDbContext db, long trackId, byte[] contentHash,
        CancellationToken ct = default)
    {
        Track? track = await db.Tracks.FindAsync([trackId], ct);
        // An unknown track or one already hashed is left untouched; no error is raised.
        if (track is null || track.ContentHash is not null)
        {
            return;
        }
        track.ContentHash = contentHash;
        try
        {
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException)
        {
            // Zapis sie nie udal - wycofanie zmiany hashu w sledzonym wierszu.
            db.Entry(track).State = EntityState.Unchanged;
            // Clearing the value keeps the in-memory entity matching the database, so a later
            // SaveChanges does not retry the failed hash.
            track.ContentHash = null;
        }
    }

    // Dodanie albo ponowne uzycie wariantu: istniejacy wiersz (ten sam utwor, rodzaj i
    // lokator) jest zwracany zamiast tworzenia nowego.
    public static async Task<TrackSource> EnsureSourceAsync(DownloaderDbContext db, long trackId, string kind, string locatorJson, CancellationToken ct = default)
    {
        // Matching compares the locator JSON as an exact string, so the same locator written
        // differently makes a second row.
        TrackSource? existing = await db.TrackSources
            .FirstOrDefaultAsync(s => s.TrackId == trackId && s.Kind == kind && s.Locator == locatorJson, ct);
        if (existing is not null)
        {
            return existing;
        }
        TrackSource source = new()
        {
            TrackId = trackId,
            Kind = kind,
            Locator = locatorJson,
        };
        db.TrackSources.Add(source);
        await db.SaveChangesAsync(ct);
        return source;
    }
}
