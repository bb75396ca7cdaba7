/*
 * Test fixtures for the licence tests: an ephemeral P-256 signer made in memory per test (never
 * stored, never embedded, its kid marked "dev-"), a settable clock and a throw-away licence
 * directory under the temp folder.
 */
using System.Security.Cryptography;
using EvdaVo.License.Client;
using EvdaVo.License.Core;

namespace HydraTION.Tests.License;

internal sealed class EphemeralSigner : IDisposable
{
    public const string Kid = "dev-test";
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public TrustedKey Trusted => new(Kid, VerdictAlgorithm.Es256, _key.ExportSubjectPublicKeyInfo());

    /// <summary>A verifier trusting only this signer; debug host so the dev- kid is accepted.</summary>
    public VerdictVerifier Verifier() => new([Trusted], hostIsDebugBuild: true);

    public VerdictEnvelope Sign(string deviceId, DateTimeOffset checkedAt, TimeSpan lease,
        string status = VerdictStatus.Active, int v = 1, string kid = Kid) =>
        VerdictSignature.CreateEnvelope(_key, new VerdictPayload(
            v, VerdictAlgorithm.Es256, kid, status, checkedAt, checkedAt + lease, deviceId, [Entitlement.HydraTion]));

    public void Dispose() => _key.Dispose();
}

internal sealed class TestClock(DateTimeOffset now) : TimeProvider
{
    public DateTimeOffset Now { get; set; } = now;
    public override DateTimeOffset GetUtcNow() => Now;
}

internal sealed class TempLicenseDirectory : IDisposable
{
    public LicenseDirectory Directory { get; } =
        new(Path.Combine(Path.GetTempPath(), "lic-test-" + Guid.NewGuid().ToString("N")));

    public void Dispose()
    {
        if (System.IO.Directory.Exists(Directory.Root)) System.IO.Directory.Delete(Directory.Root, true);
    }
}
