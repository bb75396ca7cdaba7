/*
 * The dashboard's licence setup in a release build: with the enforcement setting absent, or set to
 * "off", the gate enforces and no mode warning is given.
 */
using EvdaVo.HydraTION.Dashboard.Licensing;
using EvdaVo.License.Client;
using HydraTION.Tests.License;

namespace HydraTION.Tests.Licensing;

public sealed class LicenseSetupTests : IDisposable
{
    private readonly TempLicenseDirectory _dir = new();

    public void Dispose() => _dir.Dispose();

    [Theory]
    [InlineData(null)]
    [InlineData("off")]
    public void A_release_build_enforces_by_default(string? setting)
    {
        var setup = LicenseSetup.Create(
            key => key == LicenseSetup.EnforcementKey ? setting : null, _dir.Directory, hostIsDebugBuild: false);

        Assert.Equal(Enforcement.Enforce, setup.Gate.Mode);
        Assert.Null(setup.ModeWarning);
    }
}
