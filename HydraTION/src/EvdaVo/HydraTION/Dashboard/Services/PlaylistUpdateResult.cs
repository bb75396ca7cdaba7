/*
 * Immutable value-compared record carrying four integer counts from a playlist update.
 */
namespace EvdaVo.HydraTION.Dashboard.Services
{
    public sealed record PlaylistUpdateResult(
        int PlaylistTotal,
        int New,
        int NewPhantoms,
        int Phantoms);
}
