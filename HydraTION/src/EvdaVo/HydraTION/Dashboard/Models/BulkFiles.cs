// ===========================================================================
// EvdaVo.HydraTION.Dashboard — BulkFiles: body carrying a list of
// files.
// ===========================================================================

namespace EvdaVo.HydraTION.Dashboard.Models;

/// <summary>
/// Files may be null or empty on arrival; callers must handle both before iterating.
/// </summary>
internal sealed record BulkFiles(List<string> Files);
