using EvdaVo.License.Core;

namespace EvdaVo.License.Client;

/// <summary>
/// Tania odpowiedź o leasingu wyłącznie z lokalnych danych — plain bool, żadnej sieci.
/// </summary>
public sealed class LicenseGate : ILicenseGate
{
    /// <summary>Jak często zgłoszone maksimum trafia na dysk.</summary>
    public static readonly TimeSpan RatchetWriteInterval = TimeSpan.FromMinutes(10);

    public LicenseGate(LicenseStateStore store, RatchetStore ratchet,
        VerdictVerifier verifier, DeviceIdentity device, Enforcement enforcement,
        TimeProvider time, ObserveCounters? counters = null, bool? hostIsDebugBuild = null)
    {
        _store = store;
        _ratchet = ratchet;
        _verifier = verifier;
        _device = device;
        _time = time;
        // Off działa tylko w budowie debug — w innej budowie zamieniany na Observe.
        var debug = hostIsDebugBuild ?? HostBuild.IsDebug();
        // Repeats the rule of EnforcementSettings.Parse so a gate built directly with Off still
        // cannot disable checks outside debug.
        Mode = enforcement == Enforcement.Off && !debug ? Enforcement.Observe : enforcement;
        Counters = counters ?? new ObserveCounters();
    }

    /// <summary>Tryb egzekucji: <see cref="Enforcement.Off"/> = brak bramki.</summary>
    public Enforcement Mode { get; }

    /// <summary>Licznik „co by zablokowało".</summary>
    public ObserveCounters Counters { get; }

    /// <summary>
    /// Klasa Zmiana-stanu wymaga ważnego leasu (<see cref="LeaseIsValid"/>); pozostałe klasy przechodzą.
    /// Off: zawsze true niezależnie od stanu.
    /// Observe: zawsze true, a wynik trafia do licznika <see cref="Counters"/>.
    /// </summary>
    public bool Allow(OperationClass operation)
    {
        if (Mode == Enforcement.Off)
            return true;
        // Only ZmianaStanu consults the lease, so other classes cost no store read or signature
        // check.
        var right = operation != OperationClass.ZmianaStanu || LeaseIsValid();
        if (Mode == Enforcement.Observe)
        {
            // In Observe every class is counted, and would_block marks where Enforce would have
            // returned false.
            Counters.Count(operation, wouldBlock: !right);
            return true;
        }
        return right;
    }

    /// <summary>
    /// Ważny lease: werdykt podpisany i aktywny, niewygasły (validUntil), zegar niecofnięty (ratchet),
    /// instancja znana. Zapis ratchetu best-effort: awaria zapisu nie odbiera prawa.
    /// </summary>
    public bool LeaseIsValid()
    {
        var state = _store.Read();
        // Cheap local refusals come first, before device lookup and signature verification.
        if (state.ReactivationRequired || state.Verdict is null)
            return false;

        var instanceId = _device.TryGet();
        if (instanceId is null)
            return false;

        // Verification binds the verdict to this instance, so a verdict copied from another device
        // fails here.
        var verified = _verifier.Verify(state.Verdict, instanceId);
        if (!verified.IsValid || !verified.Verdict.IsActive)
            return false;

        var now = _time.GetUtcNow();
        var ratchet = _ratchet.Read();
        // The expiry check is exclusive: at exactly ValidUntil the lease is already invalid.
        if (now >= verified.Verdict.ValidUntil || ClockRatchet.IsRolledBack(ratchet, now))
            return false;

        // Disk writes are throttled: with the ratchet stored at 10:00 the next write happens only
        // after 10:10. Checks in between compare against the older stored value, which the
        // one-hour tolerance covers.
        if (ratchet is null || now > ratchet.Value + RatchetWriteInterval)
        {
            // Advance never lowers the stored value, so a clock moved back within the tolerance
            // cannot pull the ratchet down.
            try { _ratchet.Write(ClockRatchet.Advance(ratchet, now)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // best-effort: wykonane prawo leasu pozostaje
            }
        }
        return true;
    }

    private readonly LicenseStateStore _store;
    private readonly RatchetStore _ratchet;
    private readonly VerdictVerifier _verifier;
    private readonly DeviceIdentity _device;
    private readonly TimeProvider _time;
}
