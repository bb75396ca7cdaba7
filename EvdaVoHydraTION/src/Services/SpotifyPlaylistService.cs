/*
 * Turns a pasted playlist id or link into a Spotify playlist id, signs in with app credentials,
 * then reads the playlist and every page of its items into PlaylistTrack records. Every remote
 * call goes through StepAsync, which turns any failure other than the caller's own cancellation
 * into a SpotifyStepException tagged with the step and page number. SpotifyStepException.From
 * classifies the failure by HTTP status, missing response or unreadable body. It keeps a render
 * function so both lines of operator text can be produced later in any language pack. An optional
 * SpotifyDiagnostics instance is shared by the HTTP client, the service and the exception factory
 * for logging and redaction.
 */
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using SpotifyAPI.Web;
using SpotifyAPI.Web.Http;
using EvdaVo.HydraTION.I18n;
using EvdaVo.HydraTION.Models;

namespace EvdaVo.HydraTION.Services;

public sealed class SpotifyPlaylistService
{
    private readonly SpotifyClient _client;
    private readonly SpotifyDiagnostics? _diag;

    private SpotifyPlaylistService(SpotifyClient client, SpotifyDiagnostics? diag)
    {
        _client = client;
        _diag = diag;
    }

    /// <summary>
    /// Order matters here. A supplied HTTP client is installed first, so that when diagnostics are
    /// on, LoggingHttpClient wraps it rather than the default one. The token request uses that same
    /// config and is logged too. The finished client reuses the config with the issued access token
    /// attached as a Bearer token.
    /// </summary>
    public static async Task<SpotifyPlaylistService> CreateAsync(
        string clientId, string clientSecret, CancellationToken ct = default,
        SpotifyDiagnostics? diag = null, IHTTPClient? httpClient = null)
    {
        var config = SpotifyClientConfig.CreateDefault();
        if (httpClient != null)
            config = config.WithHTTPClient(httpClient);

        if (diag != null)
        {
            diag.RegisterCredentials(clientId, clientSecret);
            config = config.WithHTTPClient(new LoggingHttpClient(config.HTTPClient, diag));
        }

        var request = new ClientCredentialsRequest(clientId, clientSecret);
        ClientCredentialsTokenResponse response;
        // Cancellation propagates unchanged only when ct was actually cancelled. Any other
        // failure, including a timeout that surfaces as OperationCanceledException, becomes a
        // Token step error.
        try
        {
            response = await new OAuthClient(config).RequestToken(request, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            throw SpotifyStepException.From(SpotifyStep.Token, null, ex, diag);
        }

        diag?.LogTokenIssued(response.TokenType, response.ExpiresIn, response.AccessToken);
        return new SpotifyPlaylistService(
            new SpotifyClient(config.WithToken(response.AccessToken, "Bearer")), diag);
    }

    /// <summary>
    /// Fetches only the id and name fields, and returns the id itself when the name is missing, so
    /// the result is never null.
    /// </summary>
    public async Task<string> GetPlaylistNameAsync(string playlistId, CancellationToken ct = default)
    {
        var request = new PlaylistGetRequest(PlaylistGetRequest.AdditionalTypes.All);
        request.Fields.Add("id");
        request.Fields.Add("name");

        var playlist = await StepAsync(
            SpotifyStep.Playlist, null, () => _client.Playlists.Get(playlistId, request, ct), ct);
        return playlist.Name ?? playlistId;
    }

    /// <summary>
    /// Reads a single item and discards it. The call's only effect is to throw a page-1
    /// SpotifyStepException when item access fails, which is the case IsItemsAccessDenied
    /// recognises.
    /// </summary>
    public async Task GetFirstItemsPageAsync(string playlistId, CancellationToken ct = default)
    {
        var request = new PlaylistGetItemsRequest(PlaylistGetItemsRequest.AdditionalTypes.All)
            { Limit = 1 };

        await StepAsync(
            SpotifyStep.PlaylistItems, 1, () => _client.Playlists.GetPlaylistItems(playlistId, request, ct), ct);
    }

    /// <summary>
    /// Lets a link pasted without a scheme, such as open.spotify.com/playlist/..., parse as an
    /// absolute URI.
    /// </summary>
    private static string AddSchemeIfMissing(string text) =>
        text.StartsWith("open.spotify.com/", StringComparison.OrdinalIgnoreCase)
        || text.StartsWith("play.spotify.com/", StringComparison.OrdinalIgnoreCase)
            ? "https://" + text
            : text;

    /// <summary>
    /// Pure parse, no I/O — a UI keystroke/paste handler can call this without blocking.
    /// </summary>
    public static bool TryExtractPlaylistId(string input, out string playlistId)
    {
        // Accepts three forms: a spotify:playlist: prefix, a web link on either host, or a bare
        // id. Every form must end in exactly 22 ASCII letters or digits. Null or blank input
        // returns false with an empty id.
        playlistId = "";
        var value = (input ?? "").Trim();
        if (value.Length == 0) return false;

        string? candidate = null;
        if (value.StartsWith("spotify:playlist:", StringComparison.OrdinalIgnoreCase))
        {
            candidate = value["spotify:playlist:".Length..];
        }
        else if (Uri.TryCreate(AddSchemeIfMissing(value), UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https")
        {
            if (!uri.Host.Equals("open.spotify.com", StringComparison.OrdinalIgnoreCase)
                && !uri.Host.Equals("play.spotify.com", StringComparison.OrdinalIgnoreCase))
                return false;

            var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var idx = Array.IndexOf(segments, "playlist");
            if (idx < 0 || idx + 1 >= segments.Length) return false;
            candidate = segments[idx + 1];
        }
        else
        {
            // Reached for text that is not an absolute http or https URI. It passes only if the
            // whole trimmed value is itself an id.
            candidate = value;
        }

        // The prefix form is not split further, so spotify:playlist: followed by anything after
        // the id fails here.
        if (!Regex.IsMatch(candidate, @"^[0-9A-Za-z]{22}$")) return false;

        playlistId = candidate;
        return true;
    }

    public static string ExtractPlaylistId(string playlistIdOrUrl) =>
        TryExtractPlaylistId(playlistIdOrUrl, out var id) ? id : throw new PlaylistAddressException();

    public async Task<List<PlaylistTrack>> GetTracksAsync(
        string playlistIdOrUrl, CancellationToken ct = default)
    {
        // The raw input and the extracted id, or null, are logged before the address error is
        // thrown, so an unrecognised paste still shows up in diagnostics.
        var extracted = TryExtractPlaylistId(playlistIdOrUrl, out var playlistId);
        _diag?.LogPlaylistInput(playlistIdOrUrl, extracted ? playlistId : null);
        if (!extracted) throw new PlaylistAddressException();

        // The playlist is read first for its name and share link. A failure here stops before any
        // item page is requested.
        var playlist = await StepAsync(
            SpotifyStep.Playlist, null, () => _client.Playlists.Get(playlistId, ct), ct);

        var playlistName = playlist.Name ?? playlistId;
        var playlistUrl = playlist.ExternalUrls?.TryGetValue("spotify", out var url) == true
            ? url
            : $"https://open.spotify.com/playlist/{playlistId}";

        var tracks = new List<PlaylistTrack>();
        // pageNumber counts the pages requested, starting at 1. It labels step errors and becomes
        // the final pages= log value.
        var pageNumber = 1;
        var page = await StepAsync(
            SpotifyStep.PlaylistItems, pageNumber, () => _client.Playlists.GetPlaylistItems(playlistId, ct), ct);

        while (true)
        {
            foreach (var item in page.Items ?? [])
            {
                if (item.Track is not FullTrack track) continue; // skip episodes etc.
                tracks.Add(new PlaylistTrack(
                    track.Name,
                    [.. track.Artists.Select(a => a.Name)],
                    TimeSpan.FromMilliseconds(track.DurationMs),
                    track.Id,
                    playlistName,
                    playlistUrl));
            }

            // A null or empty Next marks the last page. Cancellation is checked only between
            // pages.
            if (string.IsNullOrEmpty(page.Next)) break;
            ct.ThrowIfCancellationRequested();

            // NextPage follows the Next link of this copy of the page just processed. The prefix
            // increment labels a failure with the page being requested, for example 2 on the
            // second read.
            var currentPage = page;
            page = await StepAsync(
                SpotifyStep.PlaylistItems, ++pageNumber, () => _client.NextPage(currentPage), ct);
        }

        _diag?.Log($"playlist_loaded playlist_id={playlistId} pages={pageNumber} tracks={tracks.Count}");
        return tracks;
    }

    /// <summary>
    /// Results pass through unchanged and cancellation of ct propagates as is. Every other
    /// exception becomes a SpotifyStepException built by From with this step, page and diagnostics.
    /// </summary>
    private async Task<T> StepAsync<T>(SpotifyStep step, int? page, Func<Task<T>> call, CancellationToken ct)
    {
        try
        {
            return await call();
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            throw SpotifyStepException.From(step, page, ex, _diag);
        }
    }
}

/// <summary>
/// A failed Spotify step, already turned into operator text: its two lines are rendered
/// in whichever language pack is passed in.
/// </summary>
public sealed class SpotifyStepException : Exception, ILocalizedError
{
    private readonly Func<I18nPack, (string First, string Second)> _render;

    /// <summary>
    /// Message and FirstLine are rendered here with a null pack, so T puts them in the fallback
    /// language. Render and RenderFirstLine reuse the same closure for any other pack.
    /// </summary>
    private SpotifyStepException(
        Func<I18nPack, (string First, string Second)> render, SpotifyStep step, int? page, int? status,
        string? spotifyMessage, string? errorCode, int? retryAfter, Exception inner)
        : base(Join(render(null!)), inner)
    {
        _render = render;
        FirstLine = render(null!).First;
        Step = step;
        Page = page;
        HttpStatus = status;
        SpotifyMessage = spotifyMessage;
        SpotifyErrorCode = errorCode;
        RetryAfterSeconds = retryAfter;
    }

    public SpotifyStep Step { get; }
    public int? Page { get; }
    public int? HttpStatus { get; }
    public string? SpotifyMessage { get; }
    public string? SpotifyErrorCode { get; }
    public int? RetryAfterSeconds { get; }
    public string FirstLine { get; }

    /// <summary>Upper bound for an untrusted Retry-After header.</summary>
    public const int MaxRetryAfterSeconds = 604_800;   // seven days

    /// <summary>
    /// Returning this stops callers' GetBaseException at the operator text instead of the innermost
    /// library exception.
    /// </summary>
    public override Exception GetBaseException() => this;

    /// <summary>
    /// Renders a catalogue key in the given pack, falling back to Polish when no pack is given.
    /// </summary>
    public static string T(I18nPack? pack, string key, params (string Key, object? Value)[] args) =>
        Translator.Render(pack ?? I18nPacks.Get("pl"),
            key, ConsoleText.Args(args));

    /// <summary>
    /// Only pages after the first carry a page number. A null page and page 1 both read as the
    /// plain items step.
    /// </summary>
    public static string StepName(SpotifyStep step, int? page, I18nPack? pack = null) => step switch
    {
        SpotifyStep.Token => T(pack, "msg.spotify.step.token"),
        SpotifyStep.Playlist => T(pack, "msg.spotify.step.playlist"),
        SpotifyStep.PlaylistItems => page is > 1
            ? T(pack, "msg.spotify.step.items_page", ("page", page))
            : T(pack, "msg.spotify.step.items"),
        _ => T(pack, "msg.spotify.step.other"),
    };

    /// <summary>
    /// Checks the exception itself, then its innermost cause. An OperationCanceledException reaches
    /// this point only when the caller's token was not cancelled, so it counts as a transport
    /// failure.
    /// </summary>
    private static bool IsTransportFailure(Exception ex)
    {
        // No HTTP response came back at all: DNS, refused, reset, or a request timeout.
        if (ex is HttpRequestException or TaskCanceledException or TimeoutException
            or OperationCanceledException or IOException)
            return true;

        var root = ex.GetBaseException();
        return root is System.Net.Sockets.SocketException or IOException or TimeoutException;
    }

    /// <summary>
    /// The body did come back, but somewhere in the exception chain it could not be parsed as JSON.
    /// </summary>
    private static bool IsResponseFormatFailure(Exception ex)
    {
        // Walks the whole InnerException chain and accepts either the Newtonsoft or the
        // System.Text.Json exception type.
        for (Exception? current = ex; current != null; current = current.InnerException)
            if (current is JsonException or System.Text.Json.JsonException)
                return true;
        return false;
    }

    /// <summary>
    /// The known Spotify blocking point: the first item read is refused with 401/403.
    /// </summary>
    public bool IsItemsAccessDenied =>
        Step == SpotifyStep.PlaylistItems && Page is null or 1 && HttpStatus is 401 or 403;

    public const string ItemsAccessDeniedFirstPage =
        "Spotify prawdopodobnie nie pozwolił Twojej aplikacji Spotify (tej, której dane wpisałeś w ustawieniach) odczytać pozycji playlisty, choć jej dane są poprawne (token działa). "
        + "To zachowanie po stronie Spotify, nie błąd w Twoich danych. "
        + "Listę utworów możesz zamiast tego wczytać z pliku CSV: „+ Nowa sesja” → „Wybierz plik CSV…”.";

    /// <summary>
    /// Strips surrounding spaces and trailing periods from the detail so that a single period ends
    /// the sentence. Prefix X with detail " Not found. " gives "X: Not found.", and a null or blank
    /// detail gives "X.".
    /// </summary>
    private static string Sentence(string prefix, string? spotifyMessage)
    {
        var detail = (spotifyMessage ?? "").Trim().TrimEnd('.').Trim();
        return detail.Length == 0 ? prefix + "." : prefix + ": " + detail + ".";
    }

    /// <summary>
    /// Null becomes the catalogue's moment text. Other values are clamped to
    /// 1..MaxRetryAfterSeconds and rounded up to the unit: 3601 gives 2 in the hours text, 90 gives
    /// "2 min" and 0 gives "1 s". Only the hours form goes through the catalogue; minutes and
    /// seconds use fixed suffixes.
    /// </summary>
    public static string RetryAfterText(int? seconds, I18nPack? pack = null)
    {
        if (seconds is not int s) return T(pack, "msg.spotify.time.moment");
        var capped = Math.Clamp(s, 1, MaxRetryAfterSeconds);
        if (capped >= 3600) return T(pack, "msg.spotify.time.hours", ("n", (capped + 3599) / 3600));
        if (capped >= 60) return $"{(capped + 59) / 60} min";
        return $"{capped} s";
    }

    /// <summary>
    /// The library's own message, or null when it is empty or only the default
    /// "Exception of type" text.
    /// </summary>
    private static string? UsefulLibraryMessage(Exception ex) =>
        string.IsNullOrWhiteSpace(ex.Message) || ex.Message.StartsWith("Exception of type", StringComparison.Ordinal)
            ? null
            : ex.Message;

    /// <summary>
    /// Classifies a failed step (HTTP status, transport failure or anything else) and builds
    /// the two lines of operator text for it.
    /// </summary>
    public static SpotifyStepException From(SpotifyStep step, int? page, Exception ex, SpotifyDiagnostics? diag = null)
    {
        // Status, message, error code and Retry-After are gathered first. Then one of three render
        // closures is chosen: HTTP status, no response, or anything else.
        int? status = null;
        string? spotifyMessage = null;
        string? errorCode = null;
        int? retryAfter = null;

        // ParseError supplies the body's message and error code. When the body yields no message,
        // the library's own message is used unless it is the default text.
        if (ex is APIException api && api.Response is { } response)
        {
            status = (int)response.StatusCode;
            (_, spotifyMessage, errorCode) = SpotifyDiagnostics.ParseError(response.Body as string);
            spotifyMessage ??= UsefulLibraryMessage(api);

            // Read as seconds in invariant culture, rounded up and clamped: "1.2" gives 2, "0"
            // gives 1, and a huge value gives MaxRetryAfterSeconds. A header that is not a finite
            // number, such as a date, leaves retryAfter null.
            if (SpotifyDiagnostics.Header(response.Headers, "Retry-After") is { } header
                && double.TryParse(header, System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.InvariantCulture, out var sec)
                && double.IsFinite(sec))
                retryAfter = (int)Math.Clamp(Math.Ceiling(sec), 1, MaxRetryAfterSeconds);
        }
        else if (ex is APIException unknown)
        {
            spotifyMessage = UsefulLibraryMessage(unknown);
        }
        // Account ids and the like never reach operator text.
        spotifyMessage = diag == null ? spotifyMessage : diag.Redact(spotifyMessage);

        // Switch order matters. The token step's invalid_client and 401/403/404 cases come before
        // the general access-denied and not-found hints, and the first-page item denial comes
        // before the generic 401/403. Any 404 after the token step reads as a missing playlist.
        // For example, a 429 on page 3 with Retry-After 30 gives a first line naming items page 3
        // with code 429, and a rate-limit hint saying "30 s".
        if (status is int code)
        {
            (string, string) Render(I18nPack? pack)
            {
                var first = Sentence(
                    T(pack, "msg.spotify.first.http",
                        ("step", StepName(step, page, pack)), ("code", code)),
                    spotifyMessage);

                var second = (step, code) switch
                {
                    (SpotifyStep.Token, _) when errorCode == "invalid_client" =>
                        T(pack, "msg.spotify.invalid_client"),
                    (SpotifyStep.Token, 401 or 403 or 404) =>
                        T(pack, "msg.spotify.log_hint"),
                    (SpotifyStep.PlaylistItems, 401 or 403) when page is null or 1 =>
                        T(pack, "msg.spotify.items_denied_first_page"),
                    (_, 401 or 403) =>
                        T(pack, "msg.spotify.access_denied"),
                    (_, 404) =>
                        T(pack, "msg.spotify.playlist_not_found"),
                    (_, 429) =>
                        T(pack, "msg.spotify.rate_limited", ("time", RetryAfterText(retryAfter, pack))),
                    (_, >= 500 and <= 599) =>
                        T(pack, "msg.spotify.server_error"),
                    _ => T(pack, "msg.spotify.log_hint"),
                };

                return (first, second);
            }

            return new SpotifyStepException(Render, step, page, code, spotifyMessage, errorCode, retryAfter, ex);
        }

        // The innermost exception's message becomes the detail, redacted when diagnostics are
        // present. The hint points at the network, and HttpStatus stays null.
        if (IsTransportFailure(ex))
        {
            var detail = diag == null ? ex.GetBaseException().Message : diag.Redact(ex.GetBaseException().Message);
            (string, string) Render(I18nPack? pack)
            {
                return (Sentence(
                        T(pack, "msg.spotify.first.no_response",
                            ("step", StepName(step, page, pack))), detail),
                        T(pack, "msg.spotify.check_network"));
            }

            return new SpotifyStepException(Render, step, page, null, spotifyMessage, errorCode, retryAfter, ex);
        }

        // A JSON parse failure anywhere in the chain shows the catalogue's bad-format text instead
        // of the parser's message. Otherwise the innermost message is shown, redacted when
        // diagnostics are present.
        var badFormat = IsResponseFormatFailure(ex);
        var raw = badFormat ? null : diag == null ? ex.GetBaseException().Message : diag.Redact(ex.GetBaseException().Message);
        return new SpotifyStepException(pack =>
        {
            var first = Sentence(
                T(pack, "msg.spotify.first.plain",
                    ("step", StepName(step, page, pack))),
                badFormat ? T(pack, "msg.spotify.bad_format") : raw);
            return (first, T(pack, "msg.spotify.log_hint"));
        }, step, page, null, spotifyMessage, errorCode, retryAfter, ex);
    }

    public string Render(I18nPack pack) => Join(_render(pack));

    /// <summary>Только первая строка с тем же переводом — для кратких мест страницы.</summary>
    public string RenderFirstLine(I18nPack pack) => _render(pack).First;

    /// <summary>Joins the two lines with a space.</summary>
    private static string Join((string First, string Second) lines) => lines.First + " " + lines.Second;
}

/// <summary>
/// Thrown when the input is neither a playlist id nor a recognised Spotify playlist address.
/// </summary>
public sealed class PlaylistAddressException() : Exception(
    SpotifyStepException.T(null, "msg.spotify.address_unrecognized")), ILocalizedError
{
    /// <summary>
    /// The base message uses the fallback pack, while Render gives the same key in the requested
    /// pack.
    /// </summary>
    public string Render(I18nPack pack) =>
        SpotifyStepException.T(pack, "msg.spotify.address_unrecognized");
}
