/*
 * Runs the dashboard as an ASP.NET Core host that serves the browser interface from wwwroot and a
 * JSON API beside it. Main builds the shared objects once before the web app exists: paths,
 * service health, settings, the credential store, and the export and folder services. Every
 * endpoint closes over those same instances for the life of the process. Account saves, clears and
 * tests feed ServiceHealth and notify the download queue. Every settings write goes through one
 * lock, and error replies carry an ApiText message together with a text key or code.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using EvdaVo.HydraTION;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Dashboard;
using EvdaVo.HydraTION.Dashboard.Services;
using EvdaVo.HydraTION.Export;
using EvdaVo.HydraTION.I18n;
using EvdaVo.HydraTION.KnownErrors;
using EvdaVo.HydraTION.Logging;
using EvdaVo.HydraTION.Metadata;
using EvdaVo.HydraTION.Services;
using EvdaVo.HydraTION.Tags;

/// <summary>
/// Serwer lokalnego dashboardu: usługa HTTP dla interfejsu w przeglądarce.
/// </summary>
public partial class Program
{
    public static async Task<int> Main(string[] args)
    {
        // Logging is set up first so every later start-up step can write to it; the flush sends
        // the start-up lines out before the web host is built.
        var version = AppReleaseVersion.Current;
        Log.Init(new LogConfig { Mode = LogMode.Both }, AppContext.BaseDirectory, version);
        // Only this builder's Configuration is used. It supplies keys such as
        // Spotify:TestPlaylistId and is passed both to CredentialsStore and into the web builder
        // below.
        var createBuilder = UserSecretsProject.CreateApplicationBuilder(args);
        Log.Info("mode=Dashboard proc=" + Environment.ProcessPath);
        Log.Info("App version: " + version);
        Log.Info($"Environment: baseDirectory={AppContext.BaseDirectory}; currentDirectory={Environment.CurrentDirectory}");
        DashboardPaths.LogAppPaths(repo => Log.Info($"Environment: repo={repo}"));
        Log.Flush();

        var repoRoot = DashboardPaths.RepoRoot;
        var quarantineRoot = DashboardPaths.QuarantineRoot;
        var definitionIndex = new DefinitionIndexSource(repoRoot);
        var serviceHealth = new ServiceHealth(repoRoot);
        var settings = AppSettings.Load(repoRoot);
        var config = createBuilder.Configuration;
        var credentialsStore = new CredentialsStore(repoRoot, config);

        var builder = WebApplication.CreateBuilder(ApplicationBuilderOptions(args));
        DashboardWebHost.ConfigureLoopbackWebHost(builder);
        // The settings JSON is added after the first configuration, so a key present in both takes
        // its value from the settings file. It is optional, so a missing file is not an error at
        // start-up.
        builder.Configuration
            .AddConfiguration(config)
            .AddJsonFile(DashboardPaths.SettingsPath, optional: true, reloadOnChange: true);
        builder.Host.UseContentRoot(DashboardPaths.RepoRoot);

        builder.Services.AddRouting();
        builder.Services.AddHttpClient();
        // These are registered as ready-made instances and resolved back right after Build, so
        // dependency injection and the endpoint closures share the same objects.
        builder.Services.AddSingleton(new ErrorJournal(DashboardPaths.ErrorJournalPath));
        builder.Services.AddSingleton(credentialsStore);
        // Local analysis gets its own client with a 30-minute timeout instead of one from
        // AddHttpClient.
        builder.Services.AddSingleton(new LocalAnalysisMetadataProvider(new HttpClient { Timeout = TimeSpan.FromMinutes(30) }));
        builder.Services.AddSingleton(new QueueHost());

        var app = builder.Build();
        var errorJournal = app.Services.GetRequiredService<ErrorJournal>();
        // The journal is attached to Log as soon as it exists; the footer endpoint reads its
        // Critical entry.
        Log.AttachErrorJournal(errorJournal);
        var localAnalysis = app.Services.GetRequiredService<LocalAnalysisMetadataProvider>();
        var queue = app.Services.GetRequiredService<QueueHost>();
        var wwwroot = Path.Combine(app.Environment.ContentRootPath, "wwwroot");
        app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(wwwroot) });
        // Every endpoint that writes settings takes this lock: the pin, definition, language and
        // reimport-mode endpoints.
        var settingsLock = new object(); // zapisy ustawień — bez pomieszania plików przy równoległych żądaniach
        var exportService = new ExportService(settings.ExportProfiles);
        // The folder service gets the forbidden writable paths found by the runtime diagnostics,
        // as a set.
        var exportFolders = new ExportFoldersService(
            exportService, ForbiddenFolders.Current(RuntimeDiagnostics.ForbiddenWritablePaths().AsSet()), repoRoot);
        // Availability is checked once here. The footer and settings endpoints report this
        // start-up value, and nothing in this method checks it again.
        var exportAvailable = exportService.IsAvailable(out var exportUnavailableReason);

        // From here on, log lines go to the Service channel.
        Log.SetChannel(Log.LogChannel.Service);
        if (!exportAvailable) Log.Info($"Export niedostępny: {exportUnavailableReason}");
        foreach (var profile in exportService.Profiles)
            Log.Info($"Eksport [{profile.Id}]: wybór Rekordboksa: {DescribeRekordboxChoice(profile)}");
        // Both flags are captured before any request can create the settings file or database.
        // They feed the "fresh" flag in /api/settings.
        var databaseExistedAtStart = BackendDatabase.ExistingDatabasePath(repoRoot) is not null;
        var settingsFileExistedAtStart = File.Exists(DashboardPaths.SettingsPath);
        // One diagnostics instance is shared by every Spotify test request.
        var spotifyDiag = new EvdaVo.HydraTION.Services.SpotifyDiagnostics();


        // RunAsync returns only when the host shuts down; Main then exits with 0.
        await app.RunAsync();
        return 0;
    }
}
