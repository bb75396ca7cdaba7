// ===========================================================================
// EvdaVo.HydraTION.Dashboard — API request body records.
//
// One public type per file here. New API bodies go in their own file,
// not appended to this one.
// ===========================================================================

namespace EvdaVo.HydraTION.Dashboard.Models;

// ===========================================================================
// CosineDownloadBody — body for a download request.
// ===========================================================================
internal sealed record CosineDownloadBody(
    string Artist, string Title, string VideoUri, string SessionLabel,
    string? TrackId = null);
