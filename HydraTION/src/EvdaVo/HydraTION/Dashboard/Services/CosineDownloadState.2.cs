namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>
/// Stan pobrania.
/// </summary>
public enum CosineDownloadState
{
    /// <summary>
    /// Pending is the default value of this enum.
    /// </summary>
    Pending,
    Downloading,
    Done,
    Cancelled,
    Failed,
}
