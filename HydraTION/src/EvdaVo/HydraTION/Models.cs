/*
 * Immutable records carrying the data for starting a run, changing a file's prefix, updating or
 * clearing account credentials per service, and creating CosineClub playlists or adding tracks.
 */
using System.Collections.Generic;

namespace EvdaVo.HydraTION;

/// <summary>
/// Parallelism is nullable, so an omitted value stays distinct from any number.
/// </summary>
internal sealed record StartRun(string Playlist, string SessionName, string PreferPhrases, string RejectPhrases, string PreferQuality, string RejectQuality, int? Parallelism, List<string> DefaultKreacje);
internal sealed record PrefixChange(string File, string Prefix);
internal sealed record AccountsUpdate(string SpotifyClientId, string SpotifyClientSecret, string SoulseekUsername, string SoulseekPassword, string DiscogsToken, string BeatportUsername, string BeatportPassword, string CosineClubApiKey);
/// <summary>
/// CosineClub defaults to false, so construction can omit it.
/// </summary>
internal sealed record AccountsClear(bool Spotify, bool Soulseek, bool Discogs, bool Beatport, bool CosineClub = false);

// CosineClub.com modals: nowa playlista + dodawanie tracka po Cosine track ID.
internal sealed record CosinePlaylistBody(string Name, bool? IsPublic);
internal sealed record CosineTrackBody(string TrackId);
