/// <summary>
/// Carries an uploaded file's name, base64 content, encoding, separator and target session name as
/// plain strings.
/// </summary>
internal sealed record CsvUpload(string FileName, string ContentBase64, string Encoding, string Separator, string SessionName);
