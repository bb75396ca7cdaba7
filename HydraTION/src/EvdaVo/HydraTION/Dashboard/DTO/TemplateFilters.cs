/*
 * Holds a session template's filters: phrase and quality preferences, parallelism, automatic
 * metadata and default creations.
 */
using System.Collections.Generic;

namespace EvdaVo.HydraTION.Dashboard.DTO
{
    internal sealed record TemplateFilters(string PreferPhrases, string RejectPhrases, string PreferQuality, string RejectQuality, int? Parallelism, bool? AutoMetadata, List<string> DefaultKreacje);
}
