/*
 * Carries an edit of a track definition: the track's Spotify ID, current and new title and artist,
 * and an optional duration applied only when SetDuration is set.
 */
namespace EvdaVo.HydraTION.Web;

internal sealed record TrackDefinitionEdit(string SpotifyId, string Title, string Artist, string NewTitle, string NewArtist, double? DurationSeconds, bool SetDuration = false);
