/*
 * Runs as a supervised background task in two stages: a one-off repair of a subscription read as
 * active with no term, then the refresh loop with 15% jitter on the system clock. The repair
 * finishes before the loop is built, so the broken state is refreshed before any schedule exists.
 * Both stages report non-cancellation failures through the same handler, which logs a warning.
 */
using EvdaVo.HydraTION.Dashboard.Services;
using EvdaVo.License.Client;

namespace EvdaVo.HydraTION.Dashboard.Licensing;

/// <summary>
/// Odświeżanie lokalnej subskrypcji w tle.
///
/// - Defensywny start, gdy klient wczytał stan <c>active</c> bez terminu: migracja lub
///   user-podany stan spoza naszego przepływu. Bez terminu bramka zostawiłaby pełny dostęp bez
///   punktu odświeżenia. Terminu brak = stan uszkodzony, więc od razu odświeżamy.
///
/// - Potem działa pętla odświeżania z rozrzutem terminów 15%.
/// </summary>
public sealed class LicenseRefreshService(
    LicenseClient client,
    ILogger<LicenseRefreshService> logger,
    ErrorJournal? journal = null)
    : SupervisedBackgroundService(journal)
{
    protected override string FeatureName => "odświeżanie subskrypcji";

    protected override async Task RunAsync(CancellationToken stoppingToken)
    {
        await RefreshMissingTermAsync(client, OnError, stoppingToken);
        await new LicenseRefreshLoop(
                client, new RefreshSchedule(Random.Shared, jitterFraction: 0.15), TimeProvider.System, OnError)
            .RunAsync(stoppingToken);
    }

    internal static async Task RefreshMissingTermAsync(ILicenseClient client,
        Action<Exception> onError, CancellationToken ct)
    {
        try
        {
            LicenseStatusView? view = client.GetStatus();
            // The property pattern fails on a null view, so a missing status, any other status or
            // a set term all skip the refresh.
            if (view is { Status: LicenseStatus.Active, Term: null })
                await client.RefreshAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation escapes so shutdown stops the service, while any other failure is only
            // logged and startup still reaches the loop.
            onError(ex);
        }
    }

    /// <summary>
    /// Only the exception's type name is logged, never its message.
    /// </summary>
    private void OnError(Exception ex) =>
        logger.LogWarning("Odświeżenie subskrypcji nieudane: {Type}", ex.GetType().Name);
}
