/*
 * Lists the allowed text values for TrackSource.State, which starts at Candidate, and for
 * TrackMetadataField.OriginKind, which starts at Provider.
 */
namespace EvdaVo.HydraTION.Data;

/// <summary>
/// Dopuszczone wartości <see cref="TrackSource.State"/>. String z CHECK-iem w schemacie.
/// </summary>
public static class TrackSourceState
{
    public const string Materialized = "materialized";
    public const string Candidate = "candidate";
    public const string Stale = "stale";
    /// <summary>Źródło-atrapa: utwór bez znalezionego pliku.</summary>
    public const string Dead = "dead";

    /// <summary>
    /// All must contain every state constant, so a new state is added here as well.
    /// </summary>
    public static readonly string[] All = { Materialized, Candidate, Stale, Dead };
}

/// <summary>
/// Dopuszczone wartości <see cref="TrackMetadataField.OriginKind"/>.
/// </summary>
public static class MetadataOriginKind
{
    public const string Provider = "provider";
    public const string Analysis = "analysis";
    public const string Manual = "manual";

    /// <summary>
    /// The same rule holds here: every origin kind appears in All.
    /// </summary>
    public static readonly string[] All = { Provider, Analysis, Manual };
}
