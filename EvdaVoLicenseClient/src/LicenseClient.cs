/*
 * Activates, refreshes and releases a subscription key against the licensing server, and keeps the
 * resulting signed verdict on disk for this device. Each public operation passes through Guarded,
 * which turns disk failures into StorageUnavailable. It then takes the cross-process lock, records
 * the pending request as InFlight, posts it through SendAsync and maps the reply to a
 * LicenseResult. Accept verifies a returned verdict, then stores it with its refresh token,
 * advances the clock ratchet and saves the term. A reactivate_required reply empties the state and
 * regenerates the device id. Read-only queries verify the stored verdict again against the current
 * device id on every call.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using EvdaVo.License.Core;

namespace EvdaVo.License.Client;

/// <summary>
/// The coordinator of one application. Operations that change the stored state
/// run under the cross-process lock.
/// </summary>
public sealed class LicenseClient : ILicenseClient
{
    private readonly HttpClient _http;
    private readonly LicenseClientOptions _options;
    private readonly LicenseStateStore _store;
    private readonly RatchetStore _ratchet;
    private readonly TermStore _term;
    private readonly DeviceIdentity _device;
    private readonly InterProcessLock _lock;
    private readonly TimeProvider _time;

    public LicenseClient(HttpClient http, LicenseClientOptions options,
        LicenseDirectory directory, TimeProvider? time = null)
    {
        // Plain http is refused unless the server is on loopback or the host is a debug build. A
        // non-null HostIsDebugBuild overrides detection by HostBuild.IsDebug.
        if (options.ServerUrl.Scheme != Uri.UriSchemeHttps
            && !options.ServerUrl.IsLoopback && !(options.HostIsDebugBuild ?? HostBuild.IsDebug()))
        {
            throw new ArgumentException("The license server URL must use https.", nameof(options));
        }

        _http = http;
        _options = options;
        // The stores, the device identity and the lock all sit in the one directory, so clients
        // built over the same directory in several processes read and guard the same state.
        _store = new LicenseStateStore(directory);
        _ratchet = new RatchetStore(directory);
        _term = new TermStore(directory);
        _device = new DeviceIdentity(directory);
        _lock = new InterProcessLock(directory);
        _time = time ?? TimeProvider.System;
        Verifier = new VerdictVerifier(options.KeySet, options.HostIsDebugBuild);
        Directory = directory;
    }

    public VerdictVerifier Verifier { get; }

    /// <summary>The storage directory.</summary>
    public LicenseDirectory Directory { get; }

    /// <summary>Creates the gate guarding features, sharing this client's stores.</summary>
    public LicenseGate CreateGate(Enforcement enforcement) => new(
        _store, _ratchet, Verifier, _device, enforcement, _time,
        new ObserveCounters(Directory, _options.App.Name, _time), _options.HostIsDebugBuild);

    public LicenseState ReadState() => _store.Read();

    public VerifiedVerdict? CurrentVerdict() => Current(_store.Read());

    public LicenseStatusView GetStatus()
    {
        var state = _store.Read();
        if (state.ReactivationRequired)
        {
            return new LicenseStatusView(LicenseStatus.ReactivationRequired, null);
        }

        var verified = Current(state);
        if (verified is null)
        {
            return new LicenseStatusView(LicenseStatus.NoKey, null);
        }

        var now = _time.GetUtcNow();
        // Revoked takes precedence. Active needs status "active", the current time strictly before
        // ValidUntil, and no clock rollback detected against the ratchet. Anything else, including
        // an unknown status string, reports Expired.
        var status = verified.Status == "revoked"
            ? LicenseStatus.Revoked
            : verified.Status == "active" && now < verified.ValidUntil
                && !ClockRatchet.IsRolledBack(_ratchet.Read(), now)
                    ? LicenseStatus.Active
                    : LicenseStatus.Expired;
        if (status != LicenseStatus.Active)
        {
            return new LicenseStatusView(status, null);
        }

        return new LicenseStatusView(status, verified.ValidUntil)
        {
            Term = CurrentTerm(verified, now)
        };
    }

    private LicenseTerm? CurrentTerm(VerifiedVerdict verified, DateTimeOffset now)
    {
        // No device id yet means nothing was ever sent, so there is nothing to cache.
        var deviceId = _device.TryGet();
        var term = deviceId is null ? null : _term.Read(deviceId, verified.CheckedAt);
        // A term whose Until has been reached is dropped, while a term without Until is kept. For
        // example, with Until at 10:00 and now at 10:00 the result is null, because the comparison
        // is <=.
        return term is { Until: { } until } && until <= now ? null : term;
    }

    public Task<LicenseResult> ActivateAsync(string keyInput, CancellationToken ct = default) =>
        Guarded(() => ActivateCoreAsync(keyInput, ct));

    public Task<LicenseResult> RefreshAsync(CancellationToken ct = default) =>
        Guarded(() => RefreshCoreAsync(ct));

    public Task<LicenseResult> DeactivateAsync(CancellationToken ct = default) =>
        Guarded(() => DeactivateCoreAsync(ct));

    /// <summary>
    /// Only IOException and UnauthorizedAccessException are converted; cancellation and all other
    /// exceptions still propagate to the caller.
    /// </summary>
    private static async Task<LicenseResult> Guarded(Func<Task<LicenseResult>> operation)
    {
        try
        {
            return await operation();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Disk failure is reported once per operation, never as an exception.
            return new LicenseResult(LicenseOutcome.StorageUnavailable, null);
        }
    }

    private async Task<LicenseResult> ActivateCoreAsync(string keyInput, CancellationToken ct)
    {
        // The key format is checked before the lock, so a malformed key never waits for it.
        if (LicenseKey.TryParse(keyInput, out var key) != LicenseKeyParseResult.Valid)
        {
            return new LicenseResult(LicenseOutcome.InvalidKeyFormat, null);
        }

        using var held = await _lock.TryAcquireAsync(_options.LockWait, ct);
        if (held is null)
        {
            return new LicenseResult(LicenseOutcome.Busy, null);
        }

        // There are at most two passes. The second pass happens only after a reactivate_required
        // reply on the first, and it uses a regenerated device id. A repeated reactivate_required
        // then ends in ReactivationRequired through the switch.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var state = _store.Read();
            var deviceId = _device.GetOrCreate();
            // A request still pending for the same device can be retried verbatim.
            var requestId = state.InFlight is { Operation: "activate", DeviceId: var pending }
                && pending == deviceId
                ? state.InFlight.RequestId : CrockfordId.New();
            // InFlight is written before sending. If the process dies or the network fails, the
            // next activation for the same device repeats the same request id.
            _store.Write(state with { InFlight = new InFlight("activate", requestId, null, deviceId) });

            var response = await SendAsync(
                "/v1/activate",
                new ActivateRequest(key, deviceId, requestId, _options.App, _options.Os), ct);

            if (response is { Verdict: { } verdict })
            {
                return Accept(verdict, deviceId, response.Term);
            }

            if (response.Code == "reactivate_required" && attempt == 0)
            {
                // A stale device never wins a device limit with the old identity.
                _store.Write(_store.Read() with { InFlight = null });
                _device.Regenerate();
                continue;
            }

            // InFlight is kept when there is no code (transport failure, 5xx) or the code is
            // rate_limited, so a retry repeats the request id; any other server code clears it.
            if (response.Code is not (null or "rate_limited"))
            {
                // An invalid key yields the same outcome every time.
                _store.Write(_store.Read() with { InFlight = null });
            }

            return response.Code switch
            {
                "invalid_key" => new LicenseResult(LicenseOutcome.InvalidKey, null),
                "device_limit" => new LicenseResult(LicenseOutcome.DeviceLimit, null),
                "subscription_expired" => new LicenseResult(LicenseOutcome.SubscriptionExpired, null),
                "subscription_revoked" => new LicenseResult(LicenseOutcome.SubscriptionRevoked, null),
                "reactivate_required" => new LicenseResult(LicenseOutcome.ReactivationRequired, null),
                _ => Unavailable(response)
            };
        }

        return new LicenseResult(LicenseOutcome.ReactivationRequired, null);
    }

    private async Task<LicenseResult> RefreshCoreAsync(CancellationToken ct)
    {
        // Concurrent callers all share one attempt: whoever holds the lock refreshes,
        // and the others see the state it wrote instead of sending their own request.
        var before = _store.Read();
        // The state is read before waiting. If the refresh token changed while this call waited,
        // another holder has already refreshed. Unlike activation, Busy here still returns the
        // stored verdict.
        var held = await _lock.TryAcquireAsync(_options.LockWait, ct);
        try
        {
            var state = _store.Read();
            if (held is null)
            {
                return new LicenseResult(LicenseOutcome.Busy, Current(state));
            }

            if (state.RefreshToken is null)
            {
                return new LicenseResult(
                    state.ReactivationRequired
                        ? LicenseOutcome.ReactivationRequired : LicenseOutcome.NoKey, null);
            }

            // Another process already finished this exact attempt while we waited.
            if (state.RefreshToken != before.RefreshToken && state.InFlight is null)
            {
                // The verdict that attempt stored is verified again for this device and reported.
                return Result(Current(state));
            }

            var deviceId = _device.GetOrCreate();
            var requestId = ReuseOrNew(state, "refresh");
            _store.Write(state with
            {
                InFlight = new InFlight("refresh", requestId, state.RefreshToken, deviceId)
            });

            // The old refresh token stays stored until this attempt is confirmed.
            var response = await SendAsync(
                "/v1/refresh",
                new RefreshRequest(deviceId, state.RefreshToken, requestId, _options.App, _options.Os), ct);

            if (response is { Verdict: { } verdict })
            {
                return Accept(verdict, deviceId, response.Term);
            }

            // Any other failure leaves the verdict, token and InFlight in place for a later retry.
            return response.Code == "reactivate_required"
                ? RequireReactivation()
                : Unavailable(response);
        }
        finally
        {
            held?.Dispose();
        }
    }

    private async Task<LicenseResult> DeactivateCoreAsync(CancellationToken ct)
    {
        using var held = await _lock.TryAcquireAsync(_options.LockWait, ct);
        if (held is null)
        {
            return new LicenseResult(LicenseOutcome.Busy, null);
        }

        var state = _store.Read();
        if (state.RefreshToken is null)
        {
            return new LicenseResult(LicenseOutcome.NoKey, null);
        }

        var deviceId = _device.GetOrCreate();
        var requestId = ReuseOrNew(state, "deactivate");
        _store.Write(state with
        {
            InFlight = new InFlight("deactivate", requestId, state.RefreshToken, deviceId)
        });

        var response = await SendAsync(
            "/v1/deactivate",
            new DeactivateRequest(deviceId, state.RefreshToken, requestId), ct);

        // Only 204 No Content counts as success; SendAsync returns it without a code or body.
        if (response.Status == HttpStatusCode.NoContent)
        {
            // Only a confirmed server response removes the key; a transport failure
            // leaves it installed with the pending request for the next launch.
            _store.Write(LicenseState.Empty);
            // The device id is regenerated, so a later activation presents itself as a new device.
            _device.Regenerate();
            return new LicenseResult(LicenseOutcome.Deactivated, null);
        }

        return response.Code == "reactivate_required"
            ? RequireReactivation()
            : Unavailable(response);
    }

    /// <summary>
    /// A pending id is reused only for the same operation and the same refresh token. For example,
    /// with InFlight("refresh", X, tokenA) and stored tokenA, X is resent. If the stored token is
    /// now tokenB, a new id is made.
    /// </summary>
    private static string ReuseOrNew(LicenseState state, string operation) =>
        state.InFlight is { Operation: var pending } && pending == operation
            && state.InFlight.Token == state.RefreshToken
                ? state.InFlight.RequestId : CrockfordId.New();

    private LicenseResult Accept(VerdictResponse response, string deviceId, LicenseTerm? term)
    {
        // Verification uses the device id that was sent and happens before anything is written, so
        // a rejected verdict leaves the previous state, including InFlight, untouched.
        var result = Verifier.Verify(response.Verdict, deviceId);
        if (!result.IsValid)
        {
            // A structurally malformed 200 is a server fault, not an offline network.
            return new LicenseResult(LicenseOutcome.ServerUnavailable, null);
        }

        var verdict = result.Verdict!;
        // Replacing the whole state clears InFlight and ReactivationRequired.
        _store.Write(new LicenseState
        {
            Verdict = response.Verdict, RefreshToken = response.RefreshToken
        });
        // The ratchet keeps CheckedAt; GetStatus compares the clock against it to detect rollback.
        _ratchet.Write(verdict.CheckedAt);
        _term.Save(deviceId, verdict.CheckedAt, term);
        return Result(verdict);
    }

    private LicenseResult RequireReactivation()
    {
        // A stale device drops its stored verdict and must start activation
        // again; the marker clears then.
        _store.Write(LicenseState.Empty with { ReactivationRequired = true });
        _device.Regenerate();
        return new LicenseResult(LicenseOutcome.ReactivationRequired, null);
    }

    private VerifiedVerdict? Current(LicenseState state)
    {
        // Without a device id nothing can be verified, so a stored verdict counts as absent.
        // Nothing is cached; every call verifies again.
        if (state.Verdict is not null && _device.TryGet() is { } deviceId
            && Verifier.Verify(state.Verdict, deviceId).Verdict is { } verified)
        {
            return verified;
        }

        return null;
    }

    /// <summary>
    /// A null verdict or an unrecognised status maps to NoKey with no verdict attached.
    /// </summary>
    private static LicenseResult Result(VerifiedVerdict? verdict) => verdict?.Status switch
    {
        "active" => new LicenseResult(LicenseOutcome.Active, verdict),
        "expired" => new LicenseResult(LicenseOutcome.Expired, verdict),
        "revoked" => new LicenseResult(LicenseOutcome.Revoked, verdict),
        _ => new LicenseResult(LicenseOutcome.NoKey, null)
    };

    /// <summary>
    /// Only rate_limited carries the server's RetryAfter; every other failure becomes
    /// ServerUnavailable.
    /// </summary>
    private static LicenseResult Unavailable(Response response) => response.Code == "rate_limited"
        ? new LicenseResult(LicenseOutcome.RateLimited, null, response.RetryAfter)
        : new LicenseResult(LicenseOutcome.ServerUnavailable, null);

    /// <summary>
    /// A missing header yields null, a single value is returned as is, and several values yield an
    /// empty string.
    /// </summary>
    private static string? Header(HttpResponseMessage response, string name) =>
        !response.Headers.TryGetValues(name, out var values)
            ? null
            : values.ToArray() is [var one] ? one : "";

    private async Task<Response> SendAsync<T>(string path, T body, CancellationToken ct)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The same linked token bounds both the send and the body read, so RequestTimeout
            // covers the whole exchange.
            timeout.CancelAfter(_options.RequestTimeout);
            using var response = await _http.PostAsJsonAsync(
                new Uri(_options.ServerUrl, path), body, LicenseApi.JsonOptions, timeout.Token);

            if (response.StatusCode == HttpStatusCode.OK)
            {
                var verdict = await response.Content.ReadFromJsonAsync<VerdictResponse>(
                    LicenseApi.JsonOptions, timeout.Token);
                var term = LicenseTerm.Parse(
                    Header(response, "X-License-Until"), Header(response, "X-License-Until-Reason"));
                return new Response(response.StatusCode, verdict, null, null, term);
            }

            // 4xx answers have a code; anything else is an indeterminate failure.
            if ((int)response.StatusCode >= 500 || response.StatusCode == HttpStatusCode.NoContent)
            {
                return new Response(response.StatusCode, null, null, null);
            }

            var error = await response.Content.ReadFromJsonAsync<ErrorResponse>(
                LicenseApi.JsonOptions, timeout.Token);
            // RetryAfter in the body is in seconds, so 30 becomes a TimeSpan of 30 seconds.
            var retryAfter = error?.RetryAfter is { } seconds
                ? TimeSpan.FromSeconds(seconds) : (TimeSpan?)null;
            return new Response(response.StatusCode, null, error?.Code, retryAfter);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException
            or JsonException or NotSupportedException) && !ct.IsCancellationRequested)
        {
            // Network errors, the internal timeout and unparsable bodies become a reply with no
            // status and no code, which callers report as ServerUnavailable. If the caller's own
            // token was cancelled, the exception propagates instead.
            return new Response(null, null, null, null);
        }
    }

    /// <summary>
    /// A null Status means no HTTP answer was received. Verdict and Term are set only on 200.
    /// </summary>
    private sealed record Response(
        HttpStatusCode? Status, VerdictResponse? Verdict,
        string? Code, TimeSpan? RetryAfter, LicenseTerm? Term = null);
}
