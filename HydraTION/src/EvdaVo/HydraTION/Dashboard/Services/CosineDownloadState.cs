/*
 * Lists the five states a Cosine download can be recorded in.
 */
namespace EvdaVo.HydraTION.Dashboard.Services;

public enum CosineDownloadState
{
    Pending,
    Downloading,
    Done,
    Cancelled,
    Failed,
}
