/*
 * Immutable result pairing a long TrackId with a Created flag.
 */
namespace EvdaVo.HydraTION.Manager;

public sealed record ManagerImportResult(long TrackId, bool Created);
