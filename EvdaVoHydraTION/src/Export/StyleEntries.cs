/*
 * Presents one track under each of its DJing styles. The first profile is the main view, and every
 * further distinct style becomes an alias with its own file name and id. The helpers also choose
 * how alias files are made. PredictMode decides from the drive's filesystem whether to hard-link
 * or copy. TryHardLink attempts the link, and when it returns false the caller copies.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Export;

/// <summary>
/// A track under its own DJing style.
/// </summary>
public static class StyleEntries
{
    /// <summary>
    /// This is a byte budget for one file name, counted in UTF-8.
    /// </summary>
    private const int MaxFileNameBytes = 240;
    public const string ModeLink = "link";
    public const string ModeCopy = "copy";

    /// <summary>
    /// The libc link call takes the existing path first. CreateHardLinkW below takes the new path
    /// first.
    /// </summary>
    [DllImport("libc", SetLastError = true, EntryPoint = "link")]
    private static extern int link([MarshalAs(UnmanagedType.LPUTF8Str)] string existing,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string created);

    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateHardLinkW")]
    private static extern bool CreateHardLink(string created, string existing, IntPtr security);

    /// <summary>
    /// A track under one of its own styles. Pure: the metadata keeps only that style's profile.
    /// </summary>
    public static TrackMetadata View(TrackMetadata m, DjingStyleProfile profile) =>
        m with { DjingStyleProfiles = [profile] };

    /// <summary>The main view of a track with several styles is its first profile.</summary>
    public static TrackMetadata MainView(TrackMetadata m) =>
        m.DjingStyleProfiles is { Count: > 1 } profiles ? View(m, profiles[0]) : m;

    /// <summary>Each remaining style of a combined track under an alias with a synthetic id.</summary>
    public sealed record Alias(DjingStyleProfile Profile, string StyleKey, int AliasId);

    public static IReadOnlyList<Alias> Aliases(TrackMetadata m)
    {
        // A track with zero or one profile has no aliases.
        if (m.DjingStyleProfiles is not ({ Count: > 1 } profiles))
            return [];
        // The main profile's key is seeded into the set, so a later profile that repeats the main
        // style, or an earlier one, is skipped.
        var seen = new HashSet<string>(StringComparer.Ordinal) { profiles[0].IdentityKey() };
        return profiles.Skip(1)
            .Where(p => !string.IsNullOrWhiteSpace(p.Style) && seen.Add(p.IdentityKey()))
            .Select(p => new Alias(p, p.IdentityKey(), AliasId(p.IdentityKey())))
            .ToList();
    }

    /// <summary>
    /// Takes 32 bits of the SHA-256 of the key. The &amp; binds before the |, so the sign bit is
    /// cleared and the low bit set. The id is therefore always a positive odd number.
    /// </summary>
    public static int AliasId(string styleKey) =>
        BitConverter.ToInt32(SHA256.HashData(Encoding.UTF8.GetBytes(styleKey))) & int.MaxValue | 1;

    /// <summary>The suffix makes the name its own, so it wins over the stem when the byte budget runs out.</summary>
    public static string AliasPath(string mainDestination, string style, int ordinal = 1)
    {
        // For example, style "Salsa" with ordinal 2 and destination "a.mp3" gives the suffix from
        // " [DJS Salsa 2]" followed by ".mp3". Ordinal 1 adds no number.
        string target = DownloaderPaths.SafeFileName(
            " [DJS " + style.Trim() + (ordinal > 1 ? " " + ordinal.ToString(CultureInfo.InvariantCulture) : "") + "]")
            + Path.GetExtension(mainDestination);
        string stem = Path.GetFileNameWithoutExtension(mainDestination);
        // The stem is trimmed one character at a time, removing a whole surrogate pair together,
        // until it fits. The stem never drops below one character, so the result can still exceed
        // the budget.
        while (stem.Length > 1 && Encoding.UTF8.GetByteCount(stem + target) > MaxFileNameBytes)
            stem = stem[..^(char.IsLowSurrogate(stem[^1]) ? 2 : 1)];
        return Path.Combine(Path.GetDirectoryName(mainDestination)!, stem + target);
    }

    /// <summary>A style without an id.</summary>
    public static string NameOnlyKey(DjingStyleProfile p) => (p with { StyleId = null }).IdentityKey();

    /// <summary>
    /// The copy strategy as far as the filesystem holding <paramref name="folder"/> decides.
    /// When the drive cannot be read, linking is assumed.
    /// </summary>
    public static string PredictMode(string folder)
    {
        try
        {
            string full = Path.GetFullPath(folder);
            // Of all drive roots that prefix the path, the longest wins, so a mount point nested
            // under another root is matched first.
            var drive = DriveInfo.GetDrives()
                .Where(d => full.StartsWith(d.RootDirectory.FullName, StringComparison.Ordinal))
                .OrderByDescending(d => d.RootDirectory.FullName.Length)
                .FirstOrDefault();
            // If no drive matches, the empty format and Unknown type fall through to linking.
            return ModeFor(drive?.DriveFormat ?? "", drive?.DriveType ?? DriveType.Unknown);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return ModeLink;
        }
    }

    /// <summary>Pure, so the one branch that copies instead of linking is tested without a FAT drive.</summary>
    internal static string ModeFor(string format, DriveType type) =>
        type == DriveType.Network || format.Contains("fat", StringComparison.OrdinalIgnoreCase)
            || format.Equals("msdos", StringComparison.OrdinalIgnoreCase) ? ModeCopy : ModeLink;

    /// <summary>
    /// True when another name points at the same data: one write then reaches every style
    /// copy and the copy costs no space. Unsupported filesystems and links across volumes
    /// both return false, and the caller copies.
    /// </summary>
    public static bool TryHardLink(string existing, string newPath)
    {
        try
        {
            // On Windows a false return means failure. On other systems libc returns 0 on success.
            return OperatingSystem.IsWindows()
                ? CreateHardLink(newPath, existing, IntPtr.Zero)
                : link(existing, newPath) == 0;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // If the native library or entry point is missing, this also counts as no link, and
            // the caller copies.
            return false;
        }
    }
}
