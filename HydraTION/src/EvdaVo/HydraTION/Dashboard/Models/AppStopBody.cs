// ===========================================================================
// EvdaVo.HydraTION.Dashboard — AppStopBody: body for stopping or
// restarting the app.
// ===========================================================================

namespace EvdaVo.HydraTION.Dashboard.Models;

/// <summary>
/// Restart defaults to true, so an empty body restarts rather than stops the app.
/// </summary>
internal sealed record AppStopBody(bool Restart = true);
