/*
 * Finds or creates tracks and their sources through the caller's context, so that repeated or
 * concurrent runs leave one row per key. EnsureTrackAsync is the base that the export methods
 * build on. It looks a track up by SpotifyId and inserts it if absent. When the unique index
 * clashes, it detaches the failed insert and re-reads the row that won. Each SaveChangesAsync here
 * saves every pending change on the shared context, including changes the caller made earlier.
 */
using Microsoft.EntityFrameworkCore;

namespace EvdaVo.HydraTION.Data;

/// <summary>
/// Upsert Track + dodanie odpowiedniego <see cref="TrackSource"/>. Operacje uwzględniają
/// wyścig na poziomie bazy: po kolizji unikalnego indeksu re-read rekordu zwraca obiekt
/// zwycięzcy zamiast rzucać wyjątek.
/// </summary>
public static class TrackPersistenceService
{
    /// <summary>
    /// Sprawdza, czy istnieje Track po <see cref="Track.SpotifyId"/>. Jeśli nie —
    /// tworzy nowy. Kolejny przebieg nie powoduje duplikatów.
    ///
    /// Kolizja unikalnego indeksu oznacza Track dodany w międzyczasie przez inny proces.
    /// Po <c>DbUpdateException</c> czytamy ten wiersz i zwracamy go.
    /// </summary>
    public static async Task<Track> EnsureTrackAsync(
        DownloaderDbContext db,
        string? spotifyId,
        string title,
        string artist,
        int? durationMs,
        CancellationToken ct = default)
    {
        // A null spotifyId skips the lookup, so each such call inserts a new Track because there
        // is no key to match on.
        var existing = spotifyId is null
            ? null
            : await db.Tracks.FirstOrDefaultAsync(t => t.SpotifyId == spotifyId, ct);
        if (existing is not null)
            return existing;

        var track = new Track
        {
            SpotifyId = spotifyId,
            Title = title,
            Artist = artist,
            DurationMs = durationMs,
        };
        db.Tracks.Add(track);

        // The catch filter applies only when spotifyId is set. With a null id there is no key to
        // re-read by, so the exception propagates.
        try
        {
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException) when (spotifyId is not null)
        {
            // Wygrał ktoś inny między `FirstOrDefault` a `SaveChanges` (unikalny
            // indeks Tracks.SpotifyId). Czytamy zwycięzcę.

            // Odłączamy porzucony wiersz inserta, żeby nie próbować
            // zapisać go ponownie w tym samym kontekście.
            db.Entry(track).State = EntityState.Detached;

            // If the re-read finds no row, there is no winner to return, and the original
            // exception is rethrown unchanged.
            existing = await db.Tracks.FirstOrDefaultAsync(t => t.SpotifyId == spotifyId, ct);
            if (existing is null)
                throw;
            track = existing;
        }

        return track;
    }

