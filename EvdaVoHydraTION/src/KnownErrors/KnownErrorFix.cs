/*
 * Immutable record pairing a required text with an optional, nullable reference string.
 */
namespace EvdaVo.HydraTION.KnownErrors;

public sealed record KnownErrorFix(string Text, string? Ref);
