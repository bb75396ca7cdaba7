/// <summary>
/// Pairs an identifier with a single string parameter, both passed through unchanged.
/// </summary>
internal sealed record OpenExternalBody(string Id, string Param);
