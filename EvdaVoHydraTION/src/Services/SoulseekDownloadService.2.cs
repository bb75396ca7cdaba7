/*
 * Finds and downloads audio files for playlist tracks over the Soulseek network through one shared
 * SoulseekClient. The constructor picks a listen port, builds the variant gate and creates the
 * client, attaching a per-socket telemetry hook when telemetry supplies one. FindCandidatesAsync
 * hands RunVariantsAsync a search delegate that goes through SearchVariantAsync (telemetry scope)
 * into SearchAndFilterAsync, which queries the network, keeps files whose path matches artist,
 * duration and title, drops rejected ones and ranks the rest. The first query variant that yields
 * candidates wins, and the variant gate is awaited between variants. ConnectAsync must succeed
 * before searches or downloads; DownloadAsync writes one chosen candidate into a new local file.
 */
using System.Net;
using System.Net.Sockets;
using EvdaVo.HydraTION.Models;
using Soulseek;
using Directory = System.IO.Directory;
using File = Soulseek.File;

namespace EvdaVo.HydraTION.Services;

public sealed class SoulseekDownloadService : ISoulseekDownloadService, IAsyncDisposable
{
    /// <summary>
    /// Passed to the client as whole milliseconds, so the message timeout is 15000.
    /// </summary>
    public static readonly TimeSpan ServerMessageTimeout = TimeSpan.FromSeconds(15);
    const int MinorVersion = 5551;

    readonly SoulseekClient _client;
    readonly QualityFilter _qualityFilter;
    readonly SearchLimits _limits;
    readonly ISearchTelemetry _telemetry;
    /// <summary>
    /// Built from the search limits and the current open and soft-limit file descriptor counts; its
    /// WaitIfHighAsync runs before every variant except the first.
    /// </summary>
    readonly VariantFdGate _variantGate;
    /// <summary>
    /// Allowed difference between a file's reported length and the track duration in
    /// MatchesDuration.
    /// </summary>
    readonly TimeSpan _durationTolerance = TimeSpan.FromSeconds(1);

    public SoulseekDownloadService(
        QualityFilter? qualityFilter = null,
        SearchLimits? limits = null,
        ISearchTelemetry? telemetry = null)
    {
        _qualityFilter = qualityFilter ?? QualityFilter.Default;
        _limits = limits ?? SearchLimits.Default;
        _telemetry = telemetry ?? NullSearchTelemetry.Instance;
        _variantGate = new VariantFdGate(
            _limits,
            FileDescriptorLimit.OpenCount,
            FileDescriptorLimit.SoftLimit,
            note: _telemetry.Note);
        // The port is chosen before the client exists because the client options need it at
        // construction.
        ListenPort = FindFreeListenPort(50000, 50050);
        // Custom peer connection options are passed only when PeerHook yields a socket callback;
        // otherwise null is passed.
        _client = new SoulseekClient(
            minorVersion: MinorVersion,
            options: new SoulseekClientOptions(
                enableListener: true,
                listenPort: ListenPort,
                enableDistributedNetwork: false,
                acceptDistributedChildren: false,
                maximumConcurrentSearches: _limits.MaxConcurrentSearches,
                messageTimeout: (int)ServerMessageTimeout.TotalMilliseconds,
                peerConnectionOptions: PeerHook(_telemetry) is { } probe
                    ? new ConnectionOptions(16384, 16384, 250, 10000, 15000, null, probe)
                    : null));
    }
    public int ListenPort { get; }

    /// <summary>
    /// Returns null when telemetry has neither a probe counter nor a peer gate. Otherwise each new
    /// peer socket goes first to the counter, then to the gate, skipping whichever is null.
    /// </summary>
    internal static Action<Socket>? PeerHook(ISearchTelemetry telemetry)
    {
        PeerConnectionCounter? probes = telemetry.PeerProbes;
        PeerAdmissionGate? gate = telemetry.PeerGate;
        if (probes is null && gate is null) return null;
        return socket =>
        {
            probes?.OnSocket(socket);
            gate?.Check(socket);
        };
    }

    /// <summary>
    /// Tries ports from..to inclusive by briefly starting a listener on all interfaces; a
    /// SocketException moves on to the next port. If every port fails, the first port is returned
    /// anyway.
    /// </summary>
    static int FindFreeListenPort(int from, int to)
    {
        for (var port = from; port <= to; port++)
        {
            try
            {
                var listener = new TcpListener(IPAddress.Any, port);
                listener.Start();
                listener.Stop();
                return port;
            }
            catch (SocketException)
            {
            }
        }

        return from;
    }

