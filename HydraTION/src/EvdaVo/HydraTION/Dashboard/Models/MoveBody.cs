// ===========================================================================
// EvdaVo.HydraTION.Dashboard — MoveBody: body for a queue move.
// ===========================================================================

namespace EvdaVo.HydraTION.Dashboard.Models;

/// <summary>
/// Position is a plain int, so any value, including negative, reaches whatever applies the move.
/// </summary>
internal sealed record MoveBody(int Position);
