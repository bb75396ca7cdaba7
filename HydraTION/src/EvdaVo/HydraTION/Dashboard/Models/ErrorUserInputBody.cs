// ===========================================================================
// EvdaVo.HydraTION.Dashboard — ErrorUserInputBody: body for a
// user-entered error report.
// ===========================================================================

namespace EvdaVo.HydraTION.Dashboard.Models;

/// <summary>
/// Kind and Description are free text from the user with no length or value limits here.
/// </summary>
internal sealed record ErrorUserInputBody(string Kind, string Description);
