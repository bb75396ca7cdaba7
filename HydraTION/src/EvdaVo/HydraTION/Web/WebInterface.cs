/*
 * Positional records with value equality carry page input; their trailing optional parameters fall
 * back to defaults when a request leaves them out.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using EvdaVo.HydraTION.Data;

namespace EvdaVo.HydraTION.Web;

internal sealed record AccountsUpdate(string SpotifyClientId, string SpotifyClientSecret, string SoulseekUsername, string SoulseekPassword, string DiscogsToken, string BeatportUsername, string BeatportPassword, string CosineClubApiKey);
