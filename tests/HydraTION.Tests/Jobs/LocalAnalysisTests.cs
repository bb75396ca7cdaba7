/*
 * Local audio analysis through the program as Main joins it, with the analysis stand-in in
 * stubs/analysis (MELDALIX_HYDRATION_ANALYSIS_ROOT, MELDALIX_HYDRATION_SETUP_SCRIPT) and a temporary
 * HYDRATION_HOME: the status names the setup script, the install runs it, the waveform peaks of a
 * WAV made here are computed once and then answered from the cache, and a metadata refresh gets BPM
 * and key from the local-analysis provider; the service health shows the analysis working, and its
 * error once the analyser's python cannot import numpy. When the setup script fails (HYDRATION_HOME
 * under a plain file, where it cannot make the venv) the install answers analysis_install_failed.
 */
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using HydraTION.Tests.Domain;
using HydraTION.Tests.Start;

namespace HydraTION.Tests.Jobs;

[Collection(nameof(StartCollection))]
public sealed class LocalAnalysisTests : IDisposable
{
    /// <summary>
    /// Every variable set here, in the constructor or in a test, is undone in Dispose; xUnit builds
    /// a new instance for each test, so each test gets its own values and its own home folder.
    /// </summary>
    private readonly EnvironmentVariables _variables = new();
    /// <summary>
    /// The install builds the analyser's venv under this folder, which is why the first test can
    /// reach venv/bin/python here; Dispose deletes it recursively.
    /// </summary>
    private readonly DirectoryInfo _home = Directory.CreateTempSubdirectory("hydration-home-");

    public LocalAnalysisTests()
    {
        var analysis = Path.Combine(RepoRoot(), "stubs", "analysis");
        _variables.Set("MELDALIX_HYDRATION_ANALYSIS_ROOT", analysis);
        _variables.Set("MELDALIX_HYDRATION_SETUP_SCRIPT", Path.Combine(analysis, "setup.sh"));
        _variables.Set("HYDRATION_HOME", _home.FullName);
        _variables.Set("Metadata__MusicBrainzBaseUrl", StandIn.Url + "/musicbrainz/ws/2");
    }

    public void Dispose()
    {
        _variables.Dispose();
        _home.Delete(recursive: true);
    }

