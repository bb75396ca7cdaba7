/*
 * The clock ratchet and the gate: rollback tolerance and a ratchet that never goes down; per
 * operation class, Enforce blocks only the state-changing class and only without a valid lease,
 * Observe never blocks but counts what Enforce would block; a lease ends exactly at valid_until,
 * and a clock rolled back past the ratchet or a non-active verdict invalidates it. Off is out of
 * reach outside a debug build.
 */
using EvdaVo.License.Client;
using EvdaVo.License.Core;

namespace HydraTION.Tests.License;

/// <summary>
/// Tests the static ClockRatchet helpers directly, then builds LicenseGate instances over a state
/// store and a ratchet store in a per-test directory, the EphemeralSigner's verifier and a
/// TestClock set one day after T0. Store writes a signed verdict and a refresh token. Device reads
/// the device id from the same directory, or creates it there. A lease therefore matches only when
/// the verdict is signed for that id. Each gate is built as a release host, while the verifier it
/// gets accepts the signer's dev- kid.
/// </summary>
public sealed class LicenseGateTests : IDisposable
{
    /// <summary>
    /// With the clock at T0 plus one day, a lease signed at T0 for 30 days is well inside its life
    /// unless a test moves the clock.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);
    private static readonly TimeSpan Lease = TimeSpan.FromDays(30);

    private readonly TempLicenseDirectory _dir = new();
    private readonly EphemeralSigner _signer = new();
    private readonly TestClock _clock = new(T0.AddDays(1));

    public void Dispose()
    {
        _signer.Dispose();
        _dir.Dispose();
    }

    [Theory]
    [InlineData(-60, false)]
    [InlineData(-61, true)]
    [InlineData(30, false)]
    public void Rollback_is_more_than_one_hour_behind_the_ratchet(int minutes, bool rolledBack)
    {
        // A missing ratchet never counts as a rollback.
        Assert.False(ClockRatchet.IsRolledBack(null, T0));
        // The tolerance is one hour: 60 minutes behind the ratchet passes, 61 minutes is a
        // rollback, and a clock ahead is never one.
        Assert.Equal(rolledBack, ClockRatchet.IsRolledBack(T0, T0.AddMinutes(minutes)));
    }

    [Fact]
    public void The_ratchet_never_goes_down()
    {
        // Advance keeps the later of the two times, so a clock two hours behind leaves the ratchet
        // at T0.
        Assert.Equal(T0, ClockRatchet.Advance(T0, T0.AddHours(-2)));
        Assert.Equal(T0.AddHours(2), ClockRatchet.Advance(T0, T0.AddHours(2)));
    }

    [Theory]
    [InlineData(Enforcement.Enforce, false)]
    [InlineData(Enforcement.Enforce, true)]
    [InlineData(Enforcement.Observe, false)]
    [InlineData(Enforcement.Observe, true)]
    public void Only_state_change_needs_a_lease_and_only_Enforce_blocks(Enforcement mode, bool leased)
    {
        // Device() here creates the identity before the gate reads it, so the stored verdict is
        // for this device.
        if (leased) Store(_signer.Sign(Device(), T0, Lease));
        var gate = Gate(mode);

        foreach (var op in Enum.GetValues<OperationClass>())
        {
            // This is the expected answer under Enforce: only ZmianaStanu without a lease is
            // refused. Under Observe every class is allowed.
            var right = leased || op != OperationClass.ZmianaStanu;
            Assert.Equal(mode == Enforcement.Observe || right, gate.Allow(op));
            // Each class is asked once, so the first count is 1; the second counts what Enforce
            // would refuse, for example (1, 1) for ZmianaStanu without a lease.
            if (mode == Enforcement.Observe) Assert.Equal((1L, right ? 0L : 1L), gate.Counters.Get(op));
        }
    }

    [Theory]
    [InlineData(-1, true)]
    [InlineData(0, false)]
    [InlineData(1, false)]
    public void A_lease_ends_exactly_at_valid_until(int seconds, bool valid)
    {
        Store(_signer.Sign(Device(), T0, Lease));
        // The lease runs from T0 to T0 + 30 days. One second before that it is valid; at that
        // instant or after it, it is not, so the end is exclusive.
        _clock.Now = T0 + Lease + TimeSpan.FromSeconds(seconds);
        Assert.Equal(valid, Gate(Enforcement.Enforce).LeaseIsValid());
    }

    [Theory]
    [InlineData(VerdictStatus.Expired)]
    [InlineData(VerdictStatus.Revoked)]
    public void A_verdict_that_is_not_active_grants_nothing(string status)
    {
        // A zero lease with a non-active status isolates the status rule from the lease length.
        Store(_signer.Sign(Device(), T0, TimeSpan.Zero, status));
        Assert.False(Gate(Enforcement.Enforce).Allow(OperationClass.ZmianaStanu));
    }

    [Fact]
    public void A_verdict_for_another_device_grants_nothing()
    {
        // The verdict is for a new random id, and Device() then creates this directory's own,
        // different id.
        Store(_signer.Sign(CrockfordId.New(), T0, Lease));
        Device();
        Assert.False(Gate(Enforcement.Enforce).LeaseIsValid());
    }

    [Fact]
    public void A_clock_rolled_back_past_the_ratchet_invalidates_the_lease()
    {
        Store(_signer.Sign(Device(), T0, Lease));
        // A ratchet two hours ahead of the clock is past the one-hour tolerance.
        new RatchetStore(_dir.Directory).Write(_clock.Now.AddHours(2));
        Assert.False(Gate(Enforcement.Enforce).LeaseIsValid());
    }

    [Fact]
    public void A_valid_lease_advances_the_ratchet_to_now()
    {
        Store(_signer.Sign(Device(), T0, Lease));
        // The ratchet starts at T0, one day behind the clock; the valid check moves it to the
        // clock's time.
        new RatchetStore(_dir.Directory).Write(T0);
        Assert.True(Gate(Enforcement.Enforce).LeaseIsValid());
        Assert.Equal(_clock.Now, new RatchetStore(_dir.Directory).Read());
    }

    [Fact]
    public void Off_is_out_of_reach_in_a_release_build()
    {
        // In a release build "off" parses to Observe, and a gate given Off reports Observe as
        // well.
        Assert.Equal(Enforcement.Observe, EnforcementSettings.Parse("off", hostIsDebugBuild: false));
        Assert.Equal(Enforcement.Observe, Gate(Enforcement.Off).Mode);
    }

    private string Device() => new DeviceIdentity(_dir.Directory).GetOrCreate();

    private void Store(VerdictEnvelope verdict) =>
        new LicenseStateStore(_dir.Directory).Write(new LicenseState { Verdict = verdict, RefreshToken = "token" });

    private LicenseGate Gate(Enforcement mode) => new(
        new LicenseStateStore(_dir.Directory), new RatchetStore(_dir.Directory), _signer.Verifier(),
        new DeviceIdentity(_dir.Directory), mode, _clock, hostIsDebugBuild: false);
}
