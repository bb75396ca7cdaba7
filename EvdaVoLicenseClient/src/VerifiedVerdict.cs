using EvdaVo.License.Core;

namespace EvdaVo.License.Client;

/// <summary>
/// A verdict that has passed all checks. The payload fields have just been read from a
/// signature-verified <paramref name="Envelope"/>; the envelope itself is kept so the local
/// store can write back exactly what the server signed.
/// </summary>
public sealed record VerifiedVerdict(
    string Status,
    DateTimeOffset CheckedAt,
    DateTimeOffset ValidUntil,
    string Kid,
    VerdictEnvelope Envelope)
{
    /// <summary>
    /// Whether the licence works at checking time. The latch of last-known-good is applied
    /// later, in the local store (#19) — a verifier has no backup copy to speak of.
    /// </summary>
    public bool IsActive => Status == "active";
}
