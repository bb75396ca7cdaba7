// ===========================================================================
// EvdaVo.HydraTION.Dashboard — BulkPatch: body for applying one
// metadata patch to many files.
// ===========================================================================

using EvdaVo.HydraTION.Models;

namespace EvdaVo.HydraTION.Dashboard.Models;

/// <summary>
/// The same Patch instance is shared by every entry in Files; Files may hold duplicates or be null.
/// </summary>
internal sealed record BulkPatch(List<string> Files, MetadataPatch Patch);
