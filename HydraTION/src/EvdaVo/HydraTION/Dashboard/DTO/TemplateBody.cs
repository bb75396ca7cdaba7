/*
 * Carries a session template: its name, target kind, raw JSON target, filters and optional session
 * name.
 */
namespace EvdaVo.HydraTION.Dashboard.DTO
{
    /// <summary>
    /// Target stays a raw JsonElement so its shape can depend on TargetKind.
    /// </summary>
    internal sealed record TemplateBody(string Name, string TargetKind, System.Text.Json.JsonElement Target, TemplateFilters Filters, string SessionName = null);
}
