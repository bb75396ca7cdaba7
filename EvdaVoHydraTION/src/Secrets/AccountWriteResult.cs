namespace EvdaVo.HydraTION.Secrets;

/// <summary>Outcome of an account write, with the keychain's own status when one was involved.</summary>
public readonly record struct AccountWriteResult(AccountWriteStatus Status, SecretWriteStatus? KeychainStatus = null);
