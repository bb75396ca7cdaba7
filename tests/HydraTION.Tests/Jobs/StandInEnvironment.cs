/*
 * The process environment the Cosine, error-journal and accounts job tests start the program in:
 * a temporary data folder (HYDRATION_ROOT), a temporary user-secrets file (APPDATA, which the
 * user-secrets path prefers over HOME), the licence server, Cosine, Discogs and Beatport settings
 * pointing at the in-process stand-in, and the Soulseek, Spotify and yt-dlp stand-ins on local
 * folders. Dispose puts the variables back and removes the folders.
 */
using System.Reflection;
using System.Text.Json;
using HydraTION.Tests.Domain;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration.UserSecrets;

namespace HydraTION.Tests.Jobs;

internal sealed class StandInEnvironment : IDisposable
{
    private static readonly string[] Variables =
    [
        "HYDRATION_ROOT", "APPDATA", "License__ServerUrl", "License__SubscriptionEnforcement", "Cosine__BaseUrl",
        "Metadata__DiscogsBaseUrl", "Metadata__BeatportBaseUrl", "Metadata__MusicBrainzBaseUrl",
        "SOULSEEK_STANDIN_SHARE", "SPOTIFY_STANDIN_DATA", "YTDLP_STANDIN_SOURCE",
    ];

    private readonly Dictionary<string, string?> _saved = Variables.ToDictionary(v => v, Environment.GetEnvironmentVariable);
    private readonly TempFolder _dir = new();

    public string Root { get; }
    public string SecretsPath { get; }
    public string Share { get; }
    public string VideoSource { get; }

    public StandInEnvironment(object? secrets = null)
    {
        Root = _dir.Sub("root");
        Share = _dir.Sub("share");
        VideoSource = _dir.Sub("videos");
        var appData = _dir.Sub("appdata");
        var id = typeof(Program).Assembly.GetCustomAttribute<UserSecretsIdAttribute>()!.UserSecretsId;
        SecretsPath = Path.Combine(appData, "Microsoft", "UserSecrets", id, "secrets.json");
        if (secrets is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SecretsPath)!);
            File.WriteAllText(SecretsPath, JsonSerializer.Serialize(secrets));
        }
        Directory.CreateDirectory(Path.Combine(Root, ".music"));
        File.WriteAllText(Path.Combine(Root, ".music", "settings.json"), JsonSerializer.Serialize(new
        {
            cosine = new { ytDlpPath = Path.Combine(AppContext.BaseDirectory, "stubs", "yt-dlp", "yt-dlp") },
        }));

        Environment.SetEnvironmentVariable("HYDRATION_ROOT", Root);
        Environment.SetEnvironmentVariable("APPDATA", appData);
        Environment.SetEnvironmentVariable("License__ServerUrl", StandIn.Url);
        Environment.SetEnvironmentVariable("License__SubscriptionEnforcement", null);
        Environment.SetEnvironmentVariable("Cosine__BaseUrl", StandIn.Url + "/cosine/api/v1");
        Environment.SetEnvironmentVariable("Metadata__DiscogsBaseUrl", StandIn.Url + "/discogs");
        Environment.SetEnvironmentVariable("Metadata__BeatportBaseUrl", StandIn.Url + "/beatport/v4");
        Environment.SetEnvironmentVariable("Metadata__MusicBrainzBaseUrl", StandIn.Url + "/musicbrainz/ws/2");
        Environment.SetEnvironmentVariable("SOULSEEK_STANDIN_SHARE", Share);
        Environment.SetEnvironmentVariable("SPOTIFY_STANDIN_DATA", _dir.Sub("spotify"));
        Environment.SetEnvironmentVariable("YTDLP_STANDIN_SOURCE", VideoSource);
    }

    public WebApplicationFactory<Program> Start() => new();

    public void Dispose()
    {
        foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
        _dir.Dispose();
    }
}
