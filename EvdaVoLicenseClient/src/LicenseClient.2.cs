/*
 * Runs license activation, refresh and deactivation against the license server and keeps the
 * signed verdict and refresh token in a local state store. Each network operation runs inside
 * Guarded, takes an inter-process lock, and records an InFlight entry with a request id before
 * sending, so a repeat after a failed or interrupted call can reuse that id. SendAsync folds every
 * HTTP outcome into a Response record. Accept verifies a returned verdict against the device id
 * before storing it and advancing the clock ratchet. GetStatus and CurrentVerdict re-verify the
 * stored verdict on every call.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using EvdaVo.License.Core;

namespace EvdaVo.License.Client;

public sealed class LicenseClient : ILicenseClient
{
    private readonly HttpClient _http;
    private readonly LicenseClientOptions _options;
    private readonly LicenseStateStore _store;
    private readonly RatchetStore _ratchet;
    private readonly DeviceIdentity _device;
    private readonly InterProcessLock _lock;
    private readonly TimeProvider _time;

    public LicenseClient(
        HttpClient http,
        LicenseClientOptions options,
        LicenseDirectory directory,
        TimeProvider? time = null)
    {
        if (options.ServerUrl.Scheme != Uri.UriSchemeHttps && !options.ServerUrl.IsLoopback &&
            !(options.HostIsDebugBuild ?? HostBuild.IsDebug()))
            throw new ArgumentException("The license server URL must use https.", nameof(options));

        _http = http;
        _options = options;
        _store = new(directory);
        _ratchet = new(directory);
        _device = new DeviceIdentity(directory);
        _lock = new(directory);
        _time = time ?? TimeProvider.System;
        Verifier = new(options.KeySet, options.HostIsDebugBuild);
        Directory = directory;
    }

    public VerdictVerifier Verifier { get; }
    public LicenseDirectory Directory { get; }

    /// <summary>
    /// Each gate shares this client's store, ratchet, verifier and device identity but gets its own
    /// ObserveCounters.
    /// </summary>
    public LicenseGate CreateGate(Enforcement enforcement) => new(
        _store, _ratchet, Verifier, _device, enforcement, _time,
        new ObserveCounters(Directory, _options.App.Name, _time), _options.HostIsDebugBuild);

    public LicenseState ReadState() => _store.Read();

    public VerifiedVerdict? CurrentVerdict() => Current(_store.Read());

    /// <summary>
    /// The reactivation flag is checked before the verdict, so it wins even when a verdict remains.
    /// A verdict that is missing or fails verification, or a missing device id, reports NoKey.
    /// Active needs now before ValidUntil and a clock the ratchet does not see as rolled back. Any
    /// other status, including an unknown one, reports Expired.
    /// </summary>
    public LicenseStatusView GetStatus()
    {
        LicenseState state = _store.Read();
        if (state.ReactivationRequired)
            return new(LicenseStatus.ReactivationRequired, null);
        VerifiedVerdict? verdict = Current(state);
        if (verdict is null)
            return new(LicenseStatus.NoKey, null);

        DateTimeOffset now = _time.GetUtcNow();
        return verdict.Status switch
        {
            "revoked" => new(LicenseStatus.Revoked, null),
            "active" when now < verdict.ValidUntil &&
                          !ClockRatchet.IsRolledBack(_ratchet.Read(), now) => new(
                LicenseStatus.Active,
                verdict.ValidUntil),
            _ => new(LicenseStatus.Expired, null)
        };
    }

    public Task<LicenseResult> ActivateAsync(string keyInput, CancellationToken ct = default)
        => Guarded(() => ActivateCoreAsync(keyInput, ct));
    public Task<LicenseResult> RefreshAsync(CancellationToken ct = default)
        => Guarded(() => RefreshCoreAsync(ct));
    public Task<LicenseResult> DeactivateAsync(CancellationToken ct = default)
        => Guarded(() => DeactivateCoreAsync(ct));

    /// <summary>Storage trouble — unreadable or read-only storage, the lock file
    /// among it — is an outcome, not an exception.</summary>
    private static async Task<LicenseResult> Guarded(Func<Task<LicenseResult>> operation)
    {
        // Only IOException and UnauthorizedAccessException are caught; cancellation and all other
        // exceptions still propagate.
        try { return await operation(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new(LicenseOutcome.StorageUnavailable, null);
        }
    }

    private async Task<LicenseResult> ActivateCoreAsync(string keyInput, CancellationToken ct)
    {
        // The key format is checked before the lock, so malformed input never waits on the lock or
        // touches storage.
        if (LicenseKey.TryParse(keyInput, out var licenseKey) != LicenseKeyParseResult.Ok)
            return new(LicenseOutcome.InvalidKeyFormat, null);

        // The lock is held across both attempts and released when the method returns; failing to
        // get it within LockWait yields Busy.
        using var held = await _lock.TryAcquireAsync(_options.LockWait, ct);
        if (held is null)
            return new(LicenseOutcome.Busy, null);

        // The loop runs a second pass only after reactivate_required on the first pass, using a
        // freshly regenerated device id. On the second pass that code falls through to the switch
        // and returns ReactivationRequired.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            LicenseState state = _store.Read();
            string deviceId = _device.GetOrCreate();
            // A pending activate for the same device reuses its request id. Because InFlight is
            // written before sending, a call that timed out or was cut short sends the same id
            // next time.
            var requestId = state.InFlight is { } flight &&
                            flight.Operation == "activate" &&
                            flight.DeviceId == deviceId
                ? flight.RequestId
                : CrockfordId.New();
            _store.Write(state with
            {
                InFlight = new("activate", requestId, null, deviceId)
            });

            Response response = await SendAsync(
                "/v1/activate",
                new ActivateRequest(licenseKey, deviceId, requestId, _options.App, _options.Os),
                ct);
            if (response.Verdict is not null)
                return Accept(response.Verdict, deviceId);
            if (response.Code == "reactivate_required" && attempt == 0)
            {
                // InFlight is cleared before the device id changes, so the retry writes a new
                // entry with a new request id.
                _store.Write(_store.Read() with { InFlight = null });
                _device.Regenerate();
                continue;
            }
            // Transport failures, timeouts, 5xx responses and rate limiting all leave InFlight in
            // place for a later retry. The codes handled below are final and clear it.
            if (response.Code is null or "rate_limited")
                return Unavailable(response);
            _store.Write(_store.Read() with { InFlight = null });
            return new(response.Code switch
            {
                "invalid_key" => LicenseOutcome.InvalidKey,
                "device_limit" => LicenseOutcome.DeviceLimit,
                "subscription_expired" => LicenseOutcome.SubscriptionExpired,
                "subscription_revoked" => LicenseOutcome.SubscriptionRevoked,
                "reactivate_required" => LicenseOutcome.ReactivationRequired,
                _ => LicenseOutcome.ServerUnavailable
            }, null);
        }
        return new(LicenseOutcome.ReactivationRequired, null);
    }

    private async Task<LicenseResult> RefreshCoreAsync(CancellationToken ct)
    {
        // This snapshot is read before waiting on the lock. Comparing its refresh token with the
        // one read under the lock shows whether another caller rotated the token meanwhile.
        LicenseState before = _store.Read();
        using var held = await _lock.TryAcquireAsync(_options.LockWait, ct);
        if (held is null)
            return new(LicenseOutcome.Busy, Current(_store.Read()));

        LicenseState state = _store.Read();
        if (state.RefreshToken is null)
            return new(
                state.ReactivationRequired
                    ? LicenseOutcome.ReactivationRequired
                    : LicenseOutcome.NoKey, null);
        // Another caller rotated while we waited: use the winner's outcome.
        if (state.RefreshToken != before.RefreshToken && state.InFlight is null)
            return Result(Current(state));

        string deviceId = _device.GetOrCreate();
        // A pending refresh id is reused only if it was recorded against the current refresh
        // token; a rotated token gets a fresh id.
        var requestId = ReuseOrNew(state, "refresh");
        _store.Write(state with { InFlight = new("refresh", requestId, state.RefreshToken, deviceId) });

        Response response = await SendAsync(
            "/v1/refresh",
            new RefreshRequest(deviceId, state.RefreshToken, requestId, _options.App, _options.Os),
            ct);
        // Only reactivate_required wipes local state. Other failures keep the stored verdict and
        // the InFlight entry.
        return response.Verdict is not null
            ? Accept(response.Verdict, deviceId)
            : response.Code == "reactivate_required"
                ? RequireReactivation()
                : Unavailable(response);
    }

    private async Task<LicenseResult> DeactivateCoreAsync(CancellationToken ct)
    {
        using var held = await _lock.TryAcquireAsync(_options.LockWait, ct);
        if (held is null)
            return new(LicenseOutcome.Busy, null);

        LicenseState state = _store.Read();
        if (state.RefreshToken is null)
            return new(LicenseOutcome.NoKey, null);

        string deviceId = _device.GetOrCreate();
        var requestId = ReuseOrNew(state, "deactivate");
        _store.Write(state with
        {
            InFlight = new("deactivate", requestId, state.RefreshToken, deviceId)
        });

        Response response = await SendAsync(
            "/v1/deactivate",
            new DeactivateRequest(deviceId, state.RefreshToken!, requestId),
            ct);
        // Only a 204 counts as success. The state is emptied and the device id regenerated, so a
        // later activation presents a new device.
        if (response.Status == HttpStatusCode.NoContent)
        {
            _store.Write(LicenseState.Empty);
            _device.Regenerate();
            return new(LicenseOutcome.Deactivated, null);
        }
        return response.Code == "reactivate_required"
            ? RequireReactivation()
            : Unavailable(response);
    }

    /// <summary>
    /// Example: an InFlight entry ("refresh", id R, token T) with stored token T returns R. If the
    /// stored token has rotated to T2, a new id is returned.
    /// </summary>
    private static string ReuseOrNew(LicenseState state, string operation) =>
        state.InFlight is { } flight &&
        flight.Operation == operation &&
        flight.Token == state.RefreshToken
            ? flight.RequestId
            : CrockfordId.New();

    /// <summary>
    /// Verification happens before anything is written. A verdict that fails verification is
    /// reported as ServerUnavailable and leaves the prior state and InFlight untouched. A valid one
    /// replaces the whole state, which drops InFlight and ReactivationRequired, and advances the
    /// ratchet to its CheckedAt.
    /// </summary>
    private LicenseResult Accept(VerdictResponse response, string deviceId)
    {
        VerificationResult verified = Verifier.Verify(response.Verdict, deviceId);
        if (!verified.IsValid)
            return new(LicenseOutcome.ServerUnavailable, null);

        VerifiedVerdict verdict = verified.Verdict!;
        _store.Write(new LicenseState { Verdict = response.Verdict, RefreshToken = response.RefreshToken });
        _ratchet.Write(verdict.CheckedAt);
        return Result(verdict);
    }

    private LicenseResult RequireReactivation()
    {
        // The verdict and token are dropped and the flag is set, which GetStatus and
        // RefreshCoreAsync read. The device id is regenerated.
        _store.Write(LicenseState.Empty with { ReactivationRequired = true });
        _device.Regenerate();
        return new(LicenseOutcome.ReactivationRequired, null);
    }

    /// <summary>
    /// TryGet does not create a device id, so before any activation this returns null. An invalid
    /// stored verdict also yields null.
    /// </summary>
    private VerifiedVerdict? Current(LicenseState state)
    {
        if (state.Verdict is null)
            return null;
        return _device.TryGet() is { } deviceId
            ? Verifier.Verify(state.Verdict, deviceId).Verdict
            : null;
    }

    /// <summary>
    /// A null verdict or an unrecognised status both map to NoKey with no verdict attached.
    /// </summary>
    private static LicenseResult Result(VerifiedVerdict? verdict) => verdict?.Status switch
    {
        "active" => new(LicenseOutcome.Active, verdict),
        "expired" => new(LicenseOutcome.Expired, verdict),
        "revoked" => new(LicenseOutcome.Revoked, verdict),
        _ => new(LicenseOutcome.NoKey, null)
    };

    private static LicenseResult Unavailable(Response response) =>
        response.Code == "rate_limited"
            ? new(LicenseOutcome.RateLimited, null, response.RetryAfter)
            : new(LicenseOutcome.ServerUnavailable, null);

    /// <summary>
    /// A null Status means no usable HTTP exchange happened. Verdict is set only for 200, and Code
    /// and RetryAfter are set only for parsed error bodies.
    /// </summary>
    private sealed record Response(
        HttpStatusCode? Status,
        VerdictResponse? Verdict,
        string? Code,
        TimeSpan? RetryAfter);

    private async Task<Response> SendAsync<T>(string path, T body, CancellationToken ct)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source adds a per-request timeout while still honouring the caller's
            // token. The same token bounds both the send and the body read.
            timeout.CancelAfter(_options.RequestTimeout);
            using HttpResponseMessage response = await _http.PostAsJsonAsync(
                new Uri(_options.ServerUrl, path), body, LicenseApi.JsonOptions, timeout.Token);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                return new(
                    response.StatusCode,
                    await response.Content.ReadFromJsonAsync<VerdictResponse>(LicenseApi.JsonOptions, timeout.Token),
                    null, null);
            }
            // 5xx and 204 responses carry no body worth reading. Other statuses are parsed as an
            // ErrorResponse, and its RetryAfter seconds become a TimeSpan.
            if ((int)response.StatusCode >= 500 || response.StatusCode == HttpStatusCode.NoContent)
                return new(response.StatusCode, null, null, null);
            ErrorResponse? error = await response.Content.ReadFromJsonAsync<ErrorResponse>(
                LicenseApi.JsonOptions, timeout.Token);
            return new(
                response.StatusCode,
                null,
                error?.Code,
                error?.RetryAfter is { } seconds ? TimeSpan.FromSeconds(seconds) : null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException
            && !ct.IsCancellationRequested)
        {
            // A network error, timeout, malformed JSON or unsupported content type becomes an
            // all-null Response, which callers report as ServerUnavailable. If the caller's own
            // token was cancelled, the exception propagates instead.
            return new(null, null, null, null);
        }
    }
}
