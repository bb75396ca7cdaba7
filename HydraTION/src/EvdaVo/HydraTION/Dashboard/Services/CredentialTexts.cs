/*
 * Holds two fixed Polish messages telling the user that Soulseek or Spotify credentials are
 * missing and where in Settings to enter them. Because they are const, their text is compiled into
 * every assembly that references them.
 */
namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>
/// The shared guidance texts for a missing service credential. These strings
/// are referenced from <c>DashboardStrings</c> as the error-centre CatalogRefs
/// — and by the <c>DashboardServer</c> fallbacks that bind the auto-fix action.
/// </summary>
public static class CredentialTexts
{
    public const string SoulseekMissing =
        "Brak danych Soulseek. Uzupełnij je w Ustawieniach (Soulseek), żeby pobierać.";

    public const string SpotifyMissing =
        "Brak danych Spotify. Uzupełnij je w Ustawieniach (Spotify), żeby wczytać playlistę z linku.";
}
