/*
 * What one metadata provider returned for one track: a status, an error text, how long the call
 * took and the metadata fragment it produced.
 */
namespace EvdaVo.HydraTION.Models;

/// <summary>
/// Records compare by value, so two results with equal fields count as equal.
/// </summary>
public sealed record ProviderResult(string Status, string Error, long DurationMs, MetadataFragment Fragment);
