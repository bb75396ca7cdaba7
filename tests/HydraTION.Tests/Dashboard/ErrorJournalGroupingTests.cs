/*
 * Error journal grouping: repeats of one exception type at one location inside the dedup window
 * fold into the first occurrence's counter, while another location, a quiet record or a repeat
 * after the window opens a new occurrence. Each test uses its own temporary data root and clock.
 */
using EvdaVo.HydraTION.Dashboard.Services;

namespace HydraTION.Tests.Dashboard;

public sealed class ErrorJournalGroupingTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("journal-").FullName;
    private DateTimeOffset _now = new(2026, 1, 5, 10, 0, 0, TimeSpan.Zero);
    private readonly ErrorJournal _journal;

    public ErrorJournalGroupingTests() => _journal = new ErrorJournal(_root, () => _now, popupWindows: false);

    public void Dispose()
    {
        _journal.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public void Repeats_inside_the_window_share_one_occurrence()
    {
        var first = _journal.Record(new IOException("disk"), "sync")!;
        _now += TimeSpan.FromSeconds(20);
        var second = _journal.Record(new IOException("disk again"), "sync")!;

        Assert.Equal(first.Id, second.Id);
        Assert.Equal(1, first.Count);
        Assert.Equal(2, second.Count);
        var recent = Assert.Single(_journal.View().Recent);
        Assert.Equal(2, recent.Count);
    }

    [Fact]
    public void Another_location_or_type_is_another_occurrence()
    {
        var a = _journal.Record(new IOException("disk"), "sync")!;
        var b = _journal.Record(new IOException("disk"), "export")!;
        var c = _journal.Record(new TimeoutException("slow"), "sync")!;

        Assert.Equal(3, new[] { a.Id, b.Id, c.Id }.Distinct().Count());
        Assert.Equal(3, _journal.View().Recent.Count);
    }

    [Fact]
    public void A_repeat_after_the_window_opens_a_new_occurrence()
    {
        var first = _journal.Record(new IOException("disk"), "sync")!;
        _now += ErrorJournal.DedupWindow + TimeSpan.FromSeconds(1);
        var later = _journal.Record(new IOException("disk"), "sync")!;

        Assert.NotEqual(first.Id, later.Id);
        Assert.Equal(1, later.Count);
    }

    [Fact]
    public void Quiet_records_are_grouped_apart_and_kept_off_the_lists()
    {
        var shown = _journal.Record(new IOException("disk"), "sync")!;
        var quiet = _journal.Record(new IOException("disk"), "sync", quiet: true)!;

        Assert.NotEqual(shown.Id, quiet.Id);
        Assert.Equal(shown.Id, Assert.Single(_journal.View().Recent).Id);
    }
}
