namespace EvdaVo.HydraTION.Cosine
{
    /// <summary>
    /// What got downloaded + the relevant log text.
    /// </summary>
    public sealed record MediaDownloadResult(
        string FilePath,
        string FileName,
        string Log
    );
}
