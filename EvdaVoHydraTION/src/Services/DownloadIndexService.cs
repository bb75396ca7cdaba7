/*
 * Reads and appends a session folder's index.csv: one header line, then one DownloadRecord per
 * line with its eleven fields in declaration order. Fields holding a comma or a quote are quoted
 * with doubled quotes; line breaks inside a field are written as spaces so that every record stays
 * on one line, and line numbers (1-based, the header being line 1) name records. A missing file
 * reads as empty; lines that cannot be read as a record are skipped. Repath rewrites the file
 * through a temporary file and a rename. DownloadedLookup answers whether a track has a
 * Downloaded record, matched by Spotify id or by its base name.
 */
using System.Globalization;
using System.Text;
using EvdaVo.HydraTION.Models;

namespace EvdaVo.HydraTION.Services;

public sealed class DownloadIndexService(string indexCsvPath)
{
    private const string Header =
        "Title,Artist,Duration,SpotifyUrl,SourcePlaylistName,SourcePlaylistUrl,FilePath,DownloadedAtUtc,Status,SourceUsername,SourceFilename";

    public void Append(DownloadRecord record)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(indexCsvPath));
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        var text = new StringBuilder();
        if (!File.Exists(indexCsvPath) || new FileInfo(indexCsvPath).Length == 0)
            text.Append(Header).Append('\n');
        text.Append(Format(record)).Append('\n');
        File.AppendAllText(indexCsvPath, text.ToString(), new UTF8Encoding(false));
    }

    public List<DownloadRecord> ReadRecords()
        => ReadLines().Select(l => l.Record).OfType<DownloadRecord>().ToList();

    public DownloadedLookup ReadDownloaded()
        => new(ReadRecords().Where(r => r.Status == "Downloaded").ToList());

    /// <summary>Line numbers of the records whose file path is <paramref name="path"/>.</summary>
    public IReadOnlyList<int> LinesWithPath(string path)
    {
        var wanted = PathKey(path);
        return ReadLines()
            .Where(l => l.Record is { FilePath.Length: > 0 } r && PathKey(r.FilePath) == wanted)
            .Select(l => l.Number)
            .ToList();
    }

    /// <summary>
    /// Points records at <paramref name="from"/> to <paramref name="to"/>; with
    /// <paramref name="lines"/>, only records on those lines are considered.
    /// </summary>
    public void Repath(string from, string to, IReadOnlyList<int>? lines = null)
    {
        var wanted = PathKey(from);
        var all = ReadLines();
        var changed = false;
        var text = new StringBuilder();
        foreach (var line in all)
        {
            if (line.Record is { FilePath.Length: > 0 } r
                && (lines is null || lines.Contains(line.Number))
                && PathKey(r.FilePath) == wanted)
            {
                text.Append(Format(r with { FilePath = to })).Append('\n');
                changed = true;
            }
            else
            {
                text.Append(line.Text).Append('\n');
            }
        }

        if (!changed) return;
        var temp = indexCsvPath + ".tmp";
        File.WriteAllText(temp, text.ToString(), new UTF8Encoding(false));
        File.Move(temp, indexCsvPath, overwrite: true);
    }

    private static string PathKey(string path) => AudioRemoval.LockKey(Path.GetFullPath(path));

    private sealed record Line(int Number, string Text, DownloadRecord? Record);

    private List<Line> ReadLines()
    {
        if (!File.Exists(indexCsvPath)) return [];
        var result = new List<Line>();
        var number = 0;
        foreach (var text in File.ReadLines(indexCsvPath, Encoding.UTF8))
        {
            number++;
            result.Add(new Line(number, text, number == 1 && text == Header ? null : Parse(text)));
        }
        return result;
    }

    private static string Format(DownloadRecord r) => string.Join(',', new[]
    {
        r.Title, r.Artist, r.Duration.ToString("c", CultureInfo.InvariantCulture), r.SpotifyUrl,
        r.SourcePlaylistName, r.SourcePlaylistUrl, r.FilePath,
        r.DownloadedAtUtc.ToString("O", CultureInfo.InvariantCulture), r.Status, r.SourceUsername,
        r.SourceFilename,
    }.Select(Quote));

    private static string Quote(string? field)
    {
        var value = (field ?? "").Replace('\r', ' ').Replace('\n', ' ');
        return value.IndexOfAny([',', '"']) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
    }

    private static DownloadRecord? Parse(string line)
    {
        var f = Split(line);
        if (f.Count != 11) return null;
        if (!TimeSpan.TryParse(f[2], CultureInfo.InvariantCulture, out var duration)) return null;
        if (!DateTimeOffset.TryParse(f[7], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at)) return null;
        return new DownloadRecord(f[0], f[1], duration, f[3], f[4], f[5], f[6], at, f[8], f[9], f[10]);
    }

    private static List<string> Split(string line)
    {
        var fields = new List<string>();
        var current = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (quoted)
            {
                if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else current.Append(c);
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { fields.Add(current.ToString()); current.Clear(); }
            else current.Append(c);
        }
        fields.Add(current.ToString());
        return fields;
    }

    /// <summary>The Downloaded records of one index, asked by Spotify id or by artist and title.</summary>
    public sealed class DownloadedLookup(IReadOnlyList<DownloadRecord> downloaded)
    {
        public bool IsDownloaded(string? spotifyId, string? artist, string? title)
            => downloaded.Any(r => Matches(r, spotifyId, artist, title));

        public bool IsDownloadedSince(string? spotifyId, string? artist, string? title, DateTimeOffset since)
            => downloaded.Any(r => r.DownloadedAtUtc >= since && Matches(r, spotifyId, artist, title));

        private static bool Matches(DownloadRecord r, string? spotifyId, string? artist, string? title)
        {
            if (!string.IsNullOrEmpty(spotifyId) && r.SpotifyUrl.Split('/').LastOrDefault() == spotifyId)
                return true;
            return !string.IsNullOrEmpty(title)
                && string.Equals(r.TrackBaseName, DownloaderPaths.TrackBaseName(artist ?? "", title),
                    StringComparison.OrdinalIgnoreCase);
        }
    }
}