    /// <summary>
    /// Oznacza Track jako wyeksportowany, idempotentnie (upsert po SpotifyId).
    /// </summary>
    public static async Task MarkExportedAsync(
        DownloaderDbContext db,
        string spotifyId,
        string title,
        string artist,
        DateTimeOffset exportedAtUtc,
        CancellationToken ct = default)
    {
        // Title and artist are used only when a new track is inserted. An existing track comes
        // back unchanged, so only ExportedAt is changed here.
        var track = await EnsureTrackAsync(db, spotifyId, title, artist, null, ct);
        track.ExportedAt = exportedAtUtc;
        // A new track costs two saves: the insert inside EnsureTrackAsync, then this update of
        // ExportedAt.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Oznacza Track jako wyeksportowany do menedżera utworów — zapisuje
    /// <see cref="Track.ManagerTrackId"/> i <see cref="Track.ExportedAt"/>. Idempotentnie
    /// (upsert po SpotifyId) — ponowny przebieg nadpisuje te same pola.
    /// </summary>
    public static async Task MarkExportedToManagerAsync(
        DownloaderDbContext db,
        string spotifyId,
        string title,
        string artist,
        string managerTrackId,
        DateTimeOffset exportedAtUtc,
        CancellationToken ct = default)
    {
        // The lookup and insert follow the same rules as MarkExportedAsync. Here two fields are
        // then overwritten on every call.
        var track = await EnsureTrackAsync(db, spotifyId, title, artist, null, ct);
        track.ManagerTrackId = managerTrackId;
        track.ExportedAt = exportedAtUtc;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Zapisuje <see cref="Track.ContentHash"/> — wyłącznie tam, gdzie jeszcze nie
    /// ustawiony (nie nadpisuje). Po kolizji na indeksie unikalnym zapis jest porzucany.
    /// </summary>
    public static async Task SetContentHashAsync(DownloaderDbContext db, long trackId, byte[] contentHash, CancellationToken ct = default)
    {
        var track = await db.Tracks.FindAsync(new object?[] { trackId }, ct);
        // An unknown id, or a hash that is already stored, returns without writing, so the first
        // hash recorded is kept.
        if (track is null || track.ContentHash is not null)
            return;

        track.ContentHash = contentHash;
        try
        {
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException)
        {
            // Unikalny indeks (ContentHash) - inny track ma identyczne audio. Track zostaje
            // z ContentHash == null; nie powtarzamy tego samego zapisu.
            db.Entry(track).State = EntityState.Unchanged;
            // Together with the state reset above, this leaves the in-memory Track without the
            // rejected hash, matching the database row.
            track.ContentHash = null;
        }
    }

    /// <summary>
    /// Upsert <see cref="TrackSource"/> po (<see cref="TrackSource.TrackId"/>, <see cref="TrackSource.Kind"/>,
    /// <see cref="TrackSource.Locator"/>). Wielokrotne wywołanie nie tworzy duplikatów w <c>TrackSources</c>.
    /// Dla istniejącego wiersza aktualizuje <c>FoundQuery</c>, jeśli podano inne.
    /// </summary>
    /// <param name="onWarning">Opcjonalny callback (Id wiersza, komunikat) wołany, gdy
    ///   aktualizacja FoundQuery się nie powiedzie.</param>
    public static async Task<TrackSource> EnsureSourceAsync(
        DownloaderDbContext db,
        long trackId,
        string kind,
        string locatorJson,
        string? foundQuery = null,
        CancellationToken ct = default,
        Action<long, string>? onWarning = null)
    {
        // Locator is compared as an exact string, so a locator written as different JSON text
        // counts as a different row.
        var source = await db.TrackSources.FirstOrDefaultAsync(
            s => s.TrackId == trackId && s.Kind == kind && s.Locator == locatorJson, ct);
        if (source is not null)
        {
            // A null foundQuery never clears a stored value. Only a different non-null value
            // triggers the update.
            if (foundQuery is not null && source.FoundQuery != foundQuery)
            {
                try
                {
                    // ExecuteUpdateAsync writes straight to the database and bypasses the change
                    // tracker, so the tracked entity still holds the old FoundQuery until it is
                    // synced below.
                    await db.TrackSources
                        .Where(s => s.Id == source.Id)
                        .ExecuteUpdateAsync(set => set.SetProperty(s => s.FoundQuery, foundQuery), ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Nieudana aktualizacja FoundQuery nie przerywa przebiegu (wiersz
                    // TrackSource i tak istnieje); incydent zgłaszamy przez callback.
                    onWarning?.Invoke(source.Id, ex.Message);
                    // After a failed update the returned source still carries its previous
                    // FoundQuery.
                    return source;
                }
                // Setting both the current and original values and clearing IsModified makes the
                // tracked entity match the database, so a later SaveChangesAsync does not send a
                // second update.
                var foundProp = db.Entry(source).Property(s => s.FoundQuery);
                foundProp.CurrentValue = foundQuery;
                foundProp.OriginalValue = foundQuery;
                foundProp.IsModified = false;
            }
            return source;
        }

        source = new TrackSource
        {
            TrackId = trackId,
            Kind = kind,
            Locator = locatorJson,
            FoundQuery = foundQuery,
        };
        db.TrackSources.Add(source);
        // Unlike EnsureTrackAsync, there is no catch here, so any DbUpdateException from this
        // insert reaches the caller.
        await db.SaveChangesAsync(ct);
        return source;
    }
}
