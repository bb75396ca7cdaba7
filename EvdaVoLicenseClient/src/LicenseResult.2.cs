using EvdaVo.License.Core;

namespace EvdaVo.License.Client;

/// <summary>
/// Outcome plus the user-facing message. The two are decoupled (#18): protocol enums and backend
/// error codes stay stable while wording changes freely.
/// </summary>
/// <param name="Outcome">Technical result.</param>
/// <param name="Status">Client-derived status at the moment of the call.</param>
/// <param name="Message">User copy when one applies; <c>null</c> for silent outcomes.</param>
public sealed record LicenseResult(LicenseOutcome Outcome, LicenseStatus Status, string? Message);

