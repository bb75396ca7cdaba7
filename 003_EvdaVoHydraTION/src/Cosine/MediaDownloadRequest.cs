namespace EvdaVo.HydraTION.Cosine
{
    /// <summary>
    /// Inputs to a download. SearchFallback is optional. AudioFormat
    /// defaults to mp3.
    /// </summary>
    public sealed record MediaDownloadRequest(
        string Url,
        string? SearchFallback,
        string TargetDirectory,
        string BaseName,
        string AudioFormat = "mp3"
    );
}
