/*
 * Immutable record holding a named style with optional numeric settings, a set time and a default
 * flag.
 */
using EvdaVo.HydraTION.Models;

namespace EvdaVo.HydraTION.Models;

public sealed record DjingStyleProfile(string Style, int? Strength = null, int? Energy = null, int? Rate = null, string? SetTime = null, bool IsDefault = false);
