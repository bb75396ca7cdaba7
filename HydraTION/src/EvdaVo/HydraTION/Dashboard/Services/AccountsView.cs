namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>
/// Snapshot of every account's configured-or-not state, the complete-setup banner, and the
/// secrets-folder path. Deliberately carries NO raw secret anywhere — only <c>Has*</c> booleans and
/// non-secret identifiers (usernames, client ids) — so it is safe to serialize to the browser.
/// </summary>
public sealed record AccountsView(
    string SecretsPath,
    string SpotifyClientId, bool SpotifyHasSecret,
    string SoulseekUsername, bool SoulseekHasPassword,
    bool DiscogsHasToken,
    string BeatportUsername, bool BeatportHasPassword,
    bool CosineClubHasKey,
    bool Complete);
