/*
 * Immutable record bundling a session summary, its tracks, and nullable playlist name and URL.
 */
namespace EvdaVo.HydraTION.Dashboard.Services
{
    public sealed record SessionDetail(
        SessionSummary Summary,
        IReadOnlyList<SessionTrack> Tracks,
        string? PlaylistName,
        string? PlaylistUrl);
}
