/*
 * Pairs a keychain deletion outcome with whether memory was cleared; AllCleared needs both.
 */
namespace EvdaVo.HydraTION.Secrets;

public readonly record struct SecretDeleteResult(SecretDeleteStatus Keychain, bool MemoryCleared)
{
    public bool AllCleared => Keychain == SecretDeleteStatus.Deleted && MemoryCleared;
}
