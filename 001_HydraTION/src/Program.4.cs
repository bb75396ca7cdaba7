/*
 * Wires the dashboard's helper functions and request pipeline around shared state: settings loaded
 * from the repository root under one lock, a download pool database context opened fresh for each
 * call, an error journal, the download queue and the licence gate. The helpers are handed to
 * services as delegates, so every call rereads settings and sees the latest saved values. Requests
 * pass through middleware in a fixed order: host check, track numbering after a successful session
 * write, API token, licence class, then the archived-session guard. Only then do the index page or
 * the licence actions answer.
 */
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using EvdaVo.HydraTION.Cosine;
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.Dashboard.Licensing;
using EvdaVo.HydraTION.Dashboard.Services;
using EvdaVo.HydraTION.I18n;
using EvdaVo.HydraTION.Metadata;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;
using EvdaVo.License.Client;

// The Volatile read pairs with the Volatile.Write in markHostStarted, so a crash on any thread
// sees whether the host had already started.
AppDomain.CurrentDomain.UnhandledException += (_, e) =>
	StartFailure.Handle(e.ExceptionObject as Exception, Volatile.Read(ref hostStarted), Volatile.Read(ref startJournal), Console.Error, Environment.Exit);

TaskScheduler.UnobservedTaskException += (_, e) =>
{
	// Peer network noise is only counted and is not journaled. Everything else is recorded, and
	// SetObserved runs in both cases.
	if (!errorJournal.CountPeerNoise(e.Exception))
	{
		errorJournal.Record(e.Exception, "zadanie w tle bez oczekiwania", "wyjatek", null, null, true, PeerNetworkNoise.IsPeerRefusal(e.Exception));
	}
	e.SetObserved();
};

