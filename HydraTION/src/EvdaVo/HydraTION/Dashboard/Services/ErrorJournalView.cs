/*
 * Groups error lists, worker states and settings into one immutable record; when callers omit
 * them, the peer-noise counters default to zero and popup windows to true.
 */
using EvdaVo.HydraTION;

namespace EvdaVo.HydraTION.Dashboard.Services;

public sealed record ErrorJournalView(
    IReadOnlyList<ErrorOccurrence> Pending,
    IReadOnlyList<ErrorOccurrence> Recent,
    IReadOnlyList<ServiceState> Services,
    string Environment,
    bool CanRestart,
    int DismissSilenceMinutes,
    long PeerNoiseTotal = 0,
    long PeerNoiseLastMinute = 0,
    bool PopupWindows = true);
