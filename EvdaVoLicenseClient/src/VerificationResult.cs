namespace EvdaVo.License.Client;

/// <summary>
/// The outcome of checking an envelope, in the order of D1 (ADR-0002). Payload fields are
/// read only after the signature has been verified.
/// </summary>
public enum VerificationStage
{
    /// <summary>The payload or signature is not a valid base64url string.</summary>
    Envelope,

    /// <summary>No key in the set verifies the signature.</summary>
    Signature,

    /// <summary>The payload is not a valid verdict.</summary>
    Parse,

    /// <summary>The verdict breaks a policy rule (D4, D5 or C3).</summary>
    Policy,
}

/// <param name="Verdict">The accepted verdict; <c>null</c> when verification failed.</param>
/// <param name="FailedStage">Where the failure occurred; <c>null</c> when it succeeded.</param>
/// <param name="Reason">Diagnostics only — never a user-facing message (#18).</param>
public sealed record VerificationResult(VerifiedVerdict? Verdict, VerificationStage? FailedStage, string? Reason)
{
    /// <summary>Whether the envelope is accepted.</summary>
    public bool IsValid => Verdict is not null;

    /// <summary>Creates a failed result.</summary>
    public static VerificationResult Fail(VerificationStage stage, string reason)
        => new(null, stage, reason);
}
