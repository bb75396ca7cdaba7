/*
 * The shipped texts and error catalogue: the English pack agrees with the Polish master, and the
 * embedded known-error catalogue loads and recognises a failure by the code it carries or by its
 * SQLite error code, anywhere in the cause chain.
 */
using EvdaVo.HydraTION.I18n;
using EvdaVo.HydraTION.KnownErrors;
using Microsoft.Data.Sqlite;

namespace HydraTION.Tests.Domain;

public sealed class CatalogueTests
{
    [Fact]
    public void English_pack_agrees_with_the_Polish_master()
        => Assert.Empty(I18nValidator.Check(I18nPacks.Get("pl"), I18nPacks.Get("en")));

    [Fact]
    public void Embedded_catalogue_recognises_known_failures()
    {
        var catalogue = KnownErrorCatalog.LoadEmbedded();

        var coded = new InvalidOperationException("wrapped", new KnownErrorException("HYD-010", "secrets unreadable"));
        var corrupt = new IOException("outer", new SqliteException("database disk image is malformed", 11));

        Assert.Equal("HYD-010", catalogue.Match(coded, "start")?.Code);
        Assert.Equal("HYD-007", catalogue.Match(corrupt, "start")?.Code);
        Assert.Null(catalogue.Match(new InvalidOperationException("nothing known"), "start"));
    }
}
