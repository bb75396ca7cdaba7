/*
 * Reads a release tag from the Dashboard assembly's metadata attributes once, then chooses between
 * that tag and the build version for display.
 */
using System.Reflection;
using EvdaVo.HydraTION.Data;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// The running app's release version, stamped onto the Dashboard assembly by the
/// release build (scripts/install.sh via
/// -p:HydrationReleaseVersion=<tag>). Source builds carry no stamp and match no
/// release — they compare against the newest published one.
public static class AppReleaseVersion
{
    public const string MetadataKey = "HydrationReleaseVersion";

    /// <summary>
    /// Computed once, when the type is first used; it is null for builds without the stamp.
    /// </summary>
    public static string? Current { get; } = From(typeof(AppReleaseVersion).Assembly);

    /// <summary>
    /// Takes the first attribute with the key; a missing attribute and an empty value both give
    /// null.
    /// </summary>
    public static string? From(Assembly assembly) =>
        assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == MetadataKey)?.Value is { Length: > 0 } v
            ? v
            : null;

    /// Stamped tag when present (release build) — source builds fall
    /// back to their frozen `BotVersion.Current`, the most recent
    /// release content they carry.
    public static string ForDisplay => DisplayFrom(Current, BotVersion.Current);

    /// <summary>
    /// An empty release string counts as absent, so build is returned.
    /// </summary>
    internal static string DisplayFrom(string? release, string build) =>
        release is { Length: > 0 } r ? r : build;
}
