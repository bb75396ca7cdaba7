using System.Collections.Generic;

namespace EvdaVo.HydraTION.Dashboard.DTO
{
    /// <summary>
    /// Positional record, so System.Text.Json binds the JSON properties to constructor parameters
    /// by name, matching case-insensitively under the ASP.NET Core web defaults.
    /// </summary>
    internal sealed record PhantomBody(string File, string Status);
    /// <summary>
    /// Both fields are nullable, so a request can leave either setting out.
    /// </summary>
    internal sealed record QueueSettings(int? Parallelism, bool? AutoMetadata);
    internal sealed record MessageToCreatorBody(string Message, string Contact = null);
    internal sealed record RedownloadBody(string PreferPhrases, string RejectPhrases, string PreferQuality, string RejectQuality, int? Parallelism, List<string> DefaultKreacje, string Scope = null);
    internal sealed record TemplateFilters(string PreferPhrases, string RejectPhrases, string PreferQuality, string RejectQuality, int? Parallelism, bool? AutoMetadata, List<string> DefaultKreacje);

    /// <summary>
    /// Target stays a raw JsonElement so its shape can depend on TargetKind.
    /// </summary>
    internal sealed record TemplateBody(string Name, string TargetKind, System.Text.Json.JsonElement Target, TemplateFilters Filters, string SessionName = null);
    internal sealed record TemplateRunBody(string SessionName);
}
