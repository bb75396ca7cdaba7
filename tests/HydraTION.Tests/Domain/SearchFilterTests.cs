/*
 * What a search keeps and tries: quality rule specs, the session filter's overrides, the filtering
 * and ranking of search answers (an artist written with diacritics also matches files named
 * without them), the order of query variants, and the one text normalisation shared by queries,
 * tags and track identities.
 */
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;
using Soulseek;
using SoulseekFile = Soulseek.File;

namespace HydraTION.Tests.Domain;

public sealed class SearchFilterTests
{
    /// <summary>
    /// The extension is trimmed and lowercased; the operator and bit rate are optional but must
    /// appear together.
    /// </summary>
    [Theory]
    [InlineData("MP3<320", "mp3", '<', 320)]
    [InlineData(" flac ", "flac", null, null)]
    [InlineData("aiff=1411", "aiff", '=', 1411)]
    public void Rule_specs_parse(string spec, string extension, char? op, int? bitRate)
        => Assert.Equal(new QualityRule(extension, op, bitRate), QualityRule.Parse(spec));

    /// <summary>
    /// Spaces around the operator, an operator without a bit rate, a leading dot and an empty spec
    /// each throw an ArgumentException or a subclass of it.
    /// </summary>
    [Theory]
    [InlineData("mp3 = 320")]
    [InlineData("mp3=")]
    [InlineData(".mp3")]
    [InlineData("")]
    public void Malformed_rule_specs_are_refused(string spec)
        => Assert.ThrowsAny<ArgumentException>(() => QualityRule.Parse(spec));

    [Fact]
    public void Overrides_replace_lists_wholesale()
    {
        // The null lists keep their defaults ("extended" and "flac,wav,mp3<320"), the blank " , "
        // empties its list, and "mp3>256,FLAC" replaces its default outright and is lowercased.
        var filter = QualityFilter.FromOverrides(null, " , ", "mp3>256,FLAC", null);

        Assert.Equal(("extended", "", "mp3>256,flac", "flac,wav,mp3<320"),
            (filter.PreferPhrasesText, filter.RejectPhrasesText, filter.PreferQualityText, filter.RejectQualityText));
    }

    [Fact]
    public async Task Answers_are_filtered_and_ranked_by_the_session_filter()
    {
        var track = new PlaylistTrack("Rock'n Roll (Live)", ["Artist"], TimeSpan.FromSeconds(240), "sp1", "Set", "");
        // Every file has size 1000 and sample rate 44100; the default length of 240 seconds equals
        // the track's duration.
        SoulseekFile F(string name, int? bitRate, int? length = 240) => new(@"@@standin\Artist\" + name, 1000, bitRate, 44100, length);
        SearchResponse[] responses =
        [
            new("peer1", [
                F("Artist - Rockn Roll.mp3", 320),
                F("Artist - Rock'n Roll (Extended).mp3", 320, 400),
                F("Artist - Rock'n Roll.flac", null),
                F("Artist - Rock'n Roll (Radio Mix).mp3", 320),
                F("Artist - Rock'n Roll 256.mp3", 256),
                F("Artist - Rock'n Roll unknown.mp3", null),
                F("Artist - Rock'n Roll long.mp3", 320, 250),
                F("Artist - Rolling.mp3", 320),
            ]),
            new("peer2", [new SoulseekFile(@"@@standin\Other\Other - Rock'n Roll.mp3", 1000, 320, 44100, 240)]),
        ];
        await using var service = new SoulseekDownloadService();

        var result = service.FilterResponses("Artist Rock'n Roll", responses, track, QualityFilter.Default);

        // Of nine files only two remain: the .flac and the 256 kbps copy fall under the default
        // reject rule "flac,wav,mp3<320", and peer2's file names another artist. The Extended
        // version ranks first, in line with "extended" being a default preferred phrase.
        Assert.Equal(["Artist - Rock'n Roll (Extended).mp3", "Artist - Rockn Roll.mp3"],
            result.Candidates.Select(c => RejectedSource.RemoteBaseNameOf(c.File.Filename)).ToList());
        Assert.True(result.HadMatchingCandidate);
        // Each candidate keeps the query that found it.
        Assert.Equal("Artist Rock'n Roll", result.Candidates[0].Query);
    }

    [Fact]
    public async Task An_artist_written_with_diacritics_matches_files_named_without_them()
    {
        var track = new PlaylistTrack("Hoppipolla", ["Sigur Rós"], TimeSpan.FromSeconds(240), "sp1", "Set", "");
        // Only a file named without the accent is offered, so a match has to fold "Rós" to "Ros".
        SearchResponse[] responses = [new("peer1", [new SoulseekFile(@"@@standin\Sigur Ros\Sigur Ros - Hoppipolla.mp3", 1000, 320, 44100, 240)])];
        await using var service = new SoulseekDownloadService();

        var result = service.FilterResponses("Sigur Ros Hoppipolla", responses, track, QualityFilter.Default);

        Assert.Equal("Sigur Ros - Hoppipolla.mp3", RejectedSource.RemoteBaseNameOf(Assert.Single(result.Candidates).File.Filename));
    }

    [Fact]
    public async Task Query_variants_run_in_order_until_one_finds_files()
    {
        var track = new PlaylistTrack("Córąż!", ["Kałasznikow"], TimeSpan.FromSeconds(200), "sp1", "Set", "");
        var tried = new List<(string Query, string Variant)>();

        var result = await SoulseekDownloadService.RunVariantsAsync(track,
            (query, variant, _) =>
            {
                tried.Add((query, variant));
                // No attempt returns files, so all five variants run; only "tytul" reports a
                // matching candidate, and that flag is still true in the combined result.
                return Task.FromResult(new SearchAttemptResult([], variant == "tytul"));
            },
            _ => Task.CompletedTask, CancellationToken.None);

        // Diacritics are dropped in the fourth query (ó, ą, ż and ł lose their marks) and the "!"
        // only in the fifth.
        Assert.Equal(
            [("Kałasznikow Córąż!", "pelna"), ("Córąż!", "tytul"), ("Kałasznikow", "artysta"),
             ("Kalasznikow Coraz!", "bez-diakrytykow"), ("Kalasznikow Coraz", "bez-znakow-specjalnych")],
            tried);
        Assert.Empty(result.Candidates);
        Assert.True(result.HadMatchingCandidate);
    }

    /// <summary>
    /// Normalize lowercases, strips diacritics including letters such as Ł, Đ and ø, drops
    /// apostrophes straight or curly and marks like "!" and "&amp;", lets separators such as "/"
    /// and the dash become single spaces, and trims the ends.
    /// </summary>
    [Theory]
    [InlineData("Rock'n Roll!", "rockn roll")]
    [InlineData("  Łódź – Kraków’s  ", "lodz krakows")]
    [InlineData("Sigur Rós/Ólsen", "sigur ros olsen")]
    [InlineData("Đorđe & Søren", "dorde soren")]
    [InlineData("", "")]
    public void Names_normalise_to_one_comparable_form(string text, string expected)
        => Assert.Equal(expected, IdentityResolver.Normalize(text));
}
