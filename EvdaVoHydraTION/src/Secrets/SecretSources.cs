/*
 * What kind of secret a known name is (an account value that may also live in the plaintext file,
 * or a token kept only in the keychain), and where a startup value came from.
 */
namespace EvdaVo.HydraTION.Secrets;

public enum SecretKind
{
    Account,
    TokenKeychainOnly,
}

public enum SecretSource
{
    File,
    Keychain,
    Missing,
    Unavailable,
}
