/*
 * Searches for a playlist track on the network through one SoulseekClient built in the
 * constructor, then downloads the file a caller picks. A lookup goes through RunVariantsAsync,
 * which tries manual aliases, then queries built from the track, then last-resort aliases, pausing
 * on the variant gate between attempts and stopping at the first attempt that yields candidates.
 * Each query passes through SearchVariantAsync, which waits on the peer gate, opens a telemetry
 * scope, runs the search and hands the responses to FilterResponses for artist, duration, title
 * and rejection checks and preference ordering. ConnectAsync stamps the login time that the
 * Disconnected handler reads, and DisposeAsync raises a flag that keeps that handler quiet.
 */
using Soulseek;
using SoulseekFile = Soulseek.File;
using EvdaVo.HydraTION.Models;


namespace EvdaVo.HydraTION.Services;

public sealed class SoulseekDownloadService : ISoulseekDownloadService, IAsyncDisposable
{
	/// <summary>
	/// Version sent on login.
	/// </summary>
	private const int MinorVersion = 5551;

	/// <summary>
	/// How long any request that waits for a server reply (login, search) is allowed to take.
	/// </summary>
	public static readonly TimeSpan ServerMessageTimeout = TimeSpan.FromSeconds(15);

	private readonly SoulseekClient _client;
	private readonly QualityFilter _qualityFilter;
	private readonly SearchLimits _limits;
	private readonly ISearchTelemetry _telemetry;
	/// <summary>
	/// Created from the limits, the current open descriptor count and the soft limit; its
	/// WaitIfHighAsync runs before every attempt in a chain except the first.
	/// </summary>
	private readonly VariantFdGate _variantGate;
	/// <summary>
	/// A reported length must lie within one second of the track duration: 241 s against 240 s
	/// passes, 242 s fails, unless MatchesDuration's preferred-phrase exception applies.
	/// </summary>
	private readonly TimeSpan _durationTolerance = TimeSpan.FromSeconds(1);

	public SoulseekDownloadService(QualityFilter? qualityFilter = null, SearchLimits? limits = null, ISearchTelemetry? telemetry = null)
	{
		_qualityFilter = qualityFilter ?? QualityFilter.Default;

		_limits = limits ?? SearchLimits.Default;
		_telemetry = telemetry ?? NullSearchTelemetry.Instance;
		// Built only after _limits and _telemetry are assigned, because it takes the limits here
		// and its note callback forwards into telemetry.
		_variantGate = new VariantFdGate(_limits, FileDescriptorLimit.OpenCount, FileDescriptorLimit.SoftLimit, log: message => _telemetry.Note(message));

		// A free port is found at start-up (see FindFreeListenPort below).
		ListenPort = FindFreeListenPort(50000, 50050);

		int minor = MinorVersion;
		bool listenerEnabled = true;
		int listenPort = ListenPort;
		bool acceptPrivate = false;
		bool acceptPeerConn = false;
		int uploadSlots = 25;
		// Only the regular search concurrency comes from the limits; int.MaxValue sets no
		// practical ceiling on the peer and distributed counts.
		int concurrentRegularSearches = _limits.MaxConcurrentSearches;
		int concurrentAcquisitionSearches = 10;
		int peerConcurrentRegularSearches = int.MaxValue;
		int peerConcurrentAcquisitionSearches = int.MaxValue;
		int distributedConcurrentRegularSearches = int.MaxValue;
		bool enableDistributedSearchRegeneration = true;
		// Lets peer connections be counted and gated instead of opened untouched.
		var peerHook = PeerHook(_telemetry);
		// With no hook, null options are passed; otherwise the hook goes in as the last argument,
		// so every peer socket passes through it.
		var peerConnectOptions = peerHook == null ? null : new ConnectionOptions(
			16384,
			16384,
			250,
			10000,
			15000,
			null,
			peerHook);
		// The arguments are positional and must keep the library constructor's order; the reply
		// timeout goes in as 15000 ms.
		var options = new SoulseekClientOptions(
			listenerEnabled,
			null,
			listenPort,
			acceptPrivate,
			acceptPeerConn,
			uploadSlots,
			concurrentRegularSearches,
			concurrentAcquisitionSearches,
			peerConcurrentRegularSearches,
			peerConcurrentAcquisitionSearches,
			distributedConcurrentRegularSearches,
			enableDistributedSearchRegeneration,
			(int)ServerMessageTimeout.TotalMilliseconds,
			true,
			true,
			false,
			Soulseek.Diagnostics.DiagnosticLevel.Info,
			0,
			null!,
			peerConnectOptions!,
			null!,
			null!,
			null!,
			null!,
			null!,
			null!,
			null!,
			null!,
			null!,
			null!,
			null!,
			false);

		_client = new SoulseekClient(minor, options);

		// Diagnostic: every disconnect is reported with how long the session lasted and why.
		_client.Disconnected += (_, e) =>
		{
			// Elapsed time is read before the stamp is cleared, so a second disconnect without a
			// new login uses the no-login wording.
			var sinceLogin = _loggedInAt.HasValue ? DateTimeOffset.UtcNow - _loggedInAt.Value : (TimeSpan?)null;
			_loggedInAt = null;
			// Disconnects raised during DisposeAsync are not reported.
			if (!_disposing)
				_telemetry.ServerNote(DisconnectNote(sinceLogin, e.Message, e.Exception));
		};
		_client.KickedFromServer += (_, __) => _telemetry.ServerNote("serwer wyrzucił klienta (KickedFromServer)");
	}