// Each caller gets its own context and must dispose it, as the using statements below do.
DownloaderDbContext OpenDb()
{
	var d = new DownloaderDbContext(downloaderDbPath);
	d.ConfigureConnection();
	return d;
}
// Settings are reloaded from disk on every call, and the lock keeps a load from overlapping a save
// in RewriteDefinitions.
AppSettings Settings() { lock (settingsLock) return AppSettings.Load(repoRoot); }
void LogDuplicates(IReadOnlyList<string> duplicates)
{
	foreach (var dup in duplicates)
	{
		if (definitionsLog is not null)
		{
			definitionsLog.LogWarning("definition name duplicate {Duplicate}", dup);
		}
		else
		{
			Console.WriteLine($"  UWAGA: {dup}");
		}
	}
}
var categorization = () => CategorizationDictionary.From(Settings());
// Zapis definicji: blokada + przeładunek indeksu.
AppSettings RewriteDefinitions(AppSettings settings, bool definitionsWriter = false)
{
	// Unless the caller is the definitions writer, the definitions already on disk replace those
	// in the passed settings. A general settings save therefore keeps the stored definitions.
	// Invalidating the index afterwards makes its next use reflect the persisted result.
	lock (settingsLock)
	{
		if (!definitionsWriter && File.Exists(AppSettings.PathFor(repoRoot)))
		{
			settings = settings.WithDefinitionsFrom(AppSettings.Load(repoRoot));
		}
		var persisted = settings.SaveKeepingStoredPins(repoRoot);
		definitionIndex.Invalidate();
		return persisted;
	}
}
// Falls back to pl when the stored language is missing or unsupported.
string ServedLanguage() => I18nPacks.IsSupported(Settings().Language) ? Settings().Language! : "pl";
I18nPack I18n() => I18nPacks.Served(ServedLanguage(), w => Console.WriteLine($"  UWAGA: {w}"));
Action<AppSettings> saveAll = s => RewriteDefinitions(s);
Func<string, string?> djingName = id => Settings().DjingStyles.FirstOrDefault(d => d.Id == id)?.Name;
// Warns once per path and modification stamp. A file seen at stamp T1 warns once, repeat reports
// at T1 stay silent, and a rewrite to T2 warns again.
Action<string, string> reportUnreadable = (path, reason) =>
{
	var seenStamp = File.GetLastWriteTimeUtc(path);
	if (metadataLog is null)
	{
		return;
	}
	if (unreadableMetadataSeen.TryGetValue(path, out var known) && known == seenStamp)
	{
		return;
	}
	unreadableMetadataSeen[path] = seenStamp;
	metadataLog.LogWarning("metadata file unreadable, skipped (session still opens) path={Path} reason={Reason}", path, reason);
};
Action<string, string> reportUnreadableQuarantined = (from, to) =>
{
	if (metadataLog is null)
	{
		return;
	}
	metadataLog.LogWarning("unreadable metadata file set aside before write, nothing deleted from={From} to={To}", from, to);
};
var setsDjingName = (string id) => Settings().SetTimes?.FirstOrDefault(d => d.Id == id)?.Name;
Action<ReviewNotice> reportReview = n =>
{
	if (metadataLog is null)
	{
		return;
	}
	metadataLog.LogWarning("track review kind={Kind} session={Session} file={File} detail={Detail}",
		n.Kind, n.SessionName, n.FileName, n.Detail);
};
void PersistSettings() => RewriteDefinitions(Settings());
AnalyzerSettings AnalyzerOf() => Settings().Analyzer ?? AnalyzerSettings.Default();
// A null input returns null rather than an empty list. Ids without a live Kreacje entry are
// dropped and duplicates are removed in first-seen order. For example, [a, x, a] with only a alive
// gives [a].
List<string>? KreacjeIdsOf(List<string>? ids)
{
	if (ids is null) return null;
	var alive = Settings().Kreacje.Select(k => k.Id).ToHashSet();
	return ids.Where(alive.Contains).Distinct().ToList();
}
Action<Exception> analysisFailure = failure => serviceHealth.ReportAnalysis("local", failure);
// Provider order is Spotify (only with stored credentials), then MusicBrainz (always), Discogs
// (with a non-empty token), Beatport (with a stored login), and local analysis last. The list goes
// to MetadataService together with the configured field priorities.
MetadataService BuildMetadataService()
{
	var providers = new List<IMetadataProvider>();
	var creds = credentialsStore.Current;
	if (creds is not null)
	{
		providers.Add(new SpotifyMetadataProvider(creds.SpotifyClientId, creds.SpotifyClientSecret));
	}
	providers.Add(new MusicBrainzMetadataProvider());
	var discogsToken = credentialsStore.DiscogsToken;
	if (!string.IsNullOrEmpty(discogsToken))
	{
		providers.Add(new DiscogsMetadataProvider(discogsToken));
	}
	if (credentialsStore.Beatport is var beatport && beatport is not null)
	{
		providers.Add(new BeatportMetadataProvider(beatport.Value.Username, beatport.Value.Password));
	}
	providers.Add(localAnalysis);
	return new MetadataService(providers, Settings().FieldPriorities);
}
void Log(string line)
{
	// Either sink may be null, and the line goes to whichever ones exist.
	spotifyLog?.LogInformation("{Line}", line);
	queueRef?.Log(line);
}
int? ProcessFd() => searchTelemetryRef?.LastKnownFd;
void SearchLog(string line)
{
	if (searchLog is null)
	{
		return;
	}
	// Each line is prefixed with a UTC timestamp at millisecond precision.
	searchLog.LogWarning("{Line}", $"at={DateTimeOffset.UtcNow:yyyy-MM-ddTHH:mm:ss.fffZ} {line}");
}
long PeerSocketsRejected() => peerGate.Rejected;
void LogInformational(string line)
{
	if (searchLog is null) return;
	searchLog.LogInformation("{Line}", line);
}
long PeerNoiseTotal() => errorJournal.PeerNoiseTotal;
long PeerNoiseTimeouts() => errorJournal.PeerNoiseTimeouts;
long LocalSocketShortages() => errorJournal.LocalSocketShortages;
string? Config(string key) => config[key];
bool LicenseAllowsUnit(string unit) => licenseGate.Allow(OperationClassRegistry.ForUnit(unit));
IReadOnlyDictionary<string, PoolReader.CsvPool> CatalogPool(string key)
{
	using var db = OpenDb();
	return PoolReader.LoadSeededPools(db, key);
}
IReadOnlyDictionary<string, SuccessShare> SuccessShareMap(string folderKey)
{
	using var db = OpenDb();
	// A folder key with no pool session yields an empty map. Otherwise the async share query is
	// waited on synchronously so the method stays synchronous.
	var sessionId = db.Set<PoolSession>().AsNoTracking()
		.Where(x => x.FolderKey == folderKey).Select(x => (long?)x.Id).FirstOrDefault();
	return sessionId is { } realized ? SuccessShares.ForPoolAsync(db, realized, successSharePercentMinN).GetAwaiter().GetResult()
		: new Dictionary<string, SuccessShare>();
}
EvdaVo.HydraTION.Data.FolderNumbers LoadFolderNumbers(string folderKey)
{
	using var db = OpenDb();
	return FolderNumbers.Load(db, folderKey);
}
void MergePool(string directory, IReadOnlyList<PlaylistTrack> tracks)
{
	// A failed merge is only printed, with the exception type name, and never propagates to the
	// caller.
	try
	{
		using var db = OpenDb();
		PoolSeeder.SeedOrMergeAsync(db, directory, tracks, 10).GetAwaiter().GetResult();
	}
	catch (Exception ex)
	{
		Console.WriteLine($"pool merge failed for session {Path.GetFileName(directory)}: {ex.GetType().Name}");
	}
}
string? ErrorJournalId(Exception ex, string location)
	=> errorJournal.Record(ex, location)?.Id;
