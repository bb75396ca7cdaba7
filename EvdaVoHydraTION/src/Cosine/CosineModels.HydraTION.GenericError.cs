// ===================================================================
//  Error body returned by the playlist service.
// ===================================================================

namespace EvdaVo.HydraTION.Cosine
{
    /// <summary>
    /// Structured error body of a failed service call.
    /// </summary>
    public sealed record CosineError(
        string? Error = null,
        string? Message = null,
        string? Code = null,
        string? RequestId = null
    );
}
