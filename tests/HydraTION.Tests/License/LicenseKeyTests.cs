/*
 * Key codec rules: the accepted shapes normalise to one canonical form, malformed input and a
 * wrong checksum are refused, and the client build refuses to mint keys. The well-formed body is
 * assembled at run time with the library's own LicenseKey.Checksum.
 */
using EvdaVo.License.Core;

namespace HydraTION.Tests.License;

public class LicenseKeyTests
{
    private static readonly string Body = LicenseKey.Alphabet[..LicenseKey.RandomSymbols]
        + LicenseKey.Checksum(LicenseKey.Alphabet.AsSpan(0, LicenseKey.RandomSymbols));

    internal static string WellFormed() =>
        LicenseKey.Prefix + string.Concat(Enumerable.Range(0, 6).Select(i => "-" + Body.Substring(i * 4, 4)));

    public static TheoryData<string> Shapes =>
        [WellFormed(), Body, " " + WellFormed().ToLowerInvariant().Replace('-', ' ') + " "];

    [Theory]
    [MemberData(nameof(Shapes))]
    public void Accepted_shapes_normalise_to_the_canonical_key(string input)
    {
        Assert.Equal(LicenseKeyParseResult.Valid, LicenseKey.TryParse(input, out var canonical));
        Assert.Equal(WellFormed(), canonical);
    }

    [Fact]
    public void A_changed_symbol_fails_the_checksum()
    {
        var changed = (Body[0] == '2' ? "3" : "2") + Body[1..];
        Assert.Equal(LicenseKeyParseResult.ChecksumMismatch, LicenseKey.TryParse(changed, out var canonical));
        Assert.Empty(canonical);
    }

    [Theory]
    [InlineData("")]
    [InlineData("   ")]
    [InlineData("FLMI-2345")]
    [InlineData("FLMI-0000-1111-OOOO-IIII-2222-3333")]
    public void Malformed_input_is_refused(string input) =>
        Assert.Equal(LicenseKeyParseResult.Malformed, LicenseKey.TryParse(input, out _));

    [Fact]
    public void Overlong_input_is_refused() =>
        Assert.Equal(LicenseKeyParseResult.Malformed, LicenseKey.TryParse(WellFormed() + new string(' ', 128), out _));

    [Fact]
    public void The_client_build_does_not_mint_keys() =>
        Assert.Throws<NotSupportedException>(() => LicenseKey.Generate());
}