// With no engine, nothing is in flight. Otherwise a directory, compared case-insensitively, is
// busy while any of its items is not in a final state or its metadata step is pending or running.
bool QueueInFlight(string directory)
	=> queue.HasEngine && queue.Snapshot().Items.Any(i =>
		string.Equals(i.SessionDirectory, directory, StringComparison.OrdinalIgnoreCase) && (!i.State.IsFinal() || i.Metadata is MetadataState.Pending or MetadataState.Running));
MediaDownloader MediaDownloader() =>
	new MediaDownloader(Settings().Cosine?.YtDlpPath);
Func<IServiceProvider, PlaylistCheckScheduler> playlistCheckScheduler = sp => new PlaylistCheckScheduler(
	catalog,
	playlistUpdater.UpdateAsync,
	queue.Log,
	() => Settings().AutoCheckIntervalHours,
	sp.GetRequiredService<ILogger<PlaylistCheckScheduler>>(),
	null,
	errorJournal,
	LicenseAllowsUnit,
	queue.LogLinked);
Func<IServiceProvider, LicenseRefreshService> licenseRefresh = sp =>
	new LicenseRefreshService(license.Client, sp.GetRequiredService<ILogger<LicenseRefreshService>>(), errorJournal);
Func<SessionSummary, int> unnumberedTrackCount = s =>
{
	// Unknown sessions count as zero unnumbered tracks.
	var detail = catalog.GetSession(s.Name);
	if (detail is null)
	{
		return 0;
	}
	return detail.Tracks.Count(t => !t.Number.HasValue);
};
IReadOnlyList<string> QuarantinedSessionDirectories()
{
	// A missing quarantine root gives an empty list. Dot-prefixed directories and archived
	// sessions are skipped.
	if (!Directory.Exists(quarantineRoot))
	{
		return new List<string>();
	}
	return Directory.EnumerateDirectories(quarantineRoot)
		.Where(d => !Path.GetFileName(d).StartsWith('.') && !sessionArchive.IsArchived(Path.GetFileName(d)))
		.ToList();
}
Action migrateCredentials = () =>
{
	// Any exception from starting the migration is swallowed so it never reaches the caller.
	try
	{
		credentialsStore.MigrateInBackground();
	}
	catch
	{
	}
};
Action<Exception> reportCategorizationFailure = ex =>
	app.Logger.LogWarning("session_categorization_dictionary_failed: {Message} — licznik kategoryzacji pominięty w tej liście", ex.Message);
Action onServicesStopped = () =>
{
	ShutdownDeadline.Reached("services_stopped");
	errorJournal.MarkStopped();
	errorJournal.Dispose();
};
Action startLauncherWatch = () =>
	LauncherWatch.Start(Environment.GetEnvironmentVariable("HYDRATION_LAUNCHER_PID"), app.Lifetime.StopApplication, app.Lifetime.ApplicationStopping);
Action startStdinStop = () =>
	StdinStop.Start(Environment.GetEnvironmentVariable("HYDRATION_STOP_ON_STDIN_EOF"), Console.OpenStandardInput, app.Lifetime.StopApplication);
Action markHostStarted = () => Volatile.Write(ref hostStarted, true);

// Tylko dozwolone nazwy hosta dashboardu.
app.Use(async (ctx, next) =>
{
	// A Host not in the allowed set gets 400 before any later middleware runs.
	if (!allowedDashboardHosts.Contains(ctx.Request.Host.Host))
	{
		ctx.Response.StatusCode = 400;
		return;
	}
	await next();
});

// Po udanym zapisie w sesji: dopilnuj numeracji utworow w jej katalogu.
app.Use(async (ctx, next) =>
{
	// Runs after the rest of the pipeline so it sees the final status. Only successful (below 300)
	// non-GET/HEAD requests under /api/sessions, with a name route value that resolves to a
	// directory, trigger numbering. A 401 from the token check below therefore never triggers it.
	await next();
	if (!HttpMethods.IsGet(ctx.Request.Method) && !HttpMethods.IsHead(ctx.Request.Method) && ctx.Response.StatusCode < 300
		&& ctx.Request.Path.StartsWithSegments("/api/sessions")
		&& ctx.Request.RouteValues["name"] is string name
		&& catalog.ResolveDirectory(name) is { } directory)
	{
		await TrackNumbers.TryEnsureFolderAsync(downloaderDbPath, directory);
	}
});

