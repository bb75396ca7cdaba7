/*
 * The credentials store on a temporary secrets file, without a keychain: nested and flat JSON are
 * read alike, a save rewrites the whole file owner-only, and an unreadable file is moved aside
 * under a fresh name so the store starts empty and can still save.
 */
using System.Text.Json.Nodes;
using EvdaVo.HydraTION.Dashboard.Services;

namespace HydraTION.Tests.Dashboard;

public sealed class CredentialsStoreSecretsFileTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, deleted in Dispose, so a secrets file from
    /// one test never reaches another.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("secrets-").FullName;
    private string SecretsPath => Path.Combine(_dir, "secrets.json");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Nested_sections_are_read_as_colon_keys()
    {
        // Spotify is written as a nested object and Soulseek as a flat colon key, so one file
        // exercises both shapes; Soulseek has a username but no password.
        File.WriteAllText(SecretsPath, """{"Spotify":{"ClientId":"id","ClientSecret":"secret"},"Soulseek:Username":"user"}""");

        var store = CredentialsStore.ForPath(SecretsPath, null);

        Assert.Null(store.LoadProblem);
        Assert.Equal(("id", "secret"), store.SpotifyCredentials);
        // With a username but no password the Soulseek pair is null, yet View still shows the
        // username on its own.
        Assert.Null(store.SoulseekCredentials);
        Assert.Equal("user", store.View().SoulseekUsername);
        Assert.Equal("off", store.KeychainProbeAtStart);
        Assert.Null(store.KeychainStartupLine());
    }

    [Fact]
    public void Update_writes_the_whole_file_and_a_new_store_reads_it_back()
    {
        var store = CredentialsStore.ForPath(SecretsPath, null);
        // The secret has surrounding spaces and the Discogs token is whitespace only; the saved
        // file must hold the trimmed secret and no Discogs key at all.
        store.Update("id", " secret ", "user", "pass", discogsToken: "  ");

        var saved = JsonNode.Parse(File.ReadAllText(SecretsPath))!.AsObject();
        Assert.Equal("secret", (string?)saved["Spotify:ClientSecret"]);
        Assert.False(saved.ContainsKey("Discogs:Token"));
        // File.GetUnixFileMode is not supported on Windows, so the owner-only mode is checked only
        // elsewhere.
        if (!OperatingSystem.IsWindows())
            Assert.Equal(CredentialsStore.SecretsFileMode, File.GetUnixFileMode(SecretsPath));

        var reread = CredentialsStore.ForPath(SecretsPath, null);
        Assert.NotNull(reread.Current);
        Assert.Equal(("user", "pass"), reread.SoulseekCredentials);

        // Clearing only Spotify must rewrite the file with Soulseek still in it, as two fresh
        // stores reading from disk confirm.
        reread.Clear(spotify: true, soulseek: false);
        Assert.Null(CredentialsStore.ForPath(SecretsPath, null).SpotifyCredentials);
        Assert.Equal(("user", "pass"), CredentialsStore.ForPath(SecretsPath, null).SoulseekCredentials);
    }

    /// <summary>
    /// The three inputs cover broken JSON, an array at the root and a number where a string is
    /// expected.
    /// </summary>
    [Theory]
    [InlineData("{ not json")]
    [InlineData("""["a","b"]""")]
    [InlineData("""{"Spotify":{"ClientId":5}}""")]
    public void An_unreadable_file_is_set_aside_and_saving_stays_allowed(string content)
    {
        File.WriteAllText(SecretsPath, content);

        var store = CredentialsStore.ForPath(SecretsPath, null);

        Assert.Equal("HYD-010", store.LoadProblem?.Code);
        Assert.False(File.Exists(SecretsPath));
        // Exactly one set-aside file must match the name pattern, and it must hold the original
        // bytes unchanged.
        var aside = Assert.Single(Directory.GetFiles(_dir, "secrets.json.uszkodzony-*"));
        Assert.Equal(content, File.ReadAllText(aside));
        Assert.Null(store.SpotifyCredentials);

        // Saving after a set-aside creates a new file at the original path and leaves the
        // set-aside copy untouched.
        store.Update("id", "secret", "", "");
        Assert.Equal(("id", "secret"), CredentialsStore.ForPath(SecretsPath, null).SpotifyCredentials);
        Assert.Equal(content, File.ReadAllText(aside));
    }
}
