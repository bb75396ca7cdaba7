/*
 * Names the one track a repeated download request searches again: its Spotify id, artist and
 * title, as the session lists them.
 */
namespace EvdaVo.HydraTION.Dashboard.DTO
{
    internal sealed record RedownloadTrack(string SpotifyId, string Artist, string Title = null);
}
