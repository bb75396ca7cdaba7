/*
 * Immutable record holding an identifier, name, description and optional colour.
 */
namespace EvdaVo.HydraTION.Models;

public sealed record Definition(string Id, string Name, string Description, string? Color = null);
