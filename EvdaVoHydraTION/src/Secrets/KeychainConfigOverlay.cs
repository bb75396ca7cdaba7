/*
 * Turns the keychain into a configuration layer. It gathers each known secret name's current
 * non-empty value from existing, passes that base to StartupSecretOverlay.Resolve along with the
 * time already spent, and keeps only the pairs whose reported source is the keychain.
 */
namespace EvdaVo.HydraTION.Secrets;

/// <summary>
/// The single place the ConfigurationBuilder overlay is computed.
///
/// Always returns a dictionary — empty when there is no vault. A keychain item
/// is a layer, not a fallback: every value the keychain supplies is part of the
/// overlay.
///
/// Reads the keychain once through StartupSecretOverlay, so the builder layer
/// and the app's own secret lookups observe one item, not two.
/// </summary>
public static class KeychainConfigOverlay
{
    /// <param name="spent">What the vault's construction already cost.</param>
    public static IReadOnlyDictionary<string, string> Resolve(
        Func<string, string?> existing, ISecretVault? vault,
        TimeSpan spent = default)
    {
        if (vault is null)
        {
            return new Dictionary<string, string>();
        }

        var base0 = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var name in SecretNames.All)
        {
            var value = existing(name);
            // Null and empty values are left out of the base, so an empty setting counts as
            // absent.
            if (!string.IsNullOrEmpty(value))
            {
                base0[name] = value!;
            }
        }

        var result = StartupSecretOverlay.Resolve(base0, vault, spent: spent);

        // Only the names the keychain supplied form the overlay.
        return result.Values
            .Where(p => result.Sources[p.Key] == SecretSource.Keychain)
            .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
    }
}
