/*
 * Carries an uploaded pool file: its name, base64 content, encoding, separator and whether disabled
 * entries are restored.
 */
namespace EvdaVo.HydraTION.Web;

/// <summary>
/// The file content arrives as base64 text, with its encoding and separator given as plain strings.
/// </summary>
internal sealed record PoolImportUpload(string FileName, string ContentBase64, string Encoding, string Separator, bool RestoreDisabled = false);
