/*
 * The lock state of one keychain file as KeychainLockProbe reports it; Unknown where it cannot be
 * asked.
 */
namespace EvdaVo.HydraTION.Secrets;

public enum KeychainLockState
{
    Unknown,
    Unlocked,
    Locked,
}
