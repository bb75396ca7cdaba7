/*
 * Decides whether a path or extension names a recognized audio file by comparing the lowercase,
 * dotless extension against one fixed set, which KnownExtensions exposes in ordinal order.
 */
namespace EvdaVo.HydraTION.Services;

/// <summary>
/// Single source of truth for the audio file extensions HydraTION recognizes.
/// </summary>
public static class AudioFiles
{
    private static readonly HashSet<string> Extensions = new()
    {
        "mp3", "flac", "wav", "aiff", "aif", "m4a", "aac", "ogg", "opus", "wma", "alac", "ape"
    };

    /// <summary>The accepted extensions, without the dot, lowercase.</summary>
    public static IReadOnlyList<string> KnownExtensions { get; } = [.. Extensions.Order(StringComparer.Ordinal)];

    /// <summary>
    /// Null gives false, and leading dots and case are ignored, so ".MP3" and "mp3" both match.
    /// </summary>
    public static bool IsKnownExtension(string ext) =>
        ext is not null && Extensions.Contains(ext.TrimStart('.').ToLowerInvariant());

    /// <summary>
    /// Whether a path looks like an audio file rather than NAS metadata. DSM (Synology)
    /// keeps hidden <c>@eaDir</c> folders and <c>SYNOINDEX</c> files beside media files;
    /// such paths are never treated as audio.
    /// </summary>
    public static bool LooksLikeAudio(string filename)
    {
        // This is a substring test over the whole path, so a folder name containing either marker
        // also rejects every file under it.
        if (filename.Contains("@eaDir", StringComparison.OrdinalIgnoreCase)
            || filename.Contains("SYNOINDEX", StringComparison.OrdinalIgnoreCase))
            return false;

        var ext = Path.GetExtension(filename).TrimStart('.').ToLowerInvariant();
        return Extensions.Contains(ext);
    }
}
