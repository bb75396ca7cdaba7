/*
 * Reading an uploaded pool CSV: a file too large, with too many track lines or without a title
 * column is refused whole; otherwise each line becomes a row, a duplicate or a rejected line.
 */
using System.Text;
using EvdaVo.HydraTION.Data;

namespace HydraTION.Tests.Domain;

public sealed class PoolCsvTests
{
    /// <summary>
    /// "title,artist\nA,B\n" is 17 bytes, one over the 16-byte limit, and RefusedValue reports
    /// "17"; three track lines against a limit of 2 report "3"; a header without a title column is
    /// returned as read, and input of blank lines only has no header to report, so null.
    /// </summary>
    [Theory]
    [InlineData("title,artist\nA,B\n", 10, 16, PoolCsv.Refusal.TooLarge, "17")]
    [InlineData("title,artist\nA,B\nC,D\nE,F\n", 2, 1000, PoolCsv.Refusal.TooManyRows, "3")]
    [InlineData("name of song;who\nA;B\n", 10, 1000, PoolCsv.Refusal.MissingHeader, "name of song;who")]
    [InlineData("\n\n", 10, 1000, PoolCsv.Refusal.MissingHeader, null)]
    public void Whole_file_refusals(string text, int maxRows, long maxBytes, PoolCsv.Refusal refusal, string? value)
    {
        var parsed = PoolCsv.Parse(Encoding.UTF8.GetBytes(text), PoolCsv.EncodingChoice.Auto, PoolCsv.SeparatorChoice.Auto, maxRows, maxBytes);

        Assert.Equal((refusal, value), (parsed.Refused!.Value, parsed.RefusedValue));
        Assert.Empty(parsed.Rows);
    }

    [Fact]
    public void Lines_become_rows_duplicates_or_rejections()
    {
        const string text =
            "Track Name;Artist Name(s);Duration (ms)\r\n" +
            "  Song   One ;Artist;215400\r\n" +
            ";Nobody;1000\r\n" +
            "Two;Artist;soon\r\n" +
            "SONG ONE;artist;1\r\n" +
            "\"Three; quoted\";;\r\n";

        var parsed = PoolCsv.Parse(Encoding.UTF8.GetBytes(text), PoolCsv.EncodingChoice.Auto, PoolCsv.SeparatorChoice.Auto, 100, 10_000);

        Assert.Null(parsed.Refused);
        Assert.Equal(';', parsed.SeparatorUsed);
        Assert.Equal(
            [("Song One", "Artist", (TimeSpan?)TimeSpan.FromMilliseconds(215400), "  Song   One "), ("Three; quoted", null, null, null)],
            parsed.Rows.Select(r => (r.Title, r.Artist, r.Duration, r.ShownTitle)).ToList());
        Assert.Equal([2, 6], parsed.RowLines);
        Assert.Equal([new PoolCsv.RejectedLine(3, PoolCsv.LineProblem.MissingTitle), new PoolCsv.RejectedLine(4, PoolCsv.LineProblem.InvalidDuration)],
            parsed.Rejected);
        Assert.Equal([5], parsed.DuplicateLines!);
    }
}
