/*
 * Keeps what the stand-in receives (manager imports, creator messages) as JSON lines, one file per
 * kind, in the record folder, and reads them back for the listing endpoints.
 */
using System.Text.Json;

namespace StandInServer;

public sealed class Records(string dir)
{
    private readonly Lock _lock = new();

    public void Append(string name, object entry)
    {
        var line = JsonSerializer.Serialize(entry);
        lock (_lock)
        {
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, name), line + "\n");
        }
    }

    public List<JsonElement> Read(string name)
    {
        var path = Path.Combine(dir, name);
        lock (_lock)
        {
            if (!File.Exists(path)) return [];
            return File.ReadLines(path).Where(l => l.Length > 0)
                .Select(l => JsonDocument.Parse(l).RootElement.Clone()).ToList();
        }
    }
}
