// ===========================================================================
// EvdaVo.HydraTION.Dashboard — LicenseKeyBody: body for submitting a
// licence key.
// ===========================================================================

namespace EvdaVo.HydraTION.Dashboard.Models;

/// <summary>
/// Key carries no format check here; null, empty or padded values pass through unchanged.
/// </summary>
internal sealed record LicenseKeyBody(string Key);