    [Fact, SupportedOSPlatform("linux")]
    public async Task Analysis_installs_and_gives_peaks_and_tempo()
    {
        // The dashboard is started after the constructor set the variables, so the program reads
        // them at start.
        using var app = new TempDashboard();
        var (status, body) = await app.Json(HttpMethod.Get, "/api/analysis");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.EndsWith("setup.sh", body.GetProperty("setupScript").GetString());
        Assert.True(body.GetProperty("canInstall").GetBoolean());
        Assert.Equal(System.Text.Json.JsonValueKind.Null, body.GetProperty("filesProblem").ValueKind);

        (status, body) = await app.Json(HttpMethod.Post, "/api/analysis/install");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(body.GetProperty("installed").GetBoolean());
        Assert.Contains("local analysis ready", body.GetProperty("log").GetString());

        // Session routes find files by session name, so the Beats folder under .music/quarantine
        // is the session the peaks and metadata routes below address as Beats.
        var folder = Directory.CreateDirectory(Path.Combine(app.Root.FullName, ".music", "quarantine", "Beats")).FullName;
        // The second argument is the tempo the metadata check expects back: Copper Wire is written
        // at 90 and the local provider must report bpm 90 within 1.0.
        Wav.Write(Path.Combine(folder, "Nova Drift - Harbour Lights.wav"), 120, 12);
        Wav.Write(Path.Combine(folder, "Kestrel Unit - Copper Wire.wav"), 90, 12);
        foreach (var file in new[] { "Nova Drift - Harbour Lights.wav", "Kestrel Unit - Copper Wire.wav" })
        {
            // The first request computes 300 peaks and says cached false; the identical second
            // request must be answered from the cache.
            var peaks = "/api/sessions/Beats/peaks?count=300&file=" + Uri.EscapeDataString(file);
            (status, body) = await app.Json(HttpMethod.Get, peaks);
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.False(body.GetProperty("cached").GetBoolean());
            Assert.Equal(300, body.GetProperty("peaks").GetArrayLength());
            (_, body) = await app.Json(HttpMethod.Get, peaks);
            Assert.True(body.GetProperty("cached").GetBoolean());
        }
        (status, body) = await app.Json(HttpMethod.Get, "/api/sessions/Beats/peaks?file=missing.wav");
        Assert.Equal(HttpStatusCode.NotFound, status);
        Assert.Equal("file_not_in_session", body.GetProperty("textCode").GetString());

        (status, body) = await app.Json(HttpMethod.Post, "/api/sessions/Beats/metadata?file=" + Uri.EscapeDataString("Kestrel Unit - Copper Wire.wav"));
        Assert.Equal(HttpStatusCode.OK, status);
        var local = body.GetProperty("providers").GetProperty("local");
        Assert.Equal("Ok", local.GetProperty("status").GetString());
        Assert.Equal(90, local.GetProperty("fragment").GetProperty("bpm").GetDouble(), 1.0);
        Assert.NotNull(local.GetProperty("fragment").GetProperty("key").GetString());
        // After a successful analysis the analysis service's health reads Worked.
        Assert.Equal("Worked", (await AnalysisHealth(app)).GetProperty("state").GetString());

        // An analyser python without numpy: the next analysis fails and the health shows its error.
        var python = Path.Combine(_home.FullName, "venv", "bin", "python");
        // Deleting first replaces the file itself; if venv/bin/python is a symlink, writing to it
        // would write through to the interpreter it points at.
        File.Delete(python);
        // python3 -S skips the site module, so the site-packages that hold numpy are not on the
        // import path.
        File.WriteAllText(python, "#!/bin/sh\nexec /usr/bin/python3 -S \"$@\"\n");
        File.SetUnixFileMode(python, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // A new file has no cached peaks, so this request has to run the broken analyser.
        Wav.Write(Path.Combine(folder, "Late Tram - Blue Hour.wav"), 100, 12);
        (status, _) = await app.Json(HttpMethod.Get, "/api/sessions/Beats/peaks?file=" + Uri.EscapeDataString("Late Tram - Blue Hour.wav"));
        Assert.NotEqual(HttpStatusCode.OK, status);
        var health = await AnalysisHealth(app);
        // failedClass names the provider that failed, here the local one.
        Assert.Equal(("Error", "local"), (health.GetProperty("state").GetString(), health.GetProperty("failedClass").GetString()));
        Assert.Contains("numpy", health.GetProperty("error").GetString());
    }

    private static async Task<System.Text.Json.JsonElement> AnalysisHealth(TempDashboard app) =>
        (await app.Json(HttpMethod.Get, "/api/services/health")).Body.GetProperty("services").EnumerateArray()
            .Single(s => s.GetProperty("service").GetString() == "analysis");

    [Fact]
    public async Task A_failing_setup_script_gives_analysis_install_failed()
    {
        // HYDRATION_HOME then lies under a regular file, so the setup script cannot create it,
        // while _home itself stays a folder that Dispose can delete.
        var plainFile = Path.Combine(_home.FullName, "not-a-folder");
        File.WriteAllText(plainFile, "");
        // Set before the dashboard starts, so this value replaces the constructor's for this test.
        _variables.Set("HYDRATION_HOME", Path.Combine(plainFile, "home"));
        using var app = new TempDashboard();

        var (status, body) = await app.Json(HttpMethod.Post, "/api/analysis/install");

        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("analysis_install_failed", body.GetProperty("textCode").GetString());
        Assert.Contains("cannot create", body.GetProperty("log").GetString());
    }

    /// <summary>
    /// CallerFilePath gives this source file's path at compile time; three levels up from
    /// tests/HydraTION.Tests/Jobs is the repository root that holds stubs.
    /// </summary>
    private static string RepoRoot([CallerFilePath] string source = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source)!, "..", "..", ".."));
}
