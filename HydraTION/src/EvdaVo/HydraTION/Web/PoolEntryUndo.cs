/*
 * Carries the previous and current snapshots of a pool entry so an edit can be undone.
 */
using EvdaVo.HydraTION.Data;

namespace EvdaVo.HydraTION.Web;

internal sealed record PoolEntryUndo(PoolEdit.Snapshot Previous, PoolEdit.Snapshot Current);
