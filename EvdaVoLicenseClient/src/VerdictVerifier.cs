using System.Buffers.Text;
using System.Security.Cryptography;
using EvdaVo.License.Core;

namespace EvdaVo.License.Client;

/// <summary>
/// Verifies a licence-server envelope against a set of trusted keys: signature first (D1),
/// then the policy of the server namespace kept beside the client copy (D4, D5, C3).
/// </summary>
public sealed class VerdictVerifier
{
    /// <summary>C3/D5: the server never issues a lease longer than this.</summary>
    public static readonly TimeSpan MaxLease = TimeSpan.FromDays(31);

    /// <summary>
    /// Takes the key set as given (#17) and imports every public key once. Rotation is the
    /// edition of that set: an envelope is accepted if it verifies against any key in it,
    /// and the key used is the one whose <see cref="TrustedKey.Kid"/> the verdict names.
    /// </summary>
    /// <param name="hostIsDebugBuild">
    /// Whether the host is a Debug build (see <see cref="HostBuild"/>) — default reads the
    /// assembly build, which is what <c>dotnet run</c> and a release publish each produce.
    /// Explicit wins, for tests that exercise both builds alike.
    /// </param>
    public VerdictVerifier(IEnumerable<TrustedKey> keySet, bool? hostIsDebugBuild = null)
    {
        // An explicit argument overrides the build check, so a test can run the release-build
        // refusal of development keys under either build.
        var debug = hostIsDebugBuild ?? HostBuild.IsDebug();
        _keys = [];
        foreach (var trusted in keySet)
        {
            // C8 at the boundary: development material may not be trusted in a release build,
            // whatever the build script was supposed to check (#27).
            if (!debug)
            {
                // Either mark is enough: a key is refused if its kid starts with "dev-" in any
                // letter case, or if its public key is one of the known development keys.
                var marked = trusted.Kid.StartsWith("dev-", StringComparison.OrdinalIgnoreCase)
                    || DevelopmentMaterial.IsDevelopmentPublicKey(trusted.PublicKeySpki);
                if (marked)
                    throw new ArgumentException(
                        $"Key '{trusted.Kid}' is development material and a Release build must not trust it.", nameof(keySet));
            }

            // A key with any alg other than "ES256" is kept with a null ECDSA instance, so Verify
            // skips it and it can never verify a signature.
            ECDsa? ecdsa = null;
            if (trusted.Alg == "ES256")
            {
                ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(trusted.PublicKeySpki, out _);

                // Verify() on a non-P-256 key takes a fallback that for a ~132-char P-384
                // signature has measured as unbounded work (#23). kid/alg matching in Verify is
                // not a substitute: it compares the payload's claim with our own list.
                if (!VerdictSignature.IsP256(ecdsa))
                    throw new ArgumentException($"Key '{trusted.Kid}' is not a P-256 key.", nameof(keySet));
            }
            // Each key is imported once here, not on every Verify call; set order is the order in
            // which Verify tries the keys.
            _keys.Add((trusted, ecdsa));
        }
    }

    private readonly List<(TrustedKey Key, ECDsa? Ecdsa)> _keys;

    /// <summary>
    /// Verifies an envelope against the key set and the device it is checked for.
    /// </summary>
    /// <param name="envelope">The received or freshly issued licence envelope.</param>
    /// <param name="expectedDeviceId">The current lowercase UUIDv4 device identity.</param>
    public VerificationResult Verify(VerdictEnvelope? envelope, string expectedDeviceId)
    {
        // A null payload or signature fails at the Envelope stage, the same as bad base64url,
        // before any signature work.
        if (envelope?.Payload is null || envelope.Sig is null
            || !TryDecode(envelope.Payload, out var payloadBytes)
            || !TryDecode(envelope.Sig, out var signature))
            return VerificationResult.Fail(VerificationStage.Envelope, "envelope is not base64url");

        // Every key in the set is tried; the signature is the check.
        TrustedKey? key = null;
        // The first key that verifies wins. Payload fields are not read before this, so a forged
        // kid cannot pick the key.
        foreach (var (candidate, ecdsa) in _keys)
            if (ecdsa is not null && VerdictSignature.VerifyEs256(ecdsa, payloadBytes, signature))
            {
                key = candidate;
                break;
            }

        if (key is null)
            return VerificationResult.Fail(VerificationStage.Signature, "no key in the set verifies the signature");

        // From here the payload is authentic.
        if (!VerdictPayload.TryParse(payloadBytes, out var verdict) || verdict is null)
            return VerificationResult.Fail(VerificationStage.Parse, "payload is not a valid verdict");

        // The kid and alg claimed in the payload must match the key that actually verified, so a
        // verdict signed by one key cannot name another.
        if (verdict.Kid != key.Kid || verdict.Alg != key.Alg)
            return VerificationResult.Fail(VerificationStage.Policy, "kid/alg differ from the key that verified the signature");

        if (verdict.V != 1)
            return VerificationResult.Fail(VerificationStage.Policy, "unknown verdict version");

        // An unknown status is a policy failure.
        if (!VerdictStatus.IsKnown(verdict.Status))
            return VerificationResult.Fail(VerificationStage.Policy, "unknown status");

        // This is an ordinal, case-sensitive comparison; the caller must pass the lowercase form
        // the server signs.
        if (verdict.DeviceId != expectedDeviceId)
            return VerificationResult.Fail(VerificationStage.Policy, "verdict is for another device");

        // D5: an active verdict ends after checked_at; any other ends exactly at it.
        if (!(verdict.Status == "active" ? verdict.ValidUntil > verdict.CheckedAt : verdict.ValidUntil == verdict.CheckedAt))
            return VerificationResult.Fail(VerificationStage.Policy, "valid_until does not match status (D5)");

        // C3/D5: the server never issues a lease longer than 31 days.
        if (verdict.ValidUntil - verdict.CheckedAt > MaxLease)
            return VerificationResult.Fail(VerificationStage.Policy, "lease longer than 31 days");

        // The original envelope is kept, not the parsed verdict, so the exact signed bytes can be
        // stored again.
        var client = new VerifiedVerdict(verdict.Status, verdict.CheckedAt, verdict.ValidUntil, verdict.Kid, envelope);
        return new VerificationResult(client, null, null);
    }

    private static bool TryDecode(string text, out byte[] bytes)
    {
        // On failure the out value is an empty array, never null.
        bytes = [];
        // Exact character bound, with no whitespace skipping. IsValid validates the exact
        // span under Base64Url rules — `=`, `+` and `/` are rejected — and reports how large
        // the buffer must be; we allocate that exactly and decode into it.
        // An oversized input is rejected before anything is allocated (#23).
        if (text.Length > 8192 || !Base64Url.IsValid(text.AsSpan(), out var length))
            return false;

        // An 8192-character input decodes to at most 6144 bytes, so this allocation is bounded.
        bytes = new byte[length];
        return Base64Url.TryDecodeFromChars(text.AsSpan(), bytes, out var written) && written == length;
    }
}
