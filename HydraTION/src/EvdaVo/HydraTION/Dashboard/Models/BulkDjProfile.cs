// ===========================================================================
// EvdaVo.HydraTION.Dashboard — BulkDjProfile: body for applying one
// DJ style profile to many files.
// ===========================================================================

using EvdaVo.HydraTION.Models;

namespace EvdaVo.HydraTION.Dashboard.Models;

/// <summary>
/// One Profile applies to all listed files; nothing here rejects a null or empty Files list.
/// </summary>
internal sealed record BulkDjProfile(List<string> Files, DjingStyleProfile Profile);