// API wymaga tokenu dashboardu (naglowek albo parametr zapytania).
app.Use(async (ctx, next) =>
{
	// Only /api paths are checked. The header wins over the query parameter, and the comparison is
	// exact and ordinal.
	if (ctx.Request.Path.StartsWithSegments("/api"))
	{
		var token = ctx.Request.Headers["X-Dashboard-Token"].FirstOrDefault() ?? ctx.Request.Query["token"].FirstOrDefault();
		if (!string.Equals(token, dashboardToken, StringComparison.Ordinal))
		{
			ctx.Response.StatusCode = 401;
			return;
		}
	}
	await next();
});

app.Use(async (ctx, next) =>
{
	// Only requests matched to a route endpoint are classified. The method and raw route pattern
	// map to an operation class, the first tuple item, and a denied class gets 403 with code
	// license_required.
	if (ctx.GetEndpoint() is RouteEndpoint endpoint
		&& !licenseGate.Allow(OperationClassRegistry.ForEndpoint(ctx.Request.Method, endpoint.RoutePattern.RawText).Item1))
	{
		ctx.Response.StatusCode = 403;
		await ctx.Response.WriteAsJsonAsync(new { code = "license_required" });
		return;
	}
	await next();
});

// Zarchiwizowana sesja jest tylko do odczytu.
app.Use(async (ctx, next) =>
{
	// Writes to routes the guard applies to return 409 when the named session is archived, while
	// GET and HEAD still pass.
	if (!HttpMethods.IsGet(ctx.Request.Method) && !HttpMethods.IsHead(ctx.Request.Method)
		&& ctx.GetEndpoint() is RouteEndpoint endpoint
		&& SessionArchiveGuard.Applies(endpoint.RoutePattern.RawText)
		&& ctx.Request.RouteValues["name"] is string name
		&& sessionArchive.IsArchived(name))
	{
		ctx.Response.StatusCode = 409;
		await ctx.Response.WriteAsJsonAsync(new
		{
			error = ApiText.Pl("msg.api.session_archived"),
			textCode = "session_archived",
			code = "session_archived",
			session = name
		});
		return;
	}
	await next();
});

IResult ServeIndex(HttpContext ctx)
{
	// Page text is injected from the current language on every request, and no-cache makes the
	// browser revalidate instead of reusing an older language.
	ctx.Response.Headers.CacheControl = "no-cache";
	return Results.Content(I18nInjection.Apply(indexHtml, I18n()), "text/html");
}
Func<HttpContext, IResult> serveIndexRoot = ctx => ServeIndex(ctx);
Func<HttpContext, IResult> serveIndexFallback = ctx => ServeIndex(ctx);
// readOnly is true only in enforce mode without a valid lease. firstRunSeen only checks whether
// the flag file exists.
Func<IResult> licenseStatus = () => Results.Ok(new
{
	view = licenseWindow.Status(),
	readOnly = license.Gate.Mode == Enforcement.Enforce && !license.Gate.LeaseIsValid(),
	firstRunSeen = File.Exists(licenseFirstRunFlag),
	texts = new
	{
		deactivateConfirm = LicenseWindowTexts.DeactivateConfirmIn(I18n()),
		supportAddress = "admin@vendor.example"
	}
});
Func<IResult> markLicenseFirstRunSeen = () =>
{
	// Creates the flag's directory first. The UTC time written in round-trip format is not read by
	// the status check, which only tests for existence.
	Directory.CreateDirectory(Path.GetDirectoryName(licenseFirstRunFlag)!);
	File.WriteAllText(licenseFirstRunFlag, DateTimeOffset.UtcNow.ToString("O"));
	return Results.Ok();
};
// A missing body passes a null key on to ActivateAsync.
Func<LicenseKeyBody?, CancellationToken, Task<IResult>> activateLicense = async (body, ct) =>
	Results.Ok(await licenseWindow.ActivateAsync(body?.Key, ct));
Func<CancellationToken, Task<IResult>> refreshLicense = async ct =>
	Results.Ok(await licenseWindow.RefreshAsync(ct));
Func<CancellationToken, Task<IResult>> deactivateLicense = async ct =>
	Results.Ok(await licenseWindow.DeactivateAsync(ct));
