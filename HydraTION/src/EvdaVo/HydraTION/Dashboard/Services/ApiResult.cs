/*
 * Pairs an API call's integer status with an optional response body.
 */
namespace EvdaVo.HydraTION.Dashboard.Services;

public sealed record ApiResult(int Status, object? Body);
