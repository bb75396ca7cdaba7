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

/// <summary>
/// SetDuration is a flag separate from the nullable DurationSeconds and defaults to false.
/// </summary>
internal sealed record PoolEntryEdit(string Title, string Artist, double? DurationSeconds, bool SetDuration = false);

internal sealed record TrackDefinitionEdit(string SpotifyId, string Title, string Artist, string NewTitle, string NewArtist, double? DurationSeconds, bool SetDuration = false);

internal sealed record PoolEntryUndo(PoolEdit.Snapshot Previous, PoolEdit.Snapshot Current);

internal sealed record PoolEntryAdd(string Title, string Artist, double? DurationSeconds);

/// <summary>
/// The file content arrives as base64 text, with its encoding and separator given as plain strings.
/// </summary>
internal sealed record PoolImportUpload(string FileName, string ContentBase64, string Encoding, string Separator, bool RestoreDisabled = false);
