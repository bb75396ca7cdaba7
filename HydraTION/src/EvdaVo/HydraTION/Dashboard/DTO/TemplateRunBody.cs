/*
 * Carries the session name a template run should use.
 */
namespace EvdaVo.HydraTION.Dashboard.DTO
{
    internal sealed record TemplateRunBody(string SessionName);
}
