namespace EvdaVo.HydraTION.Models;

/// <summary>
/// Rodzaje strukturalnych zdarzeń pobierania.
/// </summary>
public enum DownloadEventKind
{
    /// <summary>
    /// Log carries free-text events. The remaining kinds mark structured points in a session's
    /// lifecycle.
    /// </summary>
    Log,
    SessionStarted,
    TrackStarted,
    TrackQueued,
    TransferProgress,
    TrackFinished,
    Finished,
}

/// <summary>
/// Wartości wyniku zakończonego utworu — trzymamy je jako stałe, by wszystkie miejsca zgadzały się co do pisowni.
/// </summary>
public static class TrackOutcome
{
    /// <summary>
    /// These values are compared as strings, so changing the spelling breaks every place that
    /// matches on them.
    /// </summary>
    public const string Downloaded = "Downloaded";
    public const string NotFound = "NotFound";
    public const string Skipped = "Skipped";
}

/// <summary>Zakres ponownego pobierania.</summary>
public static class RedownloadScope
{
    /// <summary>
    /// These values are compared as strings, so the exact spelling is part of the contract.
    /// </summary>
    public const string Missing = "missing";
    public const string AllCandidates = "all-candidates";
}
