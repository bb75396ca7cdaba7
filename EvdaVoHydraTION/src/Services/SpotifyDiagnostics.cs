/*
 * Turns each Spotify web call of the playlist import into one key=value log line and keeps
 * registered secret values out of it. LoggingHttpClient wraps the library's HTTP client,
 * classifies the path into an import step, times the inner call and builds the line from
 * SpotifyDiagnostics helpers; at status 400 or above it adds the parsed error, whitelisted headers
 * and a body head. Every free-text value passes through Safe, which redacts, flattens to one line,
 * truncates and escapes. Redaction only knows values already registered, so credentials and the
 * token must be registered before any line that could echo them. The secret list is shared across
 * calls and guarded by a lock, and the sink receives each finished line.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SpotifyAPI.Web.Http;
using EvdaVo.HydraTION.Data;

namespace EvdaVo.HydraTION.Services;

/// <summary>
/// Diagnostic logging for the Spotify playlist import. Lines are human-readable
/// <c>key=value</c> with short keys, single-line <c>\"…\"</c>-quoted text values,
/// and a shared <c>at=&lt;UTC&gt;</c> prefix.
///
/// Everything here must be safe to share: the client secret, the raw Authorization
/// header and the token response must never reach a log line. The client id is logged
/// only as a fingerprint and a length.
/// Playlist names from Spotify are attacker-controlled and go quoted and escaped.
/// </summary>
public sealed class SpotifyDiagnostics
{
    /// <summary>
    /// Guards _secrets so registration and Redact's snapshot never see the list mid-change.
    /// </summary>
    private readonly Lock _lock = new();
    /// <summary>
    /// Exact, case-sensitive strings, each at least 6 characters, deduplicated and never removed.
    /// </summary>
    private readonly List<string> _secrets = [];
    private readonly Action<string> _sink;
    /// <summary>
    /// Replaceable clock, so timestamps and skew can be pinned to a known instant.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;

    public SpotifyDiagnostics(Action<string> sink, Func<DateTimeOffset>? now = null)
    {
        _sink = sink;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public DateTimeOffset UtcNow => _now();

    /// <summary>Registered secrets are scrubbed from every line, including exception text.</summary>
    public void RegisterSecrets(params string?[] values)
    {
        lock (_lock)
        {
            foreach (var value in values)
            {
                // A very short value would redact innocent text.
                if (string.IsNullOrEmpty(value) || value.Length < 6 || _secrets.Contains(value))
                    continue;
                _secrets.Add(value);
            }
        }
    }

    /// <summary>
    /// Registers the raw Basic credential and every variant of it that could show up in
    /// an error, log line or exception message: raw, trimmed and base64 forms are all
    /// covered so none of them can leak in clear text.
    /// </summary>
    public void RegisterCredentials(string clientId, string clientSecret)
    {
        // Base64 of the UTF-8 bytes, the encoding HTTP Basic auth uses for id:secret.
        static string B64(string v) => Convert.ToBase64String(Encoding.UTF8.GetBytes(v));
        var trimmedId = clientId.Trim();
        var trimmedSecret = clientSecret.Trim();
        // Example: id " abc123 " and secret "s3cr3tXY" register the raw and trimmed id and the
        // secret once (trimming changes nothing, so the copy is dropped), plus both Basic forms
        // and the base64 of each part.
        RegisterSecrets(
            clientId, clientSecret,
            trimmedId, trimmedSecret,
            B64($"{clientId}:{clientSecret}"), B64($"{trimmedId}:{trimmedSecret}"),
            B64(trimmedId), B64(trimmedSecret));
    }

    /// <summary>Replaces every registered secret with <c>[redacted]</c>.</summary>
    public string Redact(string? text)
    {
        // Null and empty both give an empty string, so callers always get a non-null result.
        if (string.IsNullOrEmpty(text))
            return "";
        string[] registered;
        // Copies the list under the lock so replacement runs without holding it.
        lock (_lock) registered = [.. _secrets];
        foreach (var secret in registered)
            text = text.Replace(secret, "[redacted]", StringComparison.Ordinal);
        return text;
    }

    /// <summary>
    /// Log-safe rendering of a free-form value: single line, cut at a length, secrets
    /// scrubbed, and backslash-escaped for the quoted <c>"…"</c> form.
    /// </summary>
    public string Safe(string? text, int max = 300)
    {
        // Redaction runs on the full text before flattening and cutting, so a secret split by a
        // line break or by the cut point is still matched whole.
        var singled = Regex.Replace(Redact(text), @"[\r\n\t]+", " ").Trim();
        if (singled.Length > max)
            singled = singled[..max] + "…";
        // Backslashes are doubled before quotes are escaped; the other order would double the
        // backslash added in front of each quote.
        return singled.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    /// <summary>
    /// The Z is literal: the stamp shows the clock's own time components, which are UTC with the
    /// default clock.
    /// </summary>
    public void Log(string line) => _sink($"at={UtcNow:yyyy-MM-ddTHH:mm:ss.fffZ} spotify {line}");

    public void Warn(string line) => Log($"WARN {line}");

    /// <summary>SHA-256 fingerprint, first 8 hex chars — the canonical form for trait logging.</summary>
    public static string Fingerprint(string? value)
    {
        // Trims before hashing, so ids differing only by surrounding whitespace share a
        // fingerprint; null hashes like empty.
        var hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes((value ?? "").Trim()));
        // Keeps the first 8 of 64 hex digits, lowercased, enough to compare ids across lines
        // without showing them.
        return Convert.ToHexString(hash)[..8].ToLowerInvariant();
    }

    /// <summary>
    /// One line per process start. Proxy presence explains connection behaviour that
    /// otherwise looks random. Values are presence-only — a proxy URL may carry credentials.
    /// </summary>
    public void LogStartup(Func<string, string?>? env = null)
    {
        env ??= Environment.GetEnvironmentVariable;
        var zone = TimeZoneInfo.Local;
        // yes when any listed name, upper or lower case, has a non-empty value; the value is never
        // read further.
        string Has(params string[] names) => names.Any(n => !string.IsNullOrEmpty(env(n))) ? "yes" : "no";
        // The offset is taken at the clock's current instant, so it reflects daylight saving then
        // in effect.
        Log($"startup app={BotVersion.Current} " +
            $"os=\"{RuntimeInformation.OSDescription}\" arch={RuntimeInformation.ProcessArchitecture} " +
            $"tz={zone.Id} utc_offset={(zone.GetUtcOffset(UtcNow) < TimeSpan.Zero ? "-" : "")}{zone.GetUtcOffset(UtcNow):hh\\:mm} utc_now={UtcNow:yyyy-MM-ddTHH:mm:ssZ} " +
            $"proxy_http={Has("HTTP_PROXY", "http_proxy")} proxy_https={Has("HTTPS_PROXY", "https_proxy")} " +
            $"proxy_all={Has("ALL_PROXY", "all_proxy")}");
    }

    /// <summary>
    /// The credential traits that make a 400 diagnosable without ever logging the secret:
    /// which source won, a fingerprint of the client id, both lengths, and whether either
    /// value carried surrounding whitespace.
    /// </summary>
    public void LogCredentials(string source, string clientId, string clientSecret)
    {
        // Null arguments count as empty and log length 0.
        var rawId = clientId ?? "";
        var rawSecret = clientSecret ?? "";
        // The fingerprint trims but the lengths do not, so an id pasted with a trailing newline
        // keeps its fingerprint while its length and whitespace flag change.
        Log($"credentials source={source} client_id_fp={Fingerprint(rawId)} client_id_len={rawId.Length} " +
            $"client_secret_len={rawSecret.Length} " +
            $"client_id_had_whitespace={(rawId != rawId.Trim()).ToString().ToLowerInvariant()} " +
            $"client_secret_had_whitespace={(rawSecret != rawSecret.Trim()).ToString().ToLowerInvariant()}");
    }

    /// <summary>
    /// Which kind of playlist input reached URI parsing and whether it yielded an id.
    /// Only the presence of the URL's <c>si</c> share token is logged, never its value;
    /// the id is logged because it is already public in the playlist URL.
    /// </summary>
    public void LogPlaylistInput(string input, string? playlistId)
    {
        playlistId ??= "";
        string kind;
        string host = "";
        var hasShare = false;
        // Only absolute http or https URIs count as url; anything else falls to the spotify:
        // prefix check.
        if (Uri.TryCreate(input, UriKind.Absolute, out var uri) &&
            (uri.Scheme == "http" || uri.Scheme == "https"))
        {
            kind = "url";
            host = uri.Host;
            // Checks only that si= appears; the token's value never leaves this method.
            hasShare = uri.Query.Contains("si=", StringComparison.Ordinal);
        }
        else
            kind = input.StartsWith("spotify:", StringComparison.OrdinalIgnoreCase) ? "uri" : "raw";
        // Expects exactly 22 ASCII letters or digits; an empty id logs false.
        var looksValid = Regex.IsMatch(playlistId, "^[0-9A-Za-z]{22}$");
        Log($"playlist_input kind={kind} host={(host.Length > 0 ? host : "-")} input_len={input.Length} " +
            $"has_si={hasShare.ToString().ToLowerInvariant()} " +
            $"recognized={(playlistId.Length > 0).ToString().ToLowerInvariant()} " +
            $"playlist_id={(playlistId.Length > 0 ? Safe(playlistId, 64) : "-")} id_len={playlistId.Length} " +
            $"id_looks_valid={looksValid.ToString().ToLowerInvariant()}");
    }

    /// <summary>Outcome of the client-credentials exchange; the token value never appears.</summary>
    public void LogTokenIssued(string tokenType, int expiresIn, string accessToken)
    {
        // Registered before logging so every later line, including exception and error text,
        // redacts it; a null token is skipped and logs length 0.
        RegisterSecrets(accessToken);
        Log($"token_issued token_type={Safe(tokenType, 32)} expires_in={expiresIn} token_len={accessToken?.Length ?? 0}");
    }

    /// <summary>Log name of an import step.</summary>
    public static string Step(SpotifyStep step) => step switch
    {
        SpotifyStep.Token => "token",
        SpotifyStep.Playlist => "playlist",
        SpotifyStep.PlaylistItems => "playlist_items",
        _ => "other",
    };

    /// <summary>First header value by name, case-insensitively.</summary>
    public static string? Header(IReadOnlyDictionary<string, string> headers, string name)
    {
        // A null dictionary yields null, which callers treat as an absent header.
        if (headers is null)
            return null;
        // Linear scan returning the first case-insensitive match, whatever comparer the dictionary
        // was built with.
        foreach (var (k, v) in headers)
            if (string.Equals(k, name, StringComparison.OrdinalIgnoreCase))
                return v;
        return null;
    }

    /// <summary>
    /// Only whitelisted headers, as <c>h.&lt;lowercase-name&gt;="…"</c> pairs.
    /// A blacklist would leak whatever Spotify adds tomorrow; unknown headers are
    /// ignored and a missing one is simply absent rather than "-" noise.
    /// </summary>
    public string HeaderSummary(IReadOnlyDictionary<string, string> headers)
    {
        var parts = new List<string>();
        // Output follows whitelist order, not response order, so lines from different calls line
        // up.
        foreach (var name in HeaderWhitelist)
        {
            var value = Header(headers, name);
            if (value is not null)
                parts.Add($"h.{name.ToLowerInvariant()}=\"{Safe(value, 120)}\"");
        }
        return string.Join(' ', parts);
    }

    /// <summary>Local clock minus the server <c>Date</c>, in seconds.</summary>
    public double? ClockSkewSeconds(IReadOnlyDictionary<string, string> headers)
    {
        // Positive means the local clock is ahead; e.g. local 12:00:03.4 against Date 12:00:00
        // gives 3.4.
        var date = Header(headers, "Date");
        // An absent or unparsable Date gives null, and DoRequest then leaves clock_skew_s out.
        return date is not null &&
               DateTimeOffset.TryParse(date, CultureInfo.InvariantCulture,
                   DateTimeStyles.AssumeUniversal, out var server)
            ? Math.Round((UtcNow - server).TotalSeconds, 1)
            : null;
    }

    /// <summary>
    /// Spotify's OAuth error body: either <c>{"error":{"status":N,"message":"…"}}</c>
    /// (the data API) or a bare <c>"error":"code"</c> with an optional
    /// <c>error_description</c> (the token endpoint). Null fields when absent.
    /// </summary>
    public static (int? Status, string? Message, string? Code) ParseError(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return (null, null, null);
        try
        {
            using var doc = JsonDocument.Parse(body);
            // An array, a scalar or an object without an error property is not an error body.
            if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                !doc.RootElement.TryGetProperty("error", out var error))
                return (null, null, null);
            if (error.ValueKind == JsonValueKind.Object)
            {
                int? status = null;
                // A non-numeric or out-of-range status stays null instead of throwing.
                if (error.TryGetProperty("status", out var s) && s.TryGetInt32(out var n))
                    status = n;
                string? message = error.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String
                    ? m.GetString()
                    : null;
                return (status, message, null);
            }
            if (error.ValueKind == JsonValueKind.String)
            {
                var code = error.GetString();
                string? description = doc.RootElement.TryGetProperty("error_description", out var d) &&
                                      d.ValueKind == JsonValueKind.String
                    ? d.GetString()
                    : null;
                // Falls back to the code as Message when error_description is blank; e.g.
                // {"error":"invalid_client"} gives (null, "invalid_client", "invalid_client").
                return (null, string.IsNullOrWhiteSpace(description) ? code : description, code);
            }
        }
        catch (JsonException)
        {
            // Not JSON (HTML error page, proxy text) — head-of-body already covers that.
        }
        // Also reached when error is neither object nor string, such as a number, null or array.
        return (null, null, null);
    }

    /// <summary>Reconstructs the request URI the way SpotifyAPI-NET does.</summary>
    public static Uri RequestUri(IRequest request)
    {
        // An absolute endpoint is used as given and the base address is ignored.
        if (request.Endpoint.IsAbsoluteUri)
            return request.Endpoint;
        // Relative endpoints are resolved against the configured base address; the
        // fallback keeps the logging wrapper defensive.
        return new Uri(request.BaseAddress ?? new Uri("https://unknown.invalid/"), request.Endpoint);
    }

    /// <summary>
    /// Maps a request path onto the import flow. Anything not in the closed set is
    /// <see cref="SpotifyStep.Other"/>.
    /// </summary>
    public static SpotifyStep ClassifyPath(string path)
    {
        // Ordinal prefix match on a path without a query, as AbsolutePath supplies it.
        if (path.StartsWith("/api/token", StringComparison.Ordinal))
            return SpotifyStep.Token;
        // Both patterns are anchored with one segment for the id: /v1/playlists/abc/tracks is
        // PlaylistItems, /v1/playlists/abc is Playlist, /v1/playlists/abc/images is Other.
        if (Regex.IsMatch(path, @"^/v1/playlists/[^/]+/(items|tracks)$"))
            return SpotifyStep.PlaylistItems;
        if (Regex.IsMatch(path, @"^/v1/playlists/[^/]+$"))
            return SpotifyStep.Playlist;
        return SpotifyStep.Other;
    }

    /// <summary>
    /// Matched case-insensitively by Header; this set bounds which header text can reach a line,
    /// and Authorization is not in it.
    /// </summary>
    private static readonly string[] HeaderWhitelist =
    [
        "Date", "Retry-After", "WWW-Authenticate", "X-Request-Id", "Sp-Trace-Id", "Content-Type", "Server", "Via",
    ];
}

/// <summary>
/// Logs every HTTP request SpotifyAPI-NET makes — token or data, any status — as one
/// structured line, without changing the library's request path.
///
/// For a non-200 response the parsed error and a short head of an unparsed body are
/// logged; the Authorization header is never logged.
/// </summary>
public sealed class LoggingHttpClient : IHTTPClient, IDisposable
{
    /// <summary>
    /// Every request, timeout change and disposal passes through to this client unchanged.
    /// </summary>
    private readonly IHTTPClient _inner;
    private readonly SpotifyDiagnostics _diag;

    public LoggingHttpClient(IHTTPClient inner, SpotifyDiagnostics diag)
    {
        _inner = inner;
        _diag = diag;
    }

    public void SetRequestTimeout(TimeSpan timeout) => _inner.SetRequestTimeout(timeout);

    public void Dispose() => _inner.Dispose();

    /// <summary>
    /// Logs exactly one line per call: an exception line before rethrowing, or a status line after
    /// the inner call returns.
    /// </summary>
    public async Task<IResponse> DoRequest(IRequest request, CancellationToken cancel)
    {
        // Classifies the resolved absolute path, so relative and absolute endpoints map to the
        // same step.
        var uri = SpotifyDiagnostics.RequestUri(request);
        var path = uri.AbsolutePath;
        var host = uri.Host;
        var step = SpotifyDiagnostics.ClassifyPath(path);

        // The paging offset comes from the request parameters or, failing that, the URI query.
        string? offset = null;
        // Parameters win over the query; e.g. a URI ending ?limit=100&offset=200 with no offset
        // parameter logs offset=200.
        if (request.Parameters is { } p && p.TryGetValue("offset", out var v))
            offset = v;
        else
        {
            var m = Regex.Match(uri.Query, @"[?&]offset=(\d+)");
            if (m.Success)
                offset = m.Groups[1].Value;
        }

        // Shared prefix of both outcome lines; it holds the path only, never headers, body or
        // query string.
        var head = $"call step={SpotifyDiagnostics.Step(step)} method={request.Method.Method} host={host} path={path}" +
                   (offset is null ? "" : " offset=" + offset);
        var sw = Stopwatch.StartNew();
        IResponse response;
        try
        {
            response = await _inner.DoRequest(request, cancel);
        }
        catch (Exception ex)
        {
            // GetBaseException reaches the innermost cause; Safe redacts any echoed secret and
            // escapes quotes.
            _diag.Log($"{head} result=exception ms={sw.ElapsedMilliseconds} " +
                      $"exception={ex.GetType().Name} message=\"{_diag.Safe(ex.GetBaseException().Message)}\"");
            // Rethrows with the original stack trace, so the library sees the same failure as
            // without logging.
            throw;
        }

        var status = (int)response.StatusCode;
        var skew = _diag.ClockSkewSeconds(response.Headers);
        // Invariant culture keeps a comma decimal separator out of the key=value text.
        var line = $"{head} status={status} ms={sw.ElapsedMilliseconds}" +
                   (skew is null ? "" : " clock_skew_s=" + skew.Value.ToString("0.0", CultureInfo.InvariantCulture));
        // Bodies and headers are added only at 400 and above, so successful playlist data never
        // reaches the log.
        if (status >= (int)HttpStatusCode.BadRequest)
        {
            // A fault (≥400): log the parsed error, the whitelisted headers and, when the
            // body is not a Spotify error object, a short head of the body.
            var (errStatus, errMessage, errCode) = SpotifyDiagnostics.ParseError(response.Body as string);
            // - marks fields the body did not carry; codes are cut at 64 characters, messages at
            // 300.
            line += $" error_status={(errStatus is null ? "-" : errStatus.Value.ToString(CultureInfo.InvariantCulture))}" +
                    $" error_code=\"{_diag.Safe(errCode ?? "-", 64)}\" error_message=\"{_diag.Safe(errMessage ?? "-")}\"";
            var headers = _diag.HeaderSummary(response.Headers);
            if (headers.Length > 0)
                line += " " + headers;
            // A parsed message means the body was understood, so the raw body is not repeated;
            // otherwise up to 160 characters of, say, an HTML or proxy page are kept.
            if (errMessage is null && response.Body is string b0 && b0.Length > 0)
                line += " body_head=\"" + _diag.Safe(b0, 160) + "\"";
        }
        _diag.Log(line);
        // The untouched response goes back, so the library's own parsing and error mapping are
        // unchanged.
        return response;
    }
}
