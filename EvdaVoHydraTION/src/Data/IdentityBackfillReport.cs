namespace EvdaVo.HydraTION.Data;

/// <summary>
/// What the backfill did - in the output, because a silent copy would leave the next run no way
/// to distinguish a history already filled in from one that never had these columns.
/// </summary>
public sealed record IdentityBackfillReport(
    int Numbers,
    int Entries,
    int Rows,
    int SameDefinitionDifferentSpotifyId,
    int WithoutDuration,
    int NewBecauseAmbiguous,
    bool CounterUnreadable);
