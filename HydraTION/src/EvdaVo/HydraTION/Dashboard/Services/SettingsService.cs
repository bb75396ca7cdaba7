/*
 * Holds shared types for dashboard settings: an exception for a service that is not configured,
 * and a view of accounts that carries names and presence flags but no secret values. It also holds
 * the result of a Spotify playlist test, which it turns into an HTTP status and a body ready for
 * JSON, with a localised error text.
 */
using EvdaVo.HydraTION.I18n;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>
/// Derives from InvalidOperationException, so handlers that catch that base type also catch it.
/// </summary>
public sealed class ServiceNotConfiguredException : InvalidOperationException
{
    public ServiceNotConfiguredException(string message) : base(message)
    {
    }
}

public sealed record AccountsView(
    string? SecretsPath,
    string? SpotifyClientId,
    bool SpotifyHasSecret,
    string? SoulseekUsername,
    bool SoulseekHasPassword,
    bool DiscogsHasToken,
    string? BeatportUsername,
    bool BeatportHasPassword,
    bool CosineClubHasKey,
    bool Complete,
    bool KeychainUnavailable = false,
    bool KeychainLocked = false,
    IReadOnlyList<string>? KeychainAffected = null);

// Szczegóły (HTTP status i treść odpowiedzi) leżą w wyjątku; użytkownik dostaje
// tu jedną krótką przyczynę.
public sealed record SpotifyTestResult(
    bool PlaylistOk, SpotifyStepException? PlaylistFailure, string PlaylistName, bool PlaylistTested)
{
    /// <summary>
    /// Only a recorded playlist failure decides the answer: 400 with a localised error, code and
    /// flags, or otherwise 200 with ok and whether the playlist was tested.
    /// </summary>
    public (int Status, Dictionary<string, object?> Body) ToApiResponse(I18nPack? pack = null)
    {
        if (this.PlaylistFailure is not null)
            return (400, new Dictionary<string, object?>
            {
                ["error"] = PlaylistFailureText(this.PlaylistFailure, pack), ["code"] = "spotify_playlist_test_failed",
                ["tokenOk"] = true, ["playlistOk"] = false, ["playlistTested"] = true,
            });
        return (200, new Dictionary<string, object?> { ["ok"] = true, ["playlistTested"] = this.PlaylistTested });
    }

    /// <summary>
    /// Joins three parts with spaces: a generic failure text, the first line of the exception, and
    /// a hint chosen by status. For example, 404 picks the maybe_ours key while 500 picks send_log.
    /// </summary>
    public static string PlaylistFailureText(SpotifyStepException failure, I18nPack? pack = null) =>
        SpotifyStepException.T(pack, "msg.spotify.test.failed") + " " + failure.RenderFirstLine(pack) + " "
        + SpotifyStepException.T(pack, failure.HttpStatus is 403 or 404 ? "msg.spotify.test.maybe_ours"
                                     : "msg.spotify.test.send_log");
}