	/// <summary>
	/// What a disconnect means, with the exception unwrapped to its bottom.
	/// </summary>
	internal static string DisconnectNote(TimeSpan? sinceLogin, string? message, Exception? exception)
	{
		// Seconds are truncated, so 59.9 s is reported as 59.
		int? seconds = sinceLogin is { } since ? (int)since.TotalSeconds : null;
		string login = seconds is { } sinceSeconds
			? $"po {sinceSeconds} s od zalogowania"
			: "bez zalogowania";

		var chain = new List<string>();

		// Walks from the outer exception inward, at most four levels; an exception with two nested
		// inner ones gives three entries, joined outermost first with " <- ".
		for (Exception? cause = exception; cause != null && chain.Count < 4; cause = cause.InnerException)
			chain.Add($"{cause.GetType().Name}: {Shorten(cause.Message)}");

		// A null message becomes an empty reason through Shorten; the exception part is appended
		// only when there was one.
		return $"rozłączono {login}; powód: {Shorten(message)}" + (chain.Count > 0 ? $"; wyjątek: {string.Join(" <- ", chain)}" : "");
	}

	public int ListenPort { get; }

	/// <summary>
	/// Builds the hook that is handed every peer connection: each one is
	/// counted and then checked against the gate. Null when there is
	/// neither, so the library opens the connection untouched.
	///
	/// The socket is counted before the gate, so the summary still sees
	/// the probes that the gate is about to close.
	/// </summary>
	internal static Action<System.Net.Sockets.Socket>? PeerHook(ISearchTelemetry telemetry)
	{
		var probes = telemetry.PeerProbes;
		PeerAdmissionGate? gate = telemetry.PeerGate;

		// Returning null lets the constructor pass no connection options at all.
		if (probes == null && gate == null) return null;

		return socket =>
		{
			// Counting comes first, so probes that the gate then closes are still counted.
			probes?.OnSocket(socket);
			gate?.Check(socket);
		};
	}

	/// <summary>
	/// Finds a TCP port in the given range that can be listened on at this moment.
	/// The port is free only for an instant - it may be used before the library
	/// binds it for good.
	/// If every port is taken, the start of the range is returned.
	/// </summary>
	private static int FindFreeListenPort(int from, int to)
	{
		// The range is inclusive, 51 ports; the first port that can be started and stopped wins,
		// so with 50000 taken and 50001 free the result is 50001.
		for (int port = from; port <= to; port++)
		{
			try
			{
				var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, port);
				probe.Start();
				probe.Stop();
				return port;
			}
			catch (System.Net.Sockets.SocketException)
			{
				// Already taken by another listener - try the next port.
			}
		}

