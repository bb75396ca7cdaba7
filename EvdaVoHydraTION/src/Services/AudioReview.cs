/*
 * Describes one file's review state and slot, with Code derived from State.
 */
namespace EvdaVo.HydraTION.Services;
public sealed record AudioReview(string FileName, string BaseName, string State, string Slot)
{
    public string Code => StatePrefix.CodeOf(State);
}
