/*
 * Stops the queue engine when the host shuts down. StopAsync returns the engine shutdown task, so
 * the host awaits it.
 */
using Microsoft.Extensions.Hosting;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>
/// Usługa hosta, która przy zatrzymaniu aplikacji zamyka silnik kolejki.
/// </summary>
public sealed class EngineShutdownHost(QueueHost queue) : IHostedService
{
    /// <summary>
    /// Nothing happens at start.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>Zamyka silnik kolejki przy zatrzymaniu hosta.</summary>
    public Task StopAsync(CancellationToken cancellationToken) => queue.ShutdownEngineAsync();
}
