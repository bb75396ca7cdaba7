/*
 * Runs license operations requested from the browser window and pairs each with a success flag, a
 * localized message and the refreshed status view. Activation, trial activation and deactivation
 * all pass through RunAsync. RunAsync awaits the client call, rereads the status through
 * SafeStatus and renders texts with the pack factory. SafeStatus turns storage read failures into
 * a NoKey status so the window can still render. Cancellation requested by the caller
 * propagates, and any other exception becomes a failed response with the unexpected-outcome
 * message.
 */
using Microsoft.Extensions.Logging;
using EvdaVo.License.Client;

namespace EvdaVo.HydraTION.Dashboard.Licensing;

/// <summary>
/// Okno licencji obsługuje operację i daje wynik razem ze zaktualizowanym stanem.
///
/// UI serwisu jest przeglądarkowe i asynchroniczne (respond z Task).
/// </summary>
public sealed class LicenseWindowService
{
    private readonly ILicenseClient _client;
    private readonly ILogger<LicenseWindowService> _logger;

    // Język operatora dla widoku okna. null → pack-fallback w LicenseWindowTexts.
    private readonly Func<I18n.I18nPack>? _uiPack;

    public LicenseWindowService(
        ILicenseClient client,
        ILogger<LicenseWindowService> logger,
        Func<I18n.I18nPack>? uiPack = null)
    {
        _client = client;
        _logger = logger;
        // The pack factory is invoked again at every render, so each response uses the language
        // current at that moment.
        _uiPack = uiPack;
    }

    /// <summary>
    /// Only Active and Deactivated report success. NoKey, Busy and every error outcome give
    /// false, even when the status changed.
    /// </summary>
    private static bool IsOk(LicenseOutcome o) =>
        o is LicenseOutcome.Active or LicenseOutcome.Deactivated;

    /// <summary>
    /// Stan okna (pełny kształt z sentence do sekcji „Status”) w jednym odczycie.
    /// </summary>
    public LicenseWindowView Status() => LicenseWindowTexts.ForStatus(SafeStatus(), _uiPack?.Invoke());

    /// <summary>
    /// A null key is passed to the client as an empty string.
    /// </summary>
    public Task<LicenseWindowResponse> ActivateAsync(string key, CancellationToken ct) =>
        RunAsync(c => _client.ActivateAsync(key ?? "", c), ct);

    // No trial exists and the client has no trial call: this path answers as for a refused key.
    public Task<LicenseWindowResponse> ActivateTrialAsync(CancellationToken ct) =>
        RunAsync(_ => Task.FromResult(new LicenseResult(LicenseOutcome.InvalidKey)), ct);

    public Task<LicenseWindowResponse> DeactivateAsync(CancellationToken ct) =>
        RunAsync(c => _client.DeactivateAsync(c), ct);

    // Renews the lease over the network; without a key the client does nothing.
    public Task<LicenseWindowResponse> RefreshAsync(CancellationToken ct) =>
        RunAsync(c => _client.RefreshAsync(c), ct);

    // Odczyt stanu odporny na awarię magazynu.
    private LicenseStatusView SafeStatus()
    {
        // Only I/O, access and JSON exceptions are absorbed here. Any other exception from
        // GetStatus propagates to the caller.
        try { return _client.GetStatus(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                         or System.Text.Json.JsonException)
        {
            // Potwierdzona awaria magazynu → spójne okno (brak dostępu/uszkodzony plik).
            _logger.LogWarning("Odczyt stanu licencji nieudany: {Type}", e.GetType().Name);
            // NoKey gives a consistent window that offers the activate action.
            return new LicenseStatusView(LicenseStatus.NoKey);
        }
    }

    private async Task<LicenseWindowResponse> RunAsync(
        Func<CancellationToken, Task<LicenseResult>> op,
        CancellationToken ct)
    {
        try
        {
            var r = await op(ct);
            // The status is read after the operation so the view reflects its effect. Going
            // through SafeStatus means a storage failure here does not turn a finished operation
            // into the unexpected message.
            var after = SafeStatus();
            _logger.LogInformation("Operacja licencyjna z okna: {Outcome}", r.Outcome);
            return new LicenseWindowResponse(
                IsOk(r.Outcome),
                LicenseWindowTexts.ForOutcome(r, after, _uiPack?.Invoke()),
                LicenseWindowTexts.ForStatus(after, _uiPack?.Invoke()));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Rethrown only when the caller's own token was cancelled. A cancellation from any
            // other source falls to the general handler below and returns a failed response.
            throw;
        }
        catch (Exception e)
        {
            // Only the exception type name is logged, not its message.
            _logger.LogWarning("Operacja licencyjna z okna zakończona wyjątkiem {Type}", e.GetType().Name);
            // The status is reread because the operation may have changed it before failing.
            return new LicenseWindowResponse(
                false,
                LicenseWindowTexts.Unexpected(_uiPack?.Invoke()),
                LicenseWindowTexts.ForStatus(SafeStatus(), _uiPack?.Invoke()));
        }
    }
}
