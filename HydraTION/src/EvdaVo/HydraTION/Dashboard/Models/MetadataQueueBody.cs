// ===========================================================================
// EvdaVo.HydraTION.Dashboard — MetadataQueueBody: body for queueing
// metadata work on a set of files.
// ===========================================================================

namespace EvdaVo.HydraTION.Dashboard.Models;

/// <summary>
/// Files and Mode arrive unchecked; an omitted Files deserializes as null, not an empty list.
/// </summary>
internal sealed record MetadataQueueBody(List<string> Files, string Mode);
