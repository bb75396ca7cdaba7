/*
 * Older copies of the Manager import records and of ManagerTokenStore, moved out of
 * ManagerClient.cs; each now has its own file. Left out of the build.
 */
namespace EvdaVo.HydraTION.Manager;

/// <summary>
/// The import contract sent to the Manager.
/// </summary>
public sealed record ManagerImportRequest(
    string Title,
    string Artist,
    decimal? Bpm,
    TimeSpan? Duration,
    short? Year,
    string ContentHashHex,
    string StorageKey,
    long? SizeBytes,
    string? Key = null,
    string? KeyCamelot = null,
    IReadOnlyList<string>? Genres = null,
    IReadOnlyList<string>? Styles = null,
    string? Label = null,
    string? CatalogNumber = null,
    IReadOnlyList<DjStyleProfileImport>? DjStyleProfiles = null);

public sealed record DjStyleProfileImport(string Style, short? Strength, short? Energy, short? Rate, string? SetTime);

public sealed record ManagerImportResult(long TrackId, bool Created);

/// <summary>
/// The Manager's <c>GET /api/import/backend-root</c> body.
/// </summary>
public sealed record ManagerBackendRootResponse(string? RootHint);

/// <summary>
/// Reads the Manager API token from the user's profile.
/// </summary>
public static class ManagerTokenStore
{
    /// <summary>
    /// Resolves to .landalor/manager-token under the user profile folder, computed once when the
    /// class is first used.
    /// </summary>
    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        ".landalor",
        "manager-token");

    /// <summary>
    /// Pre-rebrand location.
    /// </summary>
    public static string LegacyPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        ".falamia",
        "manager-token");

    public static string? TryRead(string? path = null)
    {
        // An explicit path is the only place looked at; there is no fallback to the profile paths.
        if (path is not null)
            return ReadToken(path);

        return TryReadFirst(DefaultPath, LegacyPath);
    }

    /// <summary>
    /// Reads the token from the first path that exists.
    /// </summary>
    public static string? TryReadFirst(params string[] paths)
        => paths.FirstOrDefault(File.Exists) is { } path ? ReadToken(path) : null;

    private static string? ReadToken(string tokenPath)
    {
        if (!File.Exists(tokenPath))
            return null;

        var token = File.ReadAllText(tokenPath).Trim();
        // Surrounding whitespace and newlines are trimmed first; a remaining token of fewer than
        // 32 characters, such as a 20-character one, yields null.
        return token.Length >= 32 ? token : null;
    }
}
