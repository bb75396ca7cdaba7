using Microsoft.Extensions.Logging;
using EvdaVo.HydraTION.Dashboard.Services;
using EvdaVo.License.Client;

namespace EvdaVo.HydraTION.Dashboard.Licensing;

/// <summary>
/// Cykliczne odświeżanie certyfikatu licencji — <b>jedna pętla na cały host</b>,
/// oparta na <see cref="LicenseRefreshLoop"/>.
/// </summary>
public sealed class LicenseRefreshService : SupervisedBackgroundService
{
    private LicenseClient _client;
    private ILogger<LicenseRefreshService> _logger;

    public LicenseRefreshService(LicenseClient client, ILogger<LicenseRefreshService> logger,
        ErrorJournal? journal = null) : base(journal)
    {
        _client = client;
        _logger = logger;
    }

    /// <summary>
    /// Name of this feature as passed to the supervising base class.
    /// </summary>
    protected override string FeatureName => "odświeżanie subskrypcji";

    protected override Task RunAsync(CancellationToken stoppingToken) =>
        new LicenseRefreshLoop(_client, new RefreshSchedule(Random.Shared, 0.15), TimeProvider.System, ex =>
            // Logujemy tylko typ wyjątku, bez jego treści.
            _logger.LogWarning("Odświeżenie subskrypcji nieudane: {Type}", ex.GetType().Name))
        .RunAsync(stoppingToken);
}
