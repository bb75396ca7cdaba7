/*
 * Builds a folder tree of exported playlists and writes it into an XML element as nested NODE
 * elements. Callers reach folders through Child, which creates them on first use, and fill in
 * Playlists. FillInto then walks the tree depth first. Folders that end up with nothing inside are
 * left out.
 */
using System.Globalization;
using System.Xml.Linq;

namespace EvdaVo.HydraTION.Export;

/// <summary>
/// One node of the export tree. The root node is the tree itself.
/// </summary>
internal sealed class FolderNode
{
    public readonly Dictionary<string, FolderNode> Children = new(StringComparer.Ordinal);
    public readonly List<(string Name, XElement Xml)> Playlists = [];

    /// <summary>Gets or creates the child folder with the given display name.</summary>
    public FolderNode Child(string name) =>
        Children.TryGetValue(name, out var child) ? child : Children[name] = new FolderNode();

    /// <summary>
    /// Adds this node's child folders and playlists to <paramref name="parent"/>, all
    /// ordered by name. Childless folders are pruned. Returns the number of nodes added,
    /// so callers can stamp a folder's child count only where it has any.
    /// </summary>
    public int FillInto(XElement parent)
    {
        // Playlists go into the same list as subfolders, so both are sorted together by name
        // rather than as two groups.
        var nodes = new List<(string Name, XElement Xml)>(Playlists);
        foreach (var (name, child) in Children)
        {
            var xml = new XElement("NODE",
                new XAttribute("Name", name), new XAttribute("Type", "0"));
            int count = child.FillInto(xml);
            // A folder whose whole subtree holds no playlist returns 0, so it is dropped and never
            // receives a Count.
            if (count != 0)
            {
                xml.Add(new XAttribute("Count", count.ToString(CultureInfo.InvariantCulture)));
                nodes.Add((name, xml));
            }
        }
        foreach (var node in nodes.OrderBy(i => i.Name, StringComparer.Ordinal))
            parent.Add(node.Xml);
        return nodes.Count;
    }
}
