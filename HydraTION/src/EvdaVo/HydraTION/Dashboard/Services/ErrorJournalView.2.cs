namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>
/// Aggregovaný pohled pro error journal page — vše, co page potřebuje vykreslit.
/// </summary>
public sealed record ErrorJournalView(
    IReadOnlyList<ErrorOccurrence> Pending,
    IReadOnlyList<ErrorOccurrence> Recent,
    IReadOnlyList<ServiceState> Services,
    string Environment,
    bool CanRestart,
    int DismissSilenceMinutes,
    long PeerNoiseTotal = 0,
    long PeerNoiseLastMinute = 0);
