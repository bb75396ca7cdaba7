/*
 * Outcome values of the secret stores: a keychain read, write and deletion, an account write
 * through AccountSecretFlow, and one run of the security command-line tool.
 */
namespace EvdaVo.HydraTION.Secrets;

public enum SecretReadStatus
{
    Found,
    Missing,
    Unavailable,
    Corrupt,
}

public enum SecretWriteStatus
{
    Ok,
    EmptyValue,
    NameNotAllowed,
    TooLong,
    PathNotQuotable,
    KeychainMissing,
    LockBusy,
    Unavailable,
    VerifyFailed,
}

public enum SecretDeleteStatus
{
    Deleted,
    NameNotAllowed,
    PathNotQuotable,
    KeychainMissing,
    LockBusy,
    Unavailable,
    VerifyFailed,
}

public enum AccountWriteStatus
{
    Ok,
    NameNotAllowed,
    LockBusy,
    KeychainRefused,
    ReadBackFailed,
}

internal enum SecurityRunStatus
{
    Completed,
    StartFailed,
    TimedOut,
}
