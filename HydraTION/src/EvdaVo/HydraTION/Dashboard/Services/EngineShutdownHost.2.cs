/*
 * Stops the engine when the host stops: start finishes at once, and stop awaits the engine
 * shutdown of the injected QueueHost.
 */
using Microsoft.Extensions.Hosting;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>IHostedService zamykający silnik <see cref="QueueHost"/> przy zatrzymaniu hosta.</summary>
public sealed class EngineShutdownHost : IHostedService
{
    private readonly QueueHost _queue;

    public EngineShutdownHost(QueueHost queue)
    {
        _queue = queue;
    }

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// The host's cancellation token is not passed on, so the returned task ends only when
    /// ShutdownEngineAsync does.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => _queue.ShutdownEngineAsync();
}
