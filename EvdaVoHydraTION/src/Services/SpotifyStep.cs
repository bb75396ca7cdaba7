/*
 * The step of a Spotify import that a request or a failure belongs to: the token call, reading
 * the playlist, reading its items, or anything else.
 */
namespace EvdaVo.HydraTION.Services;

public enum SpotifyStep
{
    Token,
    Playlist,
    PlaylistItems,
    Other,
}
