/*
 * Defines the fixed set of secret names that the vault and the resolver accept, and whether each
 * may also come from the plaintext file. Every check is an ordinal lookup in one dictionary:
 * unknown names are not allowed and have no kind. Only the Account kind allows file fallback, so
 * the refresh token is keychain-only.
 */
namespace EvdaVo.HydraTION.Secrets;

/// <summary>
/// The closed vocabulary of secrets the application resolves, on the configuration-key
/// spellings (colon form), each with its kind.
/// </summary>
public static class SecretNames
{
    public const string SpotifyRefreshToken = "Spotify:RefreshToken";

    /// <summary>
    /// Keys are ordinal, so a name that differs only in case, such as spotify:clientid, is unknown
    /// and refused.
    /// </summary>
    private static readonly Dictionary<string, SecretKind> Known = new(StringComparer.Ordinal)
    {
        ["Spotify:ClientId"] = SecretKind.Account,
        ["Spotify:ClientSecret"] = SecretKind.Account,
        ["Soulseek:Username"] = SecretKind.Account,
        ["Soulseek:Password"] = SecretKind.Account,
        ["Discogs:Token"] = SecretKind.Account,
        ["Beatport:Username"] = SecretKind.Account,
        ["Beatport:Password"] = SecretKind.Account,
        ["CosineClub:ApiKey"] = SecretKind.Account,
        [SpotifyRefreshToken] = SecretKind.TokenKeychainOnly
    };

    public static IReadOnlyCollection<string> All => Known.Keys;

    public static bool IsAllowed(string name) => Known.ContainsKey(name);

    /// <summary>Unknown names are <c>null</c>, never a default kind.</summary>
    public static SecretKind? KindOf(string name) =>
        Known.TryGetValue(name, out var kind) ? kind : null;

    /// <summary>Only account secrets may fall back to <c>data/secrets.json</c>.</summary>
    public static bool AllowsFileFallback(string name) => KindOf(name) == SecretKind.Account;
}
