using EvdaVo.HydraTION.Models;

namespace EvdaVo.HydraTION.Models;

/// <summary>
/// Records compare by value, so two results with equal fields count as equal.
/// </summary>
public sealed record ProviderResult(string Status, string Error, long DurationMs, MetadataFragment Fragment);

/// <summary>
/// Strength, Energy, Rate and SetTime stay null unless given.
/// </summary>
public sealed record DjingStyleProfile(string Style, int? Strength = null, int? Energy = null, int? Rate = null, string? SetTime = null, bool IsDefault = false);
