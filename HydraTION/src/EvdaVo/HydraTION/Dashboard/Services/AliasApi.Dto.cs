/*
 * The alias editor's list form of one stored alias: its id, query, format, minimum quality,
 * whether it is enabled, and whether a transfer through it has failed.
 */
using EvdaVo.HydraTION.Data;

namespace EvdaVo.HydraTION.Dashboard.Services;

public static partial class AliasApi
{
    /// <summary>
    /// TransferFailed is true while the alias carries a failed-transfer time; PoolAliases clears
    /// that time when the alias is edited or switched back on.
    /// </summary>
    private static AliasDto ToDto(PoolAlias alias) =>
        new(alias.Id, alias.Query!, alias.Format, alias.MinQuality, alias.Enabled, alias.TransferFailedAt is not null);
}
