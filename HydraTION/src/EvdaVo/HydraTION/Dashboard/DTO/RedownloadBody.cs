/*
 * Carries the phrase and quality preferences, parallelism, default creations and optional scope of a
 * repeated download request, and the one track to search again when only that track is asked for.
 */
using System.Collections.Generic;

namespace EvdaVo.HydraTION.Dashboard.DTO
{
    internal sealed record RedownloadBody(string PreferPhrases, string RejectPhrases, string PreferQuality, string RejectQuality, int? Parallelism, List<string> DefaultKreacje, string Scope = null, RedownloadTrack Track = null);
}
