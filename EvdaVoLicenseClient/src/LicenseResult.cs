using EvdaVo.License.Core;

namespace EvdaVo.License.Client;

/// <summary>Wynik operacji licencyjnej.</summary>
public sealed record LicenseResult(LicenseOutcome Outcome, VerifiedVerdict? Verdict = null, TimeSpan? RetryAfter = null);
