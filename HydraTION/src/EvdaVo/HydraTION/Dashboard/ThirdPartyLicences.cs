/*
 * Gathers licence and notice texts from one root, which is the publish directory when it holds
 * THIRD-PARTY.md and the source directory otherwise. The three fixed top-level names come first,
 * followed by every file under licenses/ in ordinal order.
 */
namespace EvdaVo.HydraTION.Dashboard;

/// <summary>#125 — reads the third-party notice set out of the published output.</summary>
public static class ThirdPartyLicences
{
    public sealed record LicenceFile(string Name, string Text);

    public static IReadOnlyList<LicenceFile> Read(string publishDirectory, string sourceDirectory)
    {
        var root = File.Exists(Path.Combine(publishDirectory, "THIRD-PARTY.md")) ? publishDirectory : sourceDirectory;
        var names = new List<string> { "LICENSE", "NOTICE", "THIRD-PARTY.md" };
        var dir = Path.Combine(root, "licenses");
        if (Directory.Exists(dir))
        {
            // Relative paths use forward slashes, so names read the same on every platform and
            // Path.Combine still resolves them beneath root.
            names.AddRange(Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
                                    .Select(f => Path.GetRelativePath(root, f).Replace('\\', '/'))
                                    .Order(StringComparer.Ordinal));
        }

        var found = new List<LicenceFile>();
        foreach (var name in names)
        {
            var path = Path.Combine(root, name);
            try
            {
                // A name whose file is missing or unreadable is dropped without error, so the
                // result can be shorter than names or empty.
                if (File.Exists(path)) { found.Add(new LicenceFile(name, File.ReadAllText(path))); }
            }
            catch (IOException) { /* unreadable — omitted */ }
            catch (UnauthorizedAccessException) { /* unreadable — omitted */ }
        }

        return found;
    }
}
