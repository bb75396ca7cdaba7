/*
 * Settings of the stand-in server, from the "StandIn" configuration section: where the sample
 * catalogue and the records of received calls live, the folder the manager stand-in offers as its
 * backend root, and the keys and accounts the stand-ins for the outside services accept. A key
 * left unset accepts nothing.
 */
namespace StandInServer;

public sealed record StandInSettings(
    string CataloguePath,
    string RecordDir,
    string? ManagerRoot,
    string? CosineApiKey,
    string? CreatorMessageKey,
    string? DiscogsToken,
    string? DiscogsUsername,
    string? BeatportUsername,
    string? BeatportPassword)
{
    public static StandInSettings From(IConfiguration section) => new(
        CataloguePath: Value(section, "Catalogue") ?? Path.Combine(AppContext.BaseDirectory, "data", "catalogue.json"),
        RecordDir: Value(section, "RecordDir") ?? Path.Combine(Path.GetTempPath(), "standin-records"),
        ManagerRoot: Value(section, "ManagerRoot"),
        CosineApiKey: Value(section, "CosineApiKey"),
        CreatorMessageKey: Value(section, "CreatorMessageKey"),
        DiscogsToken: Value(section, "DiscogsToken"),
        DiscogsUsername: Value(section, "DiscogsUsername"),
        BeatportUsername: Value(section, "BeatportUsername"),
        BeatportPassword: Value(section, "BeatportPassword"));

    private static string? Value(IConfiguration section, string key) =>
        section[key] is { Length: > 0 } v ? v : null;

    /// <summary>Compares a presented secret with the expected one; an unset expectation matches nothing.</summary>
    public static bool Matches(string? expected, string? presented) =>
        expected is not null && presented is not null
        && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.UTF8.GetBytes(expected), System.Text.Encoding.UTF8.GetBytes(presented));
}