    public async Task ConnectAsync(
        string username,
        string password)
    {
        await _client.ConnectAsync(
            username,
            password);
    }
    /// <summary>
    /// Both flags are required: a client that is connected but not yet logged in reports false.
    /// </summary>
    public bool IsConnected =>
        _client.State.HasFlag(SoulseekClientStates.Connected)
        && _client.State.HasFlag(SoulseekClientStates.LoggedIn);
    public int? WishlistIntervalSeconds => _client.ServerInfo.WishlistInterval;

    public Task<SearchAttemptResult> FindCandidatesAsync(
        PlaylistTrack track,
        CancellationToken cancellationToken = default,
        QualityFilter? filter = null)
    {
        // A per-call filter replaces the service default for this search only.
        QualityFilter qualityFilter = filter ?? _qualityFilter;
        Task<SearchAttemptResult> search(string query, string variant, CancellationToken ct)
            => SearchVariantAsync(query, variant, track, qualityFilter, SearchScope.Network, ct);
        return RunVariantsAsync(track, search, beforeNextVariant: _variantGate.WaitIfHighAsync, cancellationToken);
    }

    /// <summary>
    /// Tries queries in a fixed order: the full query as "pelna", the title as "tytul", the primary
    /// artist as "artysta", then the full query without diacritics, then that form also without
    /// special characters. Blank queries are skipped. The first three are attempted even if two of
    /// them are equal; the last two run only when the case-insensitive set has not seen them, e.g.
    /// a query with no diacritics is not repeated.
    /// </summary>
    internal static async Task<SearchAttemptResult> RunVariantsAsync(
        PlaylistTrack track,
        Func<string, string, CancellationToken, Task<SearchAttemptResult>> search,
        Func<CancellationToken, Task>? beforeNextVariant,
        CancellationToken cancellationToken)
    {
        // Accumulated over all attempts, so the final empty result still reports whether any
        // variant matched before rejection filtering.
        var hadMatchingCandidate = false;
        bool started = false; // pierwsze wykonanie wariantu nie czeka
        async Task<SearchAttemptResult?> attempt(string query, string variant)
        {
            if (started && beforeNextVariant is not null) await beforeNextVariant(cancellationToken);
            started = true;
            var result = await search(query, variant, cancellationToken);
            hadMatchingCandidate |= result.HadMatchingCandidate;
            // Null tells the caller to try the next variant; a result is returned only when it has
            // at least one candidate.
            return result.Candidates.Count > 0 ? result : null;
        }

        HashSet<string> triedQueries = new(StringComparer.OrdinalIgnoreCase);
        foreach (var (q, variant) in new[]
                 {
                     (track.SearchQuery, "pelna"),
                     (track.Title, "tytul"),
                     (track.PrimaryArtist, "artysta")
                 })
        {
            if (string.IsNullOrWhiteSpace(q)) continue;
            triedQueries.Add(q);
            var r = await attempt(q, variant);
            if (r is not null) return r;
        }
        // Derived from SearchQuery, not from the title or artist.
        var diacriticsStripped = QueryNormalization.RemoveDiacritics(track.SearchQuery);
        if (!string.IsNullOrWhiteSpace(diacriticsStripped) && triedQueries.Add(diacriticsStripped))
        {
            var r = await attempt(diacriticsStripped, "bez-diakrytykow");
            if (r is not null) return r;
        }
        // Built on the diacritic-free form, so this variant has both normalizations applied.
        var noSpecialCharacters = QueryNormalization.RemoveSpecialCharacters(diacriticsStripped);
        if (!string.IsNullOrWhiteSpace(noSpecialCharacters) && triedQueries.Add(noSpecialCharacters))
        {
            var r = await attempt(noSpecialCharacters, "bez-znakow-specjalnych");
            if (r is not null) return r;
        }
        return new SearchAttemptResult(Array.Empty<SoulseekFileCandidate>(), hadMatchingCandidate);
    }

    /// <summary>
    /// The telemetry scope is labelled with the variant name and is disposed when the method ends,
    /// including on exceptions; it records candidate, response and file counts.
    /// </summary>
    async Task<SearchAttemptResult> SearchVariantAsync(
        string query,
        string variant,
        PlaylistTrack track,
        QualityFilter qualityFilter,
        SearchScope scope,
        CancellationToken cancellationToken)
    {
        using ISearchScope telemetryScope = _telemetry.Begin(SearchScopeKind.Variant, variant);
        SearchAttemptResult result = await SearchAndFilterAsync(query, track, qualityFilter, scope, cancellationToken);
        telemetryScope.SetResult(result.Candidates.Count, result.Responses, result.Files);
        return result;
    }

