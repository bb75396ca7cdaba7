/*
 * The contract of a secret vault as its callers see it: read a known name (optionally within a
 * time limit), write or delete one, and drop remembered reads so the next read asks the store
 * again. SecretVault is the keychain-backed implementation.
 */
namespace EvdaVo.HydraTION.Secrets;

public interface ISecretVault
{
    SecretRead Read(string name, TimeSpan? limit = null);

    SecretWriteStatus Write(string name, string value);

    SecretDeleteResult Delete(string name);

    void Invalidate(string? name = null);
}
