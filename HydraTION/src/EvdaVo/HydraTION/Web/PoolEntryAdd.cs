/*
 * Carries a new pool entry's title, artist and optional duration.
 */
namespace EvdaVo.HydraTION.Web;

internal sealed record PoolEntryAdd(string Title, string Artist, double? DurationSeconds);