    /// <summary>
    /// A single search with the full query in wishlist scope, with no fallback variants and no gate
    /// wait.
    /// </summary>
    public async Task<SearchAttemptResult> FindWishlistCandidatesAsync(
        PlaylistTrack track,
        CancellationToken cancellationToken = default,
        QualityFilter? filter = null)
    {
        QualityFilter qualityFilter = filter ?? _qualityFilter;
        return await SearchVariantAsync(track.SearchQuery, "wishlist", track, qualityFilter, SearchScope.Wishlist, cancellationToken);
    }

    async Task<SearchAttemptResult> SearchAndFilterAsync(
        string query,
        PlaylistTrack track,
        QualityFilter qualityFilter,
        SearchScope scope,
        CancellationToken cancellationToken)
    {
        var results = new List<(SearchResponse Response, File File)>();
        // Responses carrying no files are dropped, and only files whose names look like audio are
        // kept.
        var searchOptions = new SearchOptions(
            12000,
            250,
            true,
            1,
            int.MaxValue,
            0,
            25000,
            true,
            responseFilter: response => response.FileCount > 0,
            fileFilter: file => AudioFiles.LooksLikeAudio(file.Filename));
        IReadOnlyCollection<SearchResponse> responses;
        try
        {
            (Search _, responses) = await _client.SearchAsync(SearchQuery.FromText(query), scope, options: searchOptions, cancellationToken: cancellationToken);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A cancellation not caused by the caller's token yields an empty result instead of an
            // exception; caller cancellation propagates.
            return new SearchAttemptResult(Array.Empty<SoulseekFileCandidate>(), HadMatchingCandidate: false);
        }

        foreach (SearchResponse response in responses)
        {
            foreach (File file in response.Files)
            {
                results.Add((response, file));
            }
        }

        // Artist, duration and title checks all apply to the remote filename; a file passing all
        // three counts as a matching candidate even if rejected next.
        var candidates = results
            .Select(r => new SoulseekFileCandidate(r.Response.Username, r.File))
            .Where(c => MatchesArtist(c.File.Filename, track.PrimaryArtist))
            .Where(c => MatchesDuration(c.File.Filename, c.File.Length, track.Duration, qualityFilter))
            .Where(c => MatchesTitle(c.File.Filename, track.Title))
            .ToList();

        // Rejected files are removed, then ranking puts preferred-phrase matches first, then
        // preferred quality-rule matches (unknown bitrate not matching), then higher bitrate with
        // a missing bitrate counted as 0.
        var selected = candidates
            .Where(c => !IsRejected(c.File, qualityFilter))
            .OrderByDescending(c => MatchesAnyPhrase(c.File.Filename, qualityFilter.PreferPhrases))
            .ThenByDescending(c => MatchesAnyQualityRule(c.File, qualityFilter.PreferQualityRules, unknownBitRateMatches: false))
            .ThenByDescending(c => c.File.BitRate ?? 0)
            .ToList();

        return new SearchAttemptResult(
            selected.ToList(),
            HadMatchingCandidate: candidates.Count > 0,
            Responses: responses.Count,
            Files: results.Count);
    }

    /// <summary>
    /// Reject rules are checked with unknownBitRateMatches true, whereas ranking by preferred rules
    /// passes false.
    /// </summary>
    static bool IsRejected(File file, QualityFilter qualityFilter)
    {
        if (MatchesAnyPhrase(file.Filename, qualityFilter.RejectPhrases))
        {
            return true;
        }

        return MatchesAnyQualityRule(file, qualityFilter.RejectQualityRules, unknownBitRateMatches: true);
    }

    static bool MatchesAnyQualityRule(File file, IReadOnlyList<QualityRule> rules, bool unknownBitRateMatches)
    {
        // The extension is reduced to lowercase without the dot, e.g. "Track.FLAC" gives "flac".
        var extension = Path.GetExtension(file.Filename).TrimStart('.').ToLowerInvariant();
        return rules.Any(rule => rule.Matches(extension, file.BitRate, unknownBitRateMatches));
    }

