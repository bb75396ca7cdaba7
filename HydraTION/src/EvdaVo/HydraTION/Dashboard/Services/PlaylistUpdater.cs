/*
 * Resolves a session by its exact name and requires both a playlist link and stored Spotify
 * credentials. It then fetches the playlist's tracks and hands them to the catalog, which re-plans
 * the pool. Each missing precondition throws a localized domain error before any network call.
 * When a ServiceHealth is supplied, the fetch runs under its tracking; otherwise it runs directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.I18n;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>
/// Rechecks a session's Spotify playlist on demand: fetch the current track list, then re-plan
/// the existing pool against it (<see cref="SessionCatalog.ApplyPlaylist"/>), returning the
/// change counts.
/// </summary>
public sealed class PlaylistUpdater
{
    private readonly SessionCatalog catalog;
    private readonly CredentialsStore credentials;
    private readonly SpotifyDiagnostics? spotifyDiagnostics;
    private readonly ServiceHealth? health;

    public PlaylistUpdater(SessionCatalog catalog, CredentialsStore credentials,
        SpotifyDiagnostics? spotifyDiagnostics = null, ServiceHealth? health = null)
    {
        this.catalog = catalog;
        this.credentials = credentials;
        this.spotifyDiagnostics = spotifyDiagnostics;
        this.health = health;
    }

    public async Task<PlaylistUpdateResult> UpdateAsync(string sessionName, CancellationToken ct)
    {
        // The name match is exact and ordinal. A missing session throws FileNotFoundException.
        var session = catalog.ListSessions(false).FirstOrDefault(s => s.Name == sessionName)
            ?? throw DomainError.Of<System.IO.FileNotFoundException>(m => new(m), "msg.err.session_missing_unnamed");
        if (session.PlaylistUrl is null)
            throw DomainError.Of<InvalidOperationException>(m => new(m), "msg.err.session_no_playlist_link");

        var (clientId, clientSecret) = credentials.SpotifyCredentials
            ?? throw DomainError.Of<InvalidOperationException>(m => new(m), "msg.err.spotify_missing_for_playlist");
        spotifyDiagnostics?.LogCredentials("store", clientId, clientSecret);

        // A local function, so the tracked path and the direct path run the same fetch. Each call
        // creates a new Spotify client.
        async Task<List<PlaylistTrack>> FetchAsync() =>
            await (await SpotifyPlaylistService.CreateAsync(clientId, clientSecret, ct, spotifyDiagnostics)).GetTracksAsync(session.PlaylistUrl, ct);
        var tracks = health is null ? await FetchAsync() : await health.TrackSpotifyPlaylistAsync(FetchAsync);
        // The counts in the result come from the catalog re-plan, not from the fetch.
        return catalog.ApplyPlaylist(sessionName, tracks);
    }
}
