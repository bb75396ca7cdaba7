/*
 * Verdict verification: a verdict signed by the trusted (ephemeral) key for this device verifies;
 * an unsigned, tampered, foreign-signed one, or one for another device, version or key id, or
 * breaking the lease rules, is refused at the stage that owns the rule. A release verifier refuses
 * development keys.
 */
using System.Buffers.Text;
using EvdaVo.License.Client;
using EvdaVo.License.Core;

namespace HydraTION.Tests.License;

/// <summary>
/// Signs one good verdict for a fixed device and derives each case from it. Some cases copy the
/// envelope with one field replaced; others sign again with one argument changed. Every case is
/// checked by the same signer's verifier. The test asserts which VerificationStage failed, where
/// null means valid and IsValid must agree. A second theory shows that a release-build verifier
/// refuses to be constructed with a dev- kid, in either case.
/// </summary>
public class VerdictVerifierTests
{
    /// <summary>
    /// The other-device case uses this id in lower case, so a verdict whose id differs only by case
    /// is refused at Policy.
    /// </summary>
    private const string Device = "DEVICE0000000000000000000A";
    private static readonly DateTimeOffset CheckedAt = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);
    private static readonly TimeSpan Lease = TimeSpan.FromDays(30);

    [Theory]
    [InlineData("valid", null)]
    [InlineData("no-signature", VerificationStage.Envelope)]
    [InlineData("not-base64url", VerificationStage.Envelope)]
    [InlineData("unsigned", VerificationStage.Signature)]
    [InlineData("tampered", VerificationStage.Signature)]
    [InlineData("foreign-signer", VerificationStage.Signature)]
    [InlineData("other-device", VerificationStage.Policy)]
    [InlineData("other-version", VerificationStage.Policy)]
    [InlineData("other-kid", VerificationStage.Policy)]
    [InlineData("lease-over-31-days", VerificationStage.Policy)]
    [InlineData("active-without-lease", VerificationStage.Policy)]
    public void Verify_refuses_at_the_owning_stage(string @case, VerificationStage? expected)
    {
        using var signer = new EphemeralSigner();
        // The foreign signer has its own key, which the verifier does not trust, so its
        // well-formed verdict fails at Signature.
        using var foreign = new EphemeralSigner();
        var good = signer.Sign(Device, CheckedAt, Lease);
        // A null signature, or one with characters outside base64url, fails at Envelope; an empty
        // signature gets past Envelope and fails at Signature.
        var envelope = @case switch
        {
            "valid" => good,
            "no-signature" => good with { Sig = null! },
            "not-base64url" => good with { Sig = good.Sig + "+/" },
            "unsigned" => good with { Sig = "" },
            "tampered" => good with { Payload = Flip(good.Payload) },
            "foreign-signer" => foreign.Sign(Device, CheckedAt, Lease),
            "other-device" => signer.Sign(Device.ToLowerInvariant(), CheckedAt, Lease),
            "other-version" => signer.Sign(Device, CheckedAt, Lease, v: 2),
            "other-kid" => signer.Sign(Device, CheckedAt, Lease, kid: "dev-other"),
            "lease-over-31-days" => signer.Sign(Device, CheckedAt, VerdictVerifier.MaxLease + TimeSpan.FromSeconds(1)),
            "active-without-lease" => signer.Sign(Device, CheckedAt, TimeSpan.Zero),
            _ => throw new ArgumentOutOfRangeException(nameof(@case)),
        };

        var result = signer.Verifier().Verify(envelope, Device);

        Assert.Equal(expected, result.FailedStage);
        Assert.Equal(expected is null, result.IsValid);
    }

    [Theory]
    [InlineData("dev-test")]
    [InlineData("DEV-test")]
    public void A_release_verifier_refuses_development_keys(string kid)
    {
        using var signer = new EphemeralSigner();
        // The constructor throws for the plain kid and for its upper-case variant, so the dev-
        // prefix check ignores case.
        Assert.Throws<ArgumentException>(() =>
            new VerdictVerifier([signer.Trusted with { Kid = kid }], hostIsDebugBuild: false));
    }

    private static string Flip(string payload)
    {
        // Flipping the low bit of the second-to-last byte keeps the payload valid base64url but
        // changes its bytes, so only the signature check can catch it.
        var bytes = Base64Url.DecodeFromChars(payload);
        bytes[^2] ^= 1;
        return Base64Url.EncodeToString(bytes);
    }
}
