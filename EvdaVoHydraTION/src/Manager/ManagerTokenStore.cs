using System.Linq;

namespace EvdaVo.HydraTION.Manager;

/// <summary>
/// Locates and reads the manager access token; the token text is returned to the caller and never
/// written out here.
/// </summary>
public static class ManagerTokenStore
{
    /// <summary>`~/.landalor/manager-token` (nuevo) con fallback a `~/.falamia/manager-token` (legado).</summary>
    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        ".landalor",
        "manager-token");

    public static string LegacyPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        ".falamia",
        "manager-token");

    /// Token solo si el archivo existe y contiene algo legible; nunca loguea el valor. Sin argumento: default nuevo y, si no existe, el legado.
    public static string? TryRead(string? path = null)
    {
        // With no path, the new default location is tried before the legacy one.
        if (path is null)
        {
            return TryReadFirst(DefaultPath, LegacyPath);
        }

        return ReadToken(path);
    }

    /// Lee el token del primer path existente (en el orden dado).
    public static string? TryReadFirst(params string[] paths)
    {
        // Only existence picks the file, so an existing but too-short default file wins over a
        // valid legacy one and yields null.
        string? existing = paths.FirstOrDefault(File.Exists);
        if (existing is null)
        {
            return null;
        }

        return ReadToken(existing);
    }

    private static string? ReadToken(string tokenPath)
    {
        // The file may vanish after the caller's check, so existence is tested again.
        if (!File.Exists(tokenPath))
        {
            return null;
        }

        string raw = File.ReadAllText(tokenPath).Trim();
        // Trimmed text under 32 characters counts as no token, so an empty or whitespace file
        // returns null.
        if (raw.Length < 32)
        {
            return null;
        }

        return raw;
    }
}
