namespace EvdaVo.HydraTION.Cosine
{
    /// <summary>
    /// Inputs to a download. SearchFallback is optional. AudioFormat
    /// defaults to mp3. onFileMoved, when given, is called with the final path
    /// as soon as the file has been moved there.
    /// </summary>
    public sealed record MediaDownloadRequest(
        string Url,
        string? SearchFallback,
        string TargetDirectory,
        string BaseName,
        string AudioFormat = "mp3",
        Action<string>? onFileMoved = null
    );
}
