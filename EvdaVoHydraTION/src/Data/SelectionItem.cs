/*
 * Builds a selection entry from a playlist track, without a TrackId.
 */
using EvdaVo.HydraTION.Models;

namespace EvdaVo.HydraTION.Data;

/// <summary>
/// Wpis listy wybranych utworów; <see cref="FromPlaylistTrack"/> buduje go z utworu playlisty
/// (bez TrackId, czas trwania tylko gdy dodatni).
/// </summary>
public sealed record SelectionItem(long? TrackId, string Title, string Artist, string SpotifyId, int? DurationMs = null)
{
    /// <summary>
    /// Artists are joined with ", ". A duration of 3 min 30 s gives 210000, zero or negative gives
    /// null, and the cast truncates fractional milliseconds.
    /// </summary>
    public static SelectionItem FromPlaylistTrack(PlaylistTrack t) => new(null, t.Title, string.Join(", ", t.Artists),
        t.SpotifyId, t.Duration > TimeSpan.Zero ? (int)t.Duration.TotalMilliseconds : null);
}
