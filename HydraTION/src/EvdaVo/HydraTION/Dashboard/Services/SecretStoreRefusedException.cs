using EvdaVo.HydraTION.Secrets;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>Magazyn kluczy odmówił zapisu albo usunięcia. Wiadomość wyjątku niesie nazwę konta i status magazynu.</summary>
public sealed class SecretStoreRefusedException : Exception
{
    /// <summary>Nazwa konta, którego dotyczy odmowa.</summary>
    public string Name { get; }

    /// <summary>Odpowiedź na zapis, gdy odmówiono zapisu.</summary>
    public AccountWriteResult? Write { get; }

    /// <summary>Odpowiedź na usunięcie, gdy odmówiono usunięcia.</summary>
    public SecretDeleteResult? Delete { get; }

    /// <summary>Stan magazynu sprawdzony przy odmowie.</summary>
    public KeychainLockState? Probe { get; init; }

    /// <summary>Czy zapis został wysłany do magazynu.</summary>
    public bool WriteIssued { get; init; }

    /// <summary>Przyczyna odmowy wyliczona z odpowiedzi zapisu albo usunięcia.</summary>
    public RefusalReason Reason =>
        Write is { } write ? RefusalReasons.FromWrite(write, Probe, WriteIssued)
            : RefusalReasons.FromDelete(Delete!.Value, Probe);

    /// <summary>Odmowa zapisu.</summary>
    public SecretStoreRefusedException(string name, AccountWriteResult write)
        : base($"Magazyn kluczy odmówił zapisu „{name}”: {write.Status}/{write.KeychainStatus}.") =>
        (Name, Write) = (name, write);

    /// <summary>Odmowa usunięcia.</summary>
    public SecretStoreRefusedException(string name, SecretDeleteResult delete)
        : base($"Magazyn kluczy odmówił usunięcia „{name}”: {delete.Keychain}.") =>
        (Name, Delete) = (name, delete);
}
