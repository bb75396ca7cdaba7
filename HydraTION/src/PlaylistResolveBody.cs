/*
 * Carries the playlist address a dashboard request asks to resolve, as a plain string.
 */
// Empfangs-Kontrakte der Dashboard-Endpunkte.
internal sealed record PlaylistResolveBody(string PlaylistUrl);
