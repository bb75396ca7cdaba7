// ===========================================================================
// EvdaVo.HydraTION.Dashboard — BulkPrefix: body for applying one
// prefix to many files.
// ===========================================================================

namespace EvdaVo.HydraTION.Dashboard.Models;

/// <summary>
/// Prefix is a non-nullable string in code, yet JSON can still deliver null or empty.
/// </summary>
internal sealed record BulkPrefix(List<string> Files, string Prefix);
