/*
 * Service health epochs: Forget starts a new epoch and drops the service's records, so a result
 * from an operation started before it is ignored, while a result in the current epoch or without
 * an epoch is kept. Other services keep their epochs and records.
 */
using EvdaVo.HydraTION.Dashboard.Services;
using EvdaVo.HydraTION.Models;

namespace HydraTION.Tests.Dashboard;

public sealed class ServiceHealthEpochTests
{
    /// <summary>
    /// A fixed clock keeps every report at the same moment, so only epochs decide what is kept.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 1, 5, 10, 0, 0, TimeSpan.Zero);

    [Fact]
    public void Forget_raises_the_epoch_and_clears_the_records()
    {
        var health = new ServiceHealth(() => Now);
        health.Report(ServiceHealth.Discogs, ServiceHealth.ConnectionTest, false, "timeout");
        // A report does not move the epoch; every service starts at epoch 0.
        Assert.Equal(0, health.Epoch(ServiceHealth.Discogs));
        Assert.Equal(ServiceHealthState.Error, health.Of(ServiceHealth.Discogs, configured: true).State);

        health.Forget(ServiceHealth.Discogs);

        Assert.Equal(1, health.Epoch(ServiceHealth.Discogs));
        var view = health.Of(ServiceHealth.Discogs, configured: true);
        // After Forget a configured service reads as saved but unchecked, with no per-class
        // results left.
        Assert.Equal(ServiceHealthState.SavedUnchecked, view.State);
        Assert.Empty(view.Classes);
    }

    [Fact]
    public void A_result_from_the_previous_epoch_is_dropped()
    {
        var health = new ServiceHealth(() => Now);
        // The epoch is taken before Forget, standing for an operation that started earlier; its
        // failure, reported with epoch 0 after Forget has raised the epoch to 1, must change
        // nothing.
        var started = health.Epoch(ServiceHealth.Beatport);
        health.Forget(ServiceHealth.Beatport);

        health.Report(ServiceHealth.Beatport, ServiceHealth.Login, false, "bad password", started);
        Assert.Equal(ServiceHealthState.SavedUnchecked, health.Of(ServiceHealth.Beatport, configured: true).State);

        health.Report(ServiceHealth.Beatport, ServiceHealth.Login, true, epoch: health.Epoch(ServiceHealth.Beatport));
        Assert.Equal(ServiceHealthState.Worked, health.Of(ServiceHealth.Beatport, configured: true).State);

        // A report with a null epoch is always taken in, so this failure turns the state to Error
        // even after the successful login.
        health.Report(ServiceHealth.Beatport, ServiceHealth.Search, false, "refused", epoch: null);
        Assert.Equal(ServiceHealthState.Error, health.Of(ServiceHealth.Beatport, configured: true).State);
    }

    [Fact]
    public void Metadata_results_use_the_epochs_taken_when_the_lookup_started()
    {
        var health = new ServiceHealth(() => Now);
        // The snapshot is taken at the start and holds one entry per service, all 0.
        var epochs = health.Epochs();
        Assert.Equal(ServiceHealth.Services.Count, epochs.Count);
        Assert.All(epochs.Values, e => Assert.Equal(0, e));

        // Forget moves Spotify to epoch 1 after the snapshot, so the Spotify error reported under
        // snapshot epoch 0 is dropped, while Discogs still matches at 0 and its success counts.
        health.Forget(ServiceHealth.Spotify);
        health.ReportMetadata(new Dictionary<string, ProviderResult?>
        {
            ["spotify"] = new ProviderResult("Error", "boom", 5, null),
            ["discogs"] = new ProviderResult("Ok", null, 5, null),
        }, epochs);

        Assert.Equal(ServiceHealthState.SavedUnchecked, health.Of(ServiceHealth.Spotify, configured: true).State);
        Assert.Equal(ServiceHealthState.Worked, health.Of(ServiceHealth.Discogs, configured: true).State);
        Assert.Equal(1, health.Epochs()[ServiceHealth.Spotify]);
        Assert.Equal(0, health.Epochs()[ServiceHealth.Discogs]);
    }
}
