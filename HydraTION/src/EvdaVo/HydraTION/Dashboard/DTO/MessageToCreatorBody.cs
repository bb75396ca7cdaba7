/*
 * Carries a message for the app's creator plus an optional contact, both as plain strings.
 */
namespace EvdaVo.HydraTION.Dashboard.DTO
{
    internal sealed record MessageToCreatorBody(string Message, string Contact = null);
}