    static bool MatchesAnyPhrase(string filename, IReadOnlyList<string> phrases)
    {
        // Case-insensitive substring test; an empty phrase list gives false.
        return phrases.Any(phrase => filename.Contains(phrase, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// An unknown length passes. A file longer than expected whose name has a preferred phrase
    /// passes however long it is. Otherwise, with expected 200 s, lengths 199 to 201 pass and 202
    /// fails.
    /// </summary>
    bool MatchesDuration(
        string filename,
        int? fileLengthSeconds,
        TimeSpan expected,
        QualityFilter qualityFilter)
    {
        if (fileLengthSeconds is null)
        {
            return true;
        }

        if (fileLengthSeconds.Value > expected.TotalSeconds && MatchesAnyPhrase(filename, qualityFilter.PreferPhrases))
        {
            return true;
        }

        return Math.Abs(fileLengthSeconds.Value - expected.TotalSeconds) <= _durationTolerance.TotalSeconds;
    }

    /// <summary>
    /// The title is cut at the first " - " and then at the first " (", e.g. "Song (Remix) - Live"
    /// becomes "Song". A separator at index 0 is not cut. The core must appear in the remote base
    /// name after both sides are normalized.
    /// </summary>
    static bool MatchesTitle(string filename, string title)
    {
        var coreTitle = title;
        var dashIndex = coreTitle.IndexOf(" - ", StringComparison.Ordinal);
        if (dashIndex > 0)
        {
            coreTitle = coreTitle[..dashIndex];
        }

        var parenIndex = coreTitle.IndexOf(" (", StringComparison.Ordinal);
        if (parenIndex > 0)
        {
            coreTitle = coreTitle[..parenIndex];
        }

        // Very short cores accept any file: "Up" normalizes to "up", length 2, so it returns true.
        if (Normalize(coreTitle).Trim().Length < 3)
        {
            return true;
        }

        var needle = Normalize(coreTitle);
        return Normalize(RejectedSource.RemoteBaseNameOf(filename)).Contains(needle, StringComparison.Ordinal);
    }

    /// <summary>
    /// Apostrophes are removed ("Don't" becomes "dont"), other non-alphanumerics become spaces,
    /// runs are collapsed and the result is padded with spaces. The padding makes Contains match
    /// whole words only: " love " is not found in " lovely ".
    /// </summary>
    static string Normalize(string s)
    {
        var cleaned = new string(s.Replace("'", "").Replace("’", "").ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray());
        return " " + string.Join(' ', cleaned.Split(' ', StringSplitOptions.RemoveEmptyEntries)) + " ";
    }

    /// <summary>
    /// An empty or whitespace artist accepts every file.
    /// </summary>
    static bool MatchesArtist(string filename, string artist)
    {
        if (string.IsNullOrWhiteSpace(artist))
        {
            return true;
        }

        // A substring check over the whole remote path, as given or with diacritics removed, so a
        // folder name containing the artist is enough.
        return filename.Contains(artist, StringComparison.OrdinalIgnoreCase)
            || filename.Contains(QueryNormalization.RemoveDiacritics(artist), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// FileMode.CreateNew makes this throw if the destination already exists. The same open stream
    /// is handed to the client, and both transfer callbacks report state and percent to onProgress.
    /// The stream and the telemetry download scope stay open until the transfer finishes.
    /// </summary>
    public async Task DownloadAsync(
        SoulseekFileCandidate candidate,
        string destinationPath,
        CancellationToken cancellationToken = default,
        Action<TransferStates, double>? onProgress = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        using var downloadScope = _telemetry.PeerProbes?.EnterDownload();
        await using var outputStream = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write);
        var transferOptions = new TransferOptions(
            null,
            e => onProgress?.Invoke(e.Transfer.State, e.Transfer.PercentComplete),
            e => onProgress?.Invoke(e.Transfer.State, e.Transfer.PercentComplete),
            null,
            null,
            null,
            3000,
            true,
            true,
            true,
            true);
        await _client.DownloadAsync(
            candidate.Username,
            candidate.File.Filename,
            () => Task.FromResult<Stream>(outputStream),
            candidate.File.Size,
            options: transferOptions,
            cancellationToken: cancellationToken);
    }

    public async ValueTask DisposeAsync()
    {
        _client.Dispose();
        await Task.CompletedTask;
    }
}

/// <summary>
/// Pairs the peer's username with the remote file; DownloadAsync requests that file from that user.
/// </summary>
public sealed record SoulseekFileCandidate(
    string Username,
    File File);

/// <summary>
/// Responses and Files stay null on results built without a completed search, such as the
/// cancellation path and the empty result of RunVariantsAsync.
/// </summary>
public sealed record SearchAttemptResult(
    IReadOnlyList<SoulseekFileCandidate> Candidates,
    bool HadMatchingCandidate,
    int? Responses = null,
    int? Files = null);
