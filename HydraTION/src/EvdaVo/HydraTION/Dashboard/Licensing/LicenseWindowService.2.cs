/*
 * Wraps the license client for the subscription window so that reading status and activating a key
 * both end as views built by LicenseWindowTexts instead of as exceptions. SafeStatus turns file,
 * permission and JSON errors from GetStatus into a no-key status. RunAsync runs one client
 * operation, then reads status again, and builds the response from both. The only exception that
 * escapes is cancellation requested through the caller's own token.
 */
using EvdaVo.License.Client;

namespace EvdaVo.HydraTION.Dashboard.Licensing;

/// <summary>
/// Jedyne miejsce, przez które okno subskrypcji dotyka klienta licencji. Wyjątki odczytu stanu
/// i operacji nie wychodzą na wierzch; zamiast nich okno dostaje zdanie i zwykły status.
/// </summary>
public sealed class LicenseWindowService
{
    private readonly ILicenseClient _client;
    private readonly ILogger<LicenseWindowService> _logger;

    public LicenseWindowService(ILicenseClient client, ILogger<LicenseWindowService> logger)
    {
        _client = client;
        _logger = logger;
    }

    /// <summary>
    /// Deactivated counts as success alongside Active, so a finished deactivation reports OutcomeOk
    /// true even though the device is left in read-only mode.
    /// </summary>
    private static bool IsOk(LicenseOutcome o) =>
        o is LicenseOutcome.Active or LicenseOutcome.Deactivated;

    public LicenseWindowView Status() => LicenseWindowTexts.ForStatus(SafeStatus());

    /// <summary>
    /// A null key is sent on as an empty string, so the client always receives a string and decides
    /// itself how to reject it.
    /// </summary>
    public Task<LicenseWindowResponse> ActivateAsync(string? key, CancellationToken ct) =>
        RunAsync(c => _client.ActivateAsync(key ?? "", c), ct);

    private LicenseStatusView SafeStatus()
    {
        try
        {
            return _client.GetStatus();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            _logger.LogWarning("Odczyt stanu licencji nieudany: {Type}", ex.GetType().Name);
            return new LicenseStatusView(LicenseStatus.NoKey);
        }
    }

    private async Task<LicenseWindowResponse> RunAsync(
        Func<CancellationToken, Task<LicenseResult>> op, CancellationToken ct)
    {
        try
        {
            var result = await op(ct);
            // Status is read again after the operation so the sentence and the window show the
            // state the operation left behind, for example the new expiry date after an
            // activation.
            var after = SafeStatus();
            _logger.LogInformation("Operacja licencyjna z okna: {Outcome}", result.Outcome);
            return new LicenseWindowResponse(
                OutcomeOk: IsOk(result.Outcome),
                Sentence: LicenseWindowTexts.ForOutcome(result, after),
                Window: LicenseWindowTexts.ForStatus(after));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of the caller's own token is rethrown. An
            // OperationCanceledException from any other source, such as an internal timeout, falls
            // to the handler below and becomes a failed response.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Operacja licencyjna z okna zakończona wyjątkiem {Type}", ex.GetType().Name);
            return new LicenseWindowResponse(
                OutcomeOk: false,
                Sentence: LicenseWindowTexts.Unexpected(),
                Window: LicenseWindowTexts.ForStatus(SafeStatus()));
        }
    }
}
