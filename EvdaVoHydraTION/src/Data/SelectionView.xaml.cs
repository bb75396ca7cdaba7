/*
 * Defines a selection row: optional track Id, title, artist, Spotify ID.
 */
namespace EvdaVo.HydraTION.Data;

public record SelectionItem(long? TrackId, string Title, string Artist, string SpotifyId);
