using System.Runtime.CompilerServices;
using System.Text.Json;
using Soulseek;

namespace EvdaVo.HydraTION.Dashboard.Services
{
    /// <summary>
    ///     Beschreibt die Detailansicht einer Session inklusive Track-Tabelle.
    /// </summary>
    public sealed record SessionDetail(
        SessionSummary Summary,
        IReadOnlyList<SessionTrack> Tracks,
        string? PlaylistName,
        string? PlaylistUrl,
        bool TrashAvailable = false);
}