		// The start of the range is returned even though it was found taken, so the library's own
		// bind may then fail.
		return from;
	}

	public async Task ConnectAsync(string username, string password)
	{
		await _client.ConnectAsync(username, password);
		// Set only after ConnectAsync completes; if it throws, there is no stamp and no note.
		_loggedInAt = DateTimeOffset.UtcNow;
		_telemetry.ServerNote("zalogowano");
	}

	/// <summary>
	/// Whether the client actually holds a server connection right now - ConnectAsync
	/// succeeding is not enough, because the connection can drop later.
	/// </summary>
	public bool IsConnected => _client.State.HasFlag(SoulseekClientStates.Connected)
	                           && _client.State.HasFlag(SoulseekClientStates.LoggedIn);

	/// <summary>
	/// The interval the server asked this connection to wait between wishlist
	/// searches, in seconds; null until the server has said so this session.
	/// </summary>
	public int? WishlistIntervalSeconds => _client.ServerInfo.WishlistInterval;

	/// <summary>
	/// Searches the variant chain, starting from "Artist - Title" and falling back to the bare title and artist.
	/// </summary>
	public Task<SearchAttemptResult> FindCandidatesAsync(PlaylistTrack track, CancellationToken cancellationToken = default, QualityFilter? filter = null)
	{
		// A session-level quality filter takes precedence over the one given to the
		// constructor, which stays as the default of last resort.
		QualityFilter qualityFilter = filter ?? _qualityFilter;

		// No alias searcher is passed, so RunVariantsAsync runs only the base chain.
		return RunVariantsAsync(track,
			(query, variant, ct) => SearchVariantAsync(query, variant, track, qualityFilter, SearchScope.Network, ct),
			_variantGate.WaitIfHighAsync,
			cancellationToken);
	}

	/// <param name="aliasesFirst">Queries preferred BEFORE the base chain (only manual aliases, <see cref="AliasSource.Manual"/>).</param>
	/// <param name="aliasesLast">Queries tried AFTER the base chain - the last resort, also for autotagged aliases.</param>
	public Task<SearchAttemptResult> FindCandidatesAsync(
		PlaylistTrack track,
		IReadOnlyList<AliasQuery> aliasesFirst,
		IReadOnlyList<AliasQuery> aliasesLast,
		CancellationToken cancellationToken = default,
		QualityFilter? filter = null)
	{
		QualityFilter qualityFilter = filter ?? _qualityFilter;

		// Alias searches go through SearchAliasAsync, which layers each alias's constraints over
		// the same session filter.
		return RunVariantsAsync(track,
			(query, variant, ct) => SearchVariantAsync(query, variant, track, qualityFilter, SearchScope.Network, ct),
			_variantGate.WaitIfHighAsync,
			cancellationToken,
			aliasesFirst,
			aliasesLast,
			(alias, ct) => SearchAliasAsync(alias, track, qualityFilter, ct));
	}

	private Task<SearchAttemptResult> SearchAliasAsync(AliasQuery alias, PlaylistTrack track, QualityFilter sessionFilter, CancellationToken ct)
	{
		return SearchAliasCoreAsync(alias, track, sessionFilter,
			(query, variant, filter, token) => SearchVariantAsync(query, variant, track, filter, SearchScope.Network, token),
			ct);
	}

	/// <summary>
	/// One alias query: its own (possibly replaced) Query string, and the alias's own
	/// quality constraints layered over the session filter.
	/// An alias that overrides the quality drops the session's reject quality rules
	/// for its own query.
	/// </summary>
	internal static async Task<SearchAttemptResult> SearchAliasCoreAsync(
		AliasQuery alias,
		PlaylistTrack track,
		QualityFilter sessionFilter,
		Func<string, string, QualityFilter, CancellationToken, Task<SearchAttemptResult>> searchVariant,
		CancellationToken ct)
	{
		// An empty or whitespace alias query falls back to the track's own search query.
		string query = string.IsNullOrWhiteSpace(alias.Query) ? track.SearchQuery : alias.Query;

		// The variant label carries the alias id, so each alias gets its own telemetry scope.
		SearchAttemptResult result = await searchVariant(query, $"alias:{alias.Id}", AliasFilter(sessionFilter, alias), ct);

		// HadMatchingCandidate comes from the search before the alias constraints, so it stays
		// true even when they remove every file.
		return ApplyAliasConstraints(result, alias);
	}

	internal static QualityFilter AliasFilter(QualityFilter sessionFilter, AliasQuery alias)
	{
		if (!alias.OverridesQuality)
			return sessionFilter;

		// The record copy clears only the reject quality rules; reject phrases and all preference
		// lists still apply.
		return sessionFilter with { RejectQualityRules = Array.Empty<QualityRule>() };
	}

	/// <summary>
	/// Applies the alias's format and quality constraints to the results of its own
	/// query, reusing <see cref="QualityRule"/>.
	/// An unparsable constraint string ends the alias attempt with no candidates
	/// rather than throwing.
	/// </summary>
	internal static SearchAttemptResult ApplyAliasConstraints(SearchAttemptResult attempt, AliasQuery alias)
	{
		// Parsed once, outside the per-file predicate.
		QualityRule? rule = null;

		if (!string.IsNullOrWhiteSpace(alias.MinQuality))
		{
			try
			{
				rule = QualityRule.Parse(alias.MinQuality!);
			}
			catch (ArgumentException)
			{
				// A bad constraint leaves no candidates and no alias id but keeps
				// HadMatchingCandidate.
				return attempt with { Candidates = Array.Empty<SoulseekFileCandidate>(), AliasId = null };
			}
		}

		var filtered = attempt.Candidates.Where(c =>
		{
			// The extension loses its dot and is lowercased: "Track.FLAC" gives "flac"; the Format
			// check also ignores case.
			string ext = Path.GetExtension(c.File.Filename).TrimStart('.').ToLowerInvariant();

			if (!string.IsNullOrWhiteSpace(alias.Format) &&
			    !string.Equals(ext, alias.Format, StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}

			// Passing false means a file with no reported bit rate does not satisfy a bit rate
			// constraint in the alias rule.
			return rule == null || rule.Matches(ext, c.File.BitRate, false);
		}).ToList();

		// The alias id is set only when at least one file survives, so callers can tell which
		// alias delivered.
		return attempt with { Candidates = filtered, AliasId = filtered.Count > 0 ? alias.Id : null };
	}

	/// <summary>
	/// The variant chain: manual aliases first (<paramref name="aliasesFirst"/>), then the
	/// base chain of queries built from the track (full "Artist - Title" -> goly title ->
	/// goly artist -> diacritics removed -> special characters removed), then the
	/// last-resort aliases (<paramref name="aliasesLast"/>).
	/// </summary>
	internal static async Task<SearchAttemptResult> RunVariantsAsync(
		PlaylistTrack track,
		Func<string, string, CancellationToken, Task<SearchAttemptResult>> search,
		Func<CancellationToken, Task> beforeNextVariant,
		CancellationToken cancellationToken,
		IReadOnlyList<AliasQuery>? aliasesFirst = null,
		IReadOnlyList<AliasQuery>? aliasesLast = null,
		Func<AliasQuery, CancellationToken, Task<SearchAttemptResult>>? searchAlias = null)
	{
		// Shared by both local functions, so the gate is skipped before the very first attempt,
		// whether that is an alias or a base query.
		bool started = false;
		bool hadMatchingCandidate = false;
		// Case-insensitive, so the normalized queries are skipped when they differ only in case
		// from something already tried.
		var triedQueries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		async Task<SearchAttemptResult?> TryAsync(string query, string variant)
		{
			if (started && beforeNextVariant != null)
				await beforeNextVariant(cancellationToken);

			started = true;

			var result = await search(query, variant, cancellationToken);
			// Accumulated over every attempt, including those whose candidates were all rejected.
			hadMatchingCandidate |= result.HadMatchingCandidate;

			// Null tells the chain to go on to the next query.
			return result.Candidates.Count > 0 ? result : null;
		}

		async Task<SearchAttemptResult?> TryAliasesAsync(IReadOnlyList<AliasQuery>? aliases)
		{
			// Without a list or a searcher the stage is skipped and no gate wait happens.
			if (aliases == null || searchAlias == null)
				return null;

			foreach (var alias in aliases)
			{
				if (started && beforeNextVariant != null)
					await beforeNextVariant(cancellationToken);

				started = true;

				var result = await searchAlias(alias, cancellationToken);
				hadMatchingCandidate |= result.HadMatchingCandidate;

				if (result.Candidates.Count > 0)
					return result;
			}

			return null;
		}

		var manualResult = await TryAliasesAsync(aliasesFirst);
		if (manualResult != null)
			return manualResult;

		foreach ((string query, string variant) in new[]
		{
			(track.SearchQuery, "pelna"),                              // Artist - Title
			(track.Title, "tytul"),                                    // goly Title
			(track.PrimaryArtist, "artysta")                           // goly Artist
		})
		{
			// An empty title or artist is skipped before the gate, so it costs no pause.
			if (string.IsNullOrWhiteSpace(query))
				continue;

			triedQueries.Add(query);

			var result = await TryAsync(query, variant);
			if (result != null)
				return result;
		}

		// Derived from the full query, not the title; when the query has no diacritics it equals
		// the full query, the set refuses it and the step is skipped.
		string diacriticsStripped = QueryNormalization.RemoveDiacritics(track.SearchQuery);

		if (!string.IsNullOrWhiteSpace(diacriticsStripped) && triedQueries.Add(diacriticsStripped))
		{
			var result = await TryAsync(diacriticsStripped, "bez-diakrytykow");
			if (result != null)
				return result;
		}

		// Built from the diacritics-stripped text, so both normalizations are applied.
		string specialsStripped = QueryNormalization.RemoveSpecialCharacters(diacriticsStripped);

		if (!string.IsNullOrWhiteSpace(specialsStripped) && triedQueries.Add(specialsStripped))
		{
			var result = await TryAsync(specialsStripped, "bez-znakow-specjalnych");
			if (result != null)
				return result;
		}

		var lastResortResult = await TryAliasesAsync(aliasesLast);
		if (lastResortResult != null)
			return lastResortResult;

		// Nothing found under any query - HadMatchingCandidate still matters for
		// NoResults vs FilteredOut, and it is accumulated over every attempt.
		return new SearchAttemptResult(Array.Empty<SoulseekFileCandidate>(), hadMatchingCandidate);
	}

	private async Task<SearchAttemptResult> SearchVariantAsync(string query, string variant, PlaylistTrack track, QualityFilter qualityFilter, SearchScope scope, CancellationToken cancellationToken)
	{
		// Searches wait while the peer gate has no room.
		var peerGate = _telemetry.PeerGate;
		// The wait happens before the telemetry scope opens, so time spent waiting is not inside
		// the scope.
		if (peerGate != null)
			await peerGate.WaitForRoomAsync(cancellationToken);

		// The scope is disposed even if the search throws; SetResult is only reached on success.
		using var scopeRecord = _telemetry.Begin(SearchScopeKind.Variant, variant);
		var searchResult = await SearchAndFilterAsync(query, track, qualityFilter, scope, cancellationToken);
		scopeRecord.SetResult(searchResult.Candidates.Count, searchResult.Responses, searchResult.Files);
		return searchResult;
	}

	public async Task<SearchAttemptResult> FindWishlistCandidatesAsync(PlaylistTrack track, CancellationToken cancellationToken = default, QualityFilter? filter = null)
	{
		// The same filter the main chain uses, so a wishlist find is no more
		// flexible than a download acquisition of the same track.
		QualityFilter qualityFilter = filter ?? _qualityFilter;

		// A wishlist search is one string, run once - no aliases.
		return await SearchVariantAsync(track.SearchQuery, "wishlist", track, qualityFilter, SearchScope.Wishlist, cancellationToken);
	}

	private async Task<SearchAttemptResult> SearchAndFilterAsync(string query, PlaylistTrack track, QualityFilter qualityFilter, SearchScope scope, CancellationToken cancellationToken)
	{
		// The response filter drops responses with no files, and the file filter keeps only names
		// AudioFiles.LooksLikeAudio accepts.
		var options = new SearchOptions(12000, 250, true, 1, int.MaxValue, 0, 25000, true, response => response.FileCount > 0, file => AudioFiles.LooksLikeAudio(file.Filename));

		// A search that is cancelled without the caller's token being cancelled
		// ends with no candidates.
		IReadOnlyCollection<SearchResponse> responses;
		try
		{
			(_, responses) = await _client.SearchAsync(SearchQuery.FromText(query), scope, null, options, cancellationToken);
		}
		catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
		{
			// A cancellation not caused by the caller's token becomes an empty result with no
			// matching candidate; the caller's own cancellation still propagates.
			return new SearchAttemptResult(Array.Empty<SoulseekFileCandidate>(), false);
		}

		return FilterResponses(query, responses, track, qualityFilter);
	}

	internal SearchAttemptResult FilterResponses(string query, IReadOnlyCollection<SearchResponse> responses, PlaylistTrack track, QualityFilter qualityFilter)
	{
		// Flattens responses so each file keeps its response's username.
		var files = new List<(SearchResponse Response, SoulseekFile File)>();
		foreach (var response in responses)
		{
			foreach (var file in response.Files)
				files.Add((response, file));
		}

		// Artist, duration and title are checked in that order, and each candidate records the
		// query that found it.
		var candidates = files.Select(r => new SoulseekFileCandidate(r.Response.Username, r.File, query)).Where(c => MatchesArtist(c.File.Filename, track.PrimaryArtist)).Where(c => MatchesDuration(c.File.Filename, c.File.Length, track.Duration, qualityFilter)).Where(c => MatchesTitle(c.File.Filename, track.Title)).ToList();

		// Rejection runs after counting, so an all-rejected search returns no candidates but
		// HadMatchingCandidate true. Ordering: a prefer phrase outranks a prefer quality rule,
		// which outranks bit rate, with null read as 0; a 192 kbps file with a prefer phrase sorts
		// above a 320 kbps file without one.
		return new SearchAttemptResult(candidates.Where(c => !IsRejected(c.File, qualityFilter)).OrderByDescending(c => MatchesAnyPhrase(c.File.Filename, qualityFilter.PreferPhrases)).ThenByDescending(c => MatchesAnyQualityRule(c.File, qualityFilter.PreferQualityRules, false)).ThenByDescending(c => c.File.BitRate ?? 0).ToList(), candidates.Count > 0, responses.Count, files.Count);
	}

	private static bool IsRejected(SoulseekFile file, QualityFilter qualityFilter)
	{
		if (MatchesAnyPhrase(file.Filename, qualityFilter.RejectPhrases)) return true;
		// Passing true makes a file with no reported bit rate match a reject rule's bit rate
		// constraint, so it is rejected.
		return MatchesAnyQualityRule(file, qualityFilter.RejectQualityRules, true);
	}

	/// <summary>
	/// Whether the file matches any rule. The file's bit rate is null for lossless
	/// files and for peers that do not send attributes; unknownBitRateMatches decides
	/// how a bit rate constraint treats such a file, and reject rules pass true.
	/// </summary>
	private static bool MatchesAnyQualityRule(SoulseekFile file, IReadOnlyList<QualityRule> rules, bool unknownBitRateMatches)
	{
		string extension = Path.GetExtension(file.Filename).TrimStart('.').ToLowerInvariant();
		return rules.Any(rule => rule.Matches(extension, file.BitRate, unknownBitRateMatches));
	}

	/// <summary>
	/// Case-insensitive substring test; an empty list never matches.
	/// </summary>
	private static bool MatchesAnyPhrase(string filename, IReadOnlyList<string> phrases) => phrases.Any(phrase => filename.Contains(phrase, StringComparison.OrdinalIgnoreCase));

	private bool MatchesDuration(string filename, int? fileLengthSeconds, TimeSpan expected, QualityFilter qualityFilter)
	{
		// An unknown length never excludes a file.
		if (!fileLengthSeconds.HasValue) return true;

		// A longer file whose name has a prefer phrase passes however long it is: 400 s against a
		// 240 s track passes, while a shorter file still needs the tolerance.
		if (fileLengthSeconds.Value > expected.TotalSeconds && MatchesAnyPhrase(filename, qualityFilter.PreferPhrases)) return true;

		// For a 240 s track, 239 s and 241 s pass and 238 s fails.
		return Math.Abs(fileLengthSeconds.Value - expected.TotalSeconds) <= _durationTolerance.TotalSeconds;
	}

	/// <summary>
	/// Whether the remote base name of the file contains the track title, both normalized.
	/// Only the title part counts, that is, everything before a " - " version marker
	/// and before a bracketed explanation.
	/// </summary>
	private static bool MatchesTitle(string filename, string title)
	{
		string searchedTitle = title;

		// "Song - Remix" is cut to "Song" and "Song (Live)" to "Song"; the check is > 0, so a
		// marker at index 0 leaves the title whole.
		int versionMarker = searchedTitle.IndexOf(" - ", StringComparison.Ordinal);
		if (versionMarker > 0)
			searchedTitle = searchedTitle[..versionMarker];

		int bracketMarker = searchedTitle.IndexOf(" (", StringComparison.Ordinal);
		if (bracketMarker > 0)
			searchedTitle = searchedTitle[..bracketMarker];

		// A title that reduces to one or two characters would match everything,
		// so it does not filter at all.
		if (Normalize(searchedTitle).Trim().Length < 3)
			return true;

		string normalizedTitle = Normalize(searchedTitle);
		// Only the base name returned here is compared, not the whole remote path.
		string relativeName = RejectedSource.RemoteBaseNameOf(filename);

		return Normalize(relativeName).Contains(normalizedTitle, StringComparison.Ordinal);
	}

	/// <summary>
	/// Normalizes the file name and the title the same way before they are compared.
	/// </summary>
	private static string Normalize(string s)
		=> SearchTextNormalizer.Normalize(s);

	private static bool MatchesArtist(string filename, string artist)
	{
		if (string.IsNullOrWhiteSpace(artist)) return true;
		// Unlike the title, the artist is matched as given or with diacritics removed, and may match
		// anywhere in the full remote path, folders included.
		return filename.Contains(artist, StringComparison.OrdinalIgnoreCase)
		       || filename.Contains(QueryNormalization.RemoveDiacritics(artist), StringComparison.OrdinalIgnoreCase);
	}

	public async Task DownloadAsync(SoulseekFileCandidate candidate, string destinationPath, CancellationToken cancellationToken = default, Action<TransferStates, double>? onProgress = null)
	{
		// Every caller has already decided the target is absent, so CreateNew fails
		// on an existing file instead of truncating it.
		string directory = Path.GetDirectoryName(destinationPath)!;
		// Creating an existing directory is harmless, so repeated downloads into one folder work.
		Directory.CreateDirectory(directory);

		// The using tolerates a null probe tracker; otherwise the download is tracked until the
		// method ends.
		using var _ = _telemetry.PeerProbes?.EnterDownload();
		// Declared after the probe scope, so the stream is disposed first, once DownloadAsync
		// returns or throws.
		await using var outputStream = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write);

		// The state-change and progress callbacks both forward state and percent complete, so
		// callers see every update through one callback.
		var transferOptions = new TransferOptions(
			null,
			value => onProgress?.Invoke(value.Item2.State, value.Item2.PercentComplete),
			value => onProgress?.Invoke(value.Item2.State, value.Item2.PercentComplete),
			null, null, null,
			3000,
			true, true, true, true);
		// The expected size comes from the search result, and the start offset is 0, so every
		// download starts from the beginning.
		await _client.DownloadAsync(
			candidate.Username,
			candidate.File.Filename,
			() => Task.FromResult<Stream>(outputStream),
			candidate.File.Size,
			0,
			null,
			transferOptions,
			cancellationToken);
	}

	// The flag is set before the SoulseekClient is disposed so a disconnect it reports during
	// its own shutdown is not mistaken for a dropped connection.
	private volatile bool _disposing;

	// When LoggedIn arrived, so a disconnect can say how long the session lasted.
	private DateTimeOffset? _loggedInAt;

	public async ValueTask DisposeAsync()
	{
		// Set before the client is disposed, so the Disconnected handler sees it during shutdown.
		_disposing = true;

		SoulseekClientCleanup.DisposeSafely(_client);

		await Task.CompletedTask;
	}

	/// <summary>
	/// Null becomes empty, line endings become spaces, and the trimmed text is cut to its first 200
	/// characters.
	/// </summary>
	internal static string Shorten(string? text)
	    => (text ?? "").ReplaceLineEndings(" ").Trim() switch { { Length: <= 200 } t => t, var t => t[..200] };
}
