/*
 * Declares two immutable value-equal records carrying dashboard request data.
 */
using System.Collections.Generic;

namespace EvdaVo.HydraTION.Dashboard.DTO
{
    internal sealed record PhantomBody(string File, string Status);
    /// <summary>
    /// Either setting may be null.
    /// </summary>
    internal sealed record QueueSettings(int? Parallelism, bool? AutoMetadata);
}
