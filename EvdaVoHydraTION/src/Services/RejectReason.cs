namespace EvdaVo.HydraTION.Services;

/// <summary>
/// Powód odrzucenia pliku.
/// </summary>
public enum RejectReason
{
    /// <summary>
    /// Manual covers rejection by the user, as opposed to the automatic checks above it.
    /// </summary>
    DurationMismatch,
    TitleMismatch,
    QualityRule,
    RejectPhrase,
    Manual,
}
