namespace EvdaVo.License.Client;

/// <summary>
/// How a host receives the licence verdict (#25). <see cref="Enforce"/> blocks in
/// <see cref="OperationClass.Odczyt"/> and <see cref="OperationClass.DaneWlasne"/>;
/// <see cref="Observe"/> still checks but never blocks — a matching state is a bug (M-3);
/// <see cref="Off"/> never checks and is for tests only.
/// </summary>
public enum Enforcement
{
    /// <summary>The gate observes without blocking.</summary>
    Observe,

    /// <summary>The gate blocks.</summary>
    Enforce,

    /// <summary>No enforcement; tests only.</summary>
    Off,
}

/// <summary>
/// Classes of operation as the host names them. Names only (#25): the catalogue of verbs
/// per class stays in each host.
/// </summary>
public enum OperationClass
{
    /// <summary>
    /// These members take implicit values from 0 in declaration order. Inserting or reordering
    /// members changes the numeric value of every later member.
    /// </summary>
    Odczyt,
    DaneWlasne,
    Licencja,
    Ustawienia,
    Zgloszenia,
    Porzadkowanie,
    /// <summary>
    /// Add new classes after this member, so existing members keep their numeric values.
    /// </summary>
    ZmianaStanu,
}

/// <summary>
/// The minimum port between the domain still below (NFC reading, command P) and licensing
/// (#25): it tells which operations may run. The policy — which classes block, what the
/// no-key state allows — lives in the implementation over latched time, so every host sees
/// the same verdict and no host re-derives it ("never free-standing", #47).
/// </summary>
public interface ILicenseGate
{
    /// <summary>Current mode, for a host's diagnostics (#25).</summary>
    Enforcement Mode { get; }

    /// <summary>Whether <paramref name="operation"/> is allowed now, in the current mode.</summary>
    bool Allow(OperationClass operation);
}
