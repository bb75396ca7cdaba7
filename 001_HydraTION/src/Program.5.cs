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

        // The quality defaults are flattened to comma-joined strings, and the quality rules go
        // through QualityRuleText. spotifyTestPlaylistConfigured is false when the key is missing
        // or only whitespace.
        app.MapGet("/api/bootstrap", () =>
        {
            return Results.Ok(new
            {
                quarantineRoot,
                hasCredentials = credentialsStore.Current is not null,
                spotifyTestPlaylistConfigured = !string.IsNullOrWhiteSpace(config["Spotify:TestPlaylistId"]),
                botVersion = EvdaVo.HydraTION.Data.BotVersion.Current,
                appVersion = AppReleaseVersion.Current,
                canOpenExternal = CanOpenExternal(),
                defaults = new
                {
                    preferPhrases = string.Join(",", QualityFilter.Default.PreferPhrases),
                    rejectPhrases = string.Join(",", QualityFilter.Default.RejectPhrases),
                    preferQuality = string.Join(",", QualityFilter.Default.PreferQualityRules.Select(QualityRuleText)),
                    rejectQuality = string.Join(",", QualityFilter.Default.RejectQualityRules.Select(QualityRuleText)),
                },
            });
        });

        app.MapGet("/api/accounts", () => Results.Ok(credentialsStore.View()));
        // Credentials are stored first, so if Update throws, health and the queue are left as they
        // were. Then health is forgotten only for the services this body carries new credentials
        // for, and the queue is told. The reply is the fresh account view.
        app.MapPut("/api/accounts", (AccountsUpdate body) =>
        {
            try
            {
                credentialsStore.Update(
                    body.SpotifyClientId, body.SpotifyClientSecret,
                    body.SoulseekUsername, body.SoulseekPassword, body.DiscogsToken,
                    body.BeatportUsername, body.BeatportPassword, body.CosineClubApiKey);
                foreach (var service in ServiceHealth.ServicesWithNewCredentials(
                             body.SpotifyClientId, body.SpotifyClientSecret,
                             body.SoulseekUsername, body.SoulseekPassword, body.DiscogsToken,
                             body.BeatportUsername, body.BeatportPassword, body.CosineClubApiKey))
                    serviceHealth.Forget(service);
                queue.NotifyCredentialsChanged();
            }
            catch (KnownErrorException ex)
            {
                return AccountsConflict(ex);
            }
            catch (SecretStoreRefusedException ex)
            {
                return SecretStoreRefused(ex);
            }
            return Results.Ok(credentialsStore.View());
        });
        // Each flag both clears that service's credentials and forgets its health. Note that
        // Cosine Club's health key is "cosine", the same name the test route uses.
        app.MapPost("/api/accounts/clear", (AccountsClear body) =>
        {
            try
            {
                credentialsStore.Clear(body.Spotify, body.Soulseek, body.Discogs, body.Beatport, body.CosineClub);
                if (body.Spotify) serviceHealth.Forget("spotify");
                if (body.Soulseek) serviceHealth.Forget("soulseek");
                if (body.Discogs) serviceHealth.Forget("discogs");
                if (body.Beatport) serviceHealth.Forget("beatport");
                if (body.CosineClub) serviceHealth.Forget("cosine");
                queue.NotifyCredentialsChanged();
            }
            catch (KnownErrorException ex)
            {
                return AccountsConflict(ex);
            }
            catch (SecretStoreRefusedException ex)
            {
                return SecretStoreRefused(ex);
            }
            return Results.Ok(credentialsStore.View());
        });

        // Builds the 409 body from the catalogue entry for the exception, if there is one. With no
        // catalogue entry, the key is msg.err.accounts_not_saved with a detail parameter set to
        // ex.Message; code, catalogTitle and errorId are null and shown is false. With an entry
        // titled T, the key is msg.err.accounts_not_saved_catalog with title=T, and code, id and
        // the Modal flag come from that entry.
        IResult AccountsConflict(KnownErrorException ex)
        {
            var catalog = ApiCatalog(ex);
            var title = catalog?.Title;
            var textKey = title is null
                ? "msg.err.accounts_not_saved"
                : "msg.err.accounts_not_saved_catalog";
            var textParams = title is null
                ? ConsoleText.Args(("detail", ex.Message))
                : ConsoleText.Args(("title", title));
            return Results.Json(new
            {
                error = ApiText.Pl(textKey, textParams),
                textKey,
                @params = textParams,
                code = catalog?.Code,
                catalogTitle = catalog?.Title,
                shown = catalog?.Modal ?? false,
                errorId = catalog?.Id,
            }, statusCode: StatusCodes.Status409Conflict);
        }

        // The health epoch is read before the test is awaited and passed with every report from
        // this request. It is null for a service name that ServiceHealth.Services does not list.
        app.MapPost("/api/accounts/{service}/test", async (string service) =>
        {
            long? epoch = ServiceHealth.Services.Contains(service) ? serviceHealth.Epoch(service) : null;
            try
            {
                switch (service)
                {
                    case "spotify":
                        {
                            // If TestSpotifyAsync returns, the token check always counts as
                            // passed. A playlist failure is reported on its own. playlist and
                            // playlist_items are marked passed only when the playlist was tested
                            // without failure; with no test playlist, only the token is reported.
                            var result = await credentialsStore.TestSpotifyAsync(
                                spotifyDiag, config["Spotify:TestPlaylistId"]);
                            serviceHealth.Report("spotify", "token", true, epoch: epoch);
                            if (result.PlaylistFailure is { } playlistFailure)
                                serviceHealth.ReportSpotifyFailure(playlistFailure, epoch);
                            else if (result.PlaylistTested)
                            {
                                serviceHealth.Report("spotify", "playlist", true, epoch: epoch);
                                serviceHealth.Report("spotify", "playlist_items", true, epoch: epoch);
                            }
                            // The HTTP status comes from the result itself, so a Spotify test can
                            // return a non-200 reply without throwing.
                            var (code, payload) = result.ToApiResponse(SerializerOptions());
                            return Results.Json(payload, statusCode: code);
                        }
                    case "discogs":
                        {
                            var msg = await credentialsStore.TestDiscogsAsync();
                            serviceHealth.Report("discogs", "connection_test", true, epoch: epoch);
                            return Results.Ok(new { ok = true, username = msg });
                        }
                    case "beatport":
                        {
                            var msg = await credentialsStore.TestBeatportAsync();
                            serviceHealth.Report("beatport", "connection_test", true, epoch: epoch);
                            return Results.Ok(new { ok = true, username = msg });
                        }
                    case "cosine":
                        {
                            var msg = await credentialsStore.TestCosineClubAsync();
                            serviceHealth.Report("cosine", "connection_test", true, epoch: epoch);
                            return Results.Ok(new { ok = true, username = msg });
                        }
                    case "soulseek":
                        // While the queue is active, the Soulseek test is not run and no health is
                        // reported; the client gets a 409 with a text code.
                        if (queue.IsActive)
                            return Results.Conflict(new
                            {
                                error = ApiText.Pl("msg.api.soulseek_busy_downloading"),
                                textCode = "soulseek_busy_downloading",
                            });
                        await credentialsStore.TestSoulseekAsync();
                        serviceHealth.Report("soulseek", "connection_test", true, epoch: epoch);
                        return Results.Ok(new { ok = true });
                    // An unknown service name gives a 404 and never reaches the failure report
                    // below.
                    default:
                        return Results.NotFound();
                }
            }
            catch (Exception ex)
            {
                serviceHealth.ReportConnectionTestFailure(service, ex, epoch);
                return Results.BadRequest(ApiError.Localized(
                    ApiError.Body(ex.GetBaseException().Message, ex, "test_connection"), ex, SerializerOptions()));
            }
        });

        app.MapGet("/api/services/health", () =>
        {
            var accounts = credentialsStore.View();
            // A service counts as configured only when it has all of its parts. For example,
            // Spotify needs a non-empty client id and a stored secret, while Discogs and Cosine
            // Club need only a token or key. For analysis, "configured" means the local analysis
            // tool is installed.
            var configured = new Dictionary<string, bool>
            {
                ["spotify"] = accounts.SpotifyClientId.Length > 0 && accounts.SpotifyHasSecret,
                ["soulseek"] = accounts.SoulseekUsername.Length > 0 && accounts.SoulseekHasPassword,
                ["discogs"] = accounts.DiscogsHasToken,
                ["beatport"] = accounts.BeatportUsername.Length > 0 && accounts.BeatportHasPassword,
                ["cosine"] = accounts.CosineClubHasKey,
                ["analysis"] = localAnalysis.IsInstalled,
            };
            return Results.Ok(new
            {
                freshnessThresholdMinutes = (int)ServiceHealth.FreshnessThreshold.TotalMinutes,
                services = ServiceHealth.Services.Select(name => serviceHealth.Of(name, configured[name])),
            });
        });

        // The media stage comes from the accounts view. The export stage is "unavailable" when
        // export was unavailable at start-up, "off" when no collection folder is set, and
        // otherwise "ok" or "invalid" from a Rekordbox-role validation with no write probe. Only
        // the codes of error-severity findings are sent.
        app.MapGet("/api/footer-status", async (CancellationToken ct) =>
        {
            var critical = errorJournal.Critical;
            var accounts = credentialsStore.View();
            var media = MediaStage.State(accounts);
            IEnumerable<string> exportFindings = Array.Empty<string>();
            string export;
            try
            {
                // When the settings have no Export section, the default section supplies the
                // collection folder.
                var collection = (CurrentSettings().Export ?? ExportSettings.Default()).CollectionDirectory;
                if (!exportAvailable) export = "unavailable";
                else if (string.IsNullOrWhiteSpace(collection)) export = "off";
                else
                {
                    var validation = await exportFolders.ValidateAsync(collection, FolderRole.Rekordbox, false, null, ct);
                    export = validation.HasError ? "invalid" : "ok";
                    exportFindings = validation.Findings.Where(f => f.Severity == "error").Select(f => f.Code).ToList();
                }
            }
            catch (Exception) when (!ct.IsCancellationRequested) { export = "unknown"; }
            return Results.Ok(new
            {
                critical = critical is null ? null : new
                {
                    code = critical.Code,
                    title = critical.Title,
                    atUtc = critical.AtUtc,
                    occurrenceId = critical.Id,
                },
                stages = new { media, export, exportFindings },
            });
        });

        // Licence files are read from the build output folder and from ThirdParty under the
        // content root.
        app.MapGet("/api/third-party-licences", () => Results.Ok(new
        {
            files = ThirdPartyLicences.Read(AppContext.BaseDirectory, Path.Combine(app.Environment.ContentRootPath, "ThirdParty")),
        }));

        // fresh is true only when no language is set and neither the settings file nor the
        // database existed at start-up. languageSwitchAvailable is always true.
        app.MapGet("/api/settings", () => Results.Ok(new
        {
            language = CurrentSettings().Language,
            fresh = CurrentSettings().Language is null && !settingsFileExistedAtStart && !databaseExistedAtStart,
            settings = CurrentSettings(),
            providers = AppSettings.AllProviders,
            fields = AppSettings.Fields,
            defaults = AppSettings.DefaultPriorities(),
            exportFields = ExportSettings.AllFields,
            exportCommentParts = ExportSettings.AllCommentParts,
            exportAvailable,
            languageSwitchAvailable = true,
        }));

        // Checks run in order: an unknown kind, then a blank id, each gives a 400. When no
        // definition index is available, the reply is a zero-count result rather than an error.
        IResult DefinitionUsageResponse(string kind, string id)
        {
            if (!DefinitionUsage.TryParseKind(kind, out var parsedKind))
                return Results.BadRequest(new { code = "unknown_definition_kind" });
            if (string.IsNullOrWhiteSpace(id))
                return Results.BadRequest(new { code = "definition_id_required" });
            var index = definitionIndex.Current();
            if (index is null)
                return Results.Ok(new DefinitionUsageResult(DefinitionUsage.KindName(parsedKind), id, null, 0, false));
            return Results.Ok(DefinitionUsage.Count(quarantineRoot, parsedKind, id, index));
        }
        app.MapGet("/api/definitions/{kind}/{id}/usage", DefinitionUsageResponse);

        // Pinning runs under the settings lock. Both rejections, unknown item (404) and limit
        // reached (409, reporting 15), still return the stored pinned list so the interface can
        // show the real state.
        app.MapPut("/api/kreacje/{id}/pinned", (string id, KreacjaPinnedBody body) =>
        {
            (AppSettings.PinOutcome Outcome, List<string> Pinned) pin;
            lock (settingsLock)
                pin = AppSettings.SetKreacjaPinned(repoRoot, id, body.Pinned);
            switch (pin.Outcome)
            {
                case AppSettings.PinOutcome.UnknownKreacja:
                    return Results.NotFound(new
                    {
                        error = ApiText.Pl("msg.api.unknown_kreacja"),
                        textCode = "unknown_kreacja",
                        code = "unknown_kreacja",
                        kreacjePinned = pin.Pinned,
                    });
                case AppSettings.PinOutcome.LimitReached:
                    return Results.Conflict(new
                    {
                        error = ApiText.Pl("msg.api.pin_limit"),
                        textCode = "pin_limit",
                        code = "pin_limit",
                        limit = 15,
                        kreacjePinned = pin.Pinned,
                    });
                default:
                    return Results.Ok(new { kreacjePinned = pin.Pinned });
            }
        });

        // Settings are loaded from the repo inside the lock and handed to the operation. They are
        // saved through PersistStorageDefaults only when the status is Ok; otherwise the
        // operation's own settings are used for the reply, so the definition list is sent either
        // way.
        IResult DefinitionMutation(string kind, Func<AppSettings, DefinitionList, DefinitionWriteResult> operation)
        {
            if (!DefinitionWrites.TryParse(kind, out var list))
                return Results.BadRequest(new { code = "unknown_definition_kind" });
            DefinitionWriteResult result;
            AppSettings? written = null;
            lock (settingsLock)
            {
                result = operation(AppSettings.Load(repoRoot), list);
                if (result.Status == DefinitionWriteStatus.Ok) written = PersistStorageDefaults(result.Settings, true);
                else written = result.Settings;
            }
            // Any status other than NotFound or Conflict falls to the default 200, and saved is
            // true only for Ok. Within Conflict, a tag rejection is checked first, then the two
            // named codes; any other conflict code comes back as a plain 400 with its code and
            // name.
            switch (result.Status)
            {
                case DefinitionWriteStatus.NotFound:
                    return Results.NotFound(new { code = "definition_not_found" });
                case DefinitionWriteStatus.Conflict:
                    if (result.TagRejection is { } rejection)
                        return TagNameConflict(rejection);
                    if (result.Code == "duplicate_definition_name")
                    {
                        var nameArgs = ConsoleText.Args(("name", result.Name ?? ""));
                        return Results.BadRequest(new
                        {
                            error = ApiText.Pl("msg.api.duplicate_definition_name", nameArgs),
                            textCode = "duplicate_definition_name",
                            code = "duplicate_definition_name",
                            @params = nameArgs,
                        });
                    }
                    // formerNameOf comes straight from the write result and is passed to the
                    // client.
                    if (result.Code == "tag_name_exists")
                    {
                        var nameArgs = ConsoleText.Args(("name", result.Name ?? ""));
                        return Results.BadRequest(new
                        {
                            error = ApiText.Pl("msg.api.tag_name_exists", nameArgs),
                            textCode = "tag_name_exists",
                            code = "tag_name_exists",
                            @params = nameArgs,
                            formerNameOf = result.FormerNameOf,
                        });
                    }
                    return Results.BadRequest(new { code = result.Code, name = result.Name });
                default:
                    return Results.Ok(new
                    {
                        kind = DefinitionWrites.Name(list),
                        saved = result.Status == DefinitionWriteStatus.Ok,
                        definition = result.Definition,
                        renamedFrom = result.RenamedFrom,
                        definitions = DefinitionWrites.Of(written, list),
                    });
            }
        }

        // All four routes share DefinitionMutation. Each lambda gets the settings freshly loaded
        // under the lock and the parsed list kind.
        app.MapPost("/api/definitions/{kind}", (string kind, DefinitionInput body) =>
            DefinitionMutation(kind, (stored, list) => DefinitionWrites.Create(stored, list, body)));
        app.MapPut("/api/definitions/{kind}/{id}", (string kind, string id, DefinitionInput body) =>
            DefinitionMutation(kind, (stored, list) => DefinitionWrites.Update(stored, list, id, body)));
        app.MapDelete("/api/definitions/{kind}/{id}", (string kind, string id) =>
            DefinitionMutation(kind, (stored, list) => DefinitionWrites.Delete(stored, list, id)));
        app.MapPost("/api/definitions/{kind}/order", (string kind, DefinitionOrderInput body) =>
            DefinitionMutation(kind, (stored, list) => DefinitionWrites.Order(stored, list, body.Ids)));

        app.MapPost("/api/language", (LanguageBody body) =>
        {
            // A missing or unsupported language code is rejected before the lock is taken, so
            // nothing is written.
            if (body.Language is null || !I18nPacks.IsSupported(body.Language))
                return Results.BadRequest(new
                {
                    error = ApiText.Pl("msg.api.invalid_language"),
                    textCode = "invalid_language",
                    code = "invalid_language",
                });
            AppSettings saved;
            // Only Language changes on a copy of the current settings, and SaveKeepingStoredPins
            // writes it. The reply echoes the language as saved.
            lock (settingsLock)
                saved = (CurrentSettings() with { Language = body.Language }).SaveKeepingStoredPins(repoRoot);
            return Results.Ok(new { language = saved.Language });
        });

        app.MapPost("/api/export/reimport-mode", (ReimportModeBody body) =>
        {
            if (!ExportSettings.IsValidReimportMode(body.Mode))
                return Results.BadRequest(new { code = "invalid_reimport_mode" });
            AppSettings saved;
            lock (settingsLock)
            {
                var current = CurrentSettings();
                // A settings file with no Export section first gets the default section, then the
                // new mode. The reply falls back to "overwrite" if the saved settings still have
                // no Export section.
                var export = current.Export ?? ExportSettings.Default();
                saved = (current with { Export = export with { ReimportMode = body.Mode } }).SaveKeepingStoredPins(repoRoot);
            }
            return Results.Ok(new { mode = saved.Export?.EffectiveReimportMode ?? "overwrite" });
        });

        app.MapPost("/api/export/validate-folder", async (ValidateFolderBody body, CancellationToken ct) =>
        {
            // The role is matched without regard to case, so "Rekordbox" and "TRIBASE" both match.
            // A missing role becomes null through ?. and is rejected like any unknown role.
            FolderRole? role = body.Role?.ToLowerInvariant() switch
            {
                "rekordbox" => FolderRole.Rekordbox,
                "tribase" => FolderRole.Tribase,
                _ => null,
            };
            if (role is null)
                return Results.BadRequest(new
                {
                    error = ApiText.Pl("msg.api.unknown_role"),
                    textCode = "unknown_role",
                    code = "unknown_role",
                });
            // The write probe and the second path are passed on exactly as the client sent them.
            var validation = await exportFolders.ValidateAsync(body.Path, role.Value, body.ProbeWrite, body.OtherPath, ct);
            return Results.Ok(new
            {
                findings = validation.Findings,
                realPath = validation.RealPath,
                caseSensitive = validation.CaseSensitive,
            });
        });
        app.MapGet("/api/export/folders-info", async (CancellationToken ct) =>
            Results.Ok(await exportFolders.InfoAsync(ct)));
        app.MapPost("/api/export/acknowledge-same-folder", async (CancellationToken ct) =>
        {
            // message is returned as the code both when the shared folder is acknowledged and when
            // it is not; only an unconfirmed folder gives a 409 with a text.
            var (acknowledged, message) = await exportFolders.AcknowledgeSameFolderAsync(ct);
            return acknowledged
                ? Results.Ok(new { code = message })
                : Results.Conflict(new
                {
                    error = ApiText.Pl("msg.api.shared_folder_unconfirmed"),
                    textCode = "shared_folder_unconfirmed",
                    code = message,
                });
        });

        // RunAsync returns only when the host shuts down; Main then exits with 0.
        await app.RunAsync();
        return 0;
    }
}
