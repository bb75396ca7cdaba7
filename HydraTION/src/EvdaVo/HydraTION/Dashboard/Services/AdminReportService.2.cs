/*
 * Writes an admin report for an error occurrence and sends a signal for it, one call per
 * occurrence id at a time. ReportAsync waits on that id's gate, writes the report with optional
 * noise stats, and skips sending only when the report already existed and an earlier signal
 * succeeded.
 */
using System.Collections.Concurrent;
using EvdaVo.HydraTION.Diagnostics;

namespace EvdaVo.HydraTION.Dashboard.Services;

public sealed record AdminReportOutcome(
    string Path, bool Created, bool Configured, bool Sent, bool NotifiedNow, string? Reason, bool Retryable);

public sealed record PeerNoiseStats(long Total, long LastMinute);

public sealed class AdminReportService(
    AdminReportWriter writer,
    Func<string, CancellationToken, Task<CreatorMessageResult>> send,
    Func<PeerNoiseStats>? noise = null)
{
    public AdminReportWriter Writer => writer;
    readonly ConcurrentDictionary<string, SemaphoreSlim> _gates = new();
    /// <summary>
    /// Ids whose signal reached the Sent state; checked only when the report already existed.
    /// </summary>
    readonly ConcurrentDictionary<string, bool> _signalSent = new();

    public async Task<AdminReportOutcome> ReportAsync(
        ErrorOccurrence occurrence, DateTimeOffset now, CancellationToken ct)
    {
        var gate = _gates.GetOrAdd(occurrence.Id, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try
        {
            var (path, created) = writer.Write(occurrence, now, noise?.Invoke());
            // A newly created report always sends again, even if an earlier signal was sent.
            if (!created && _signalSent.ContainsKey(occurrence.Id))
                return new AdminReportOutcome(path, false, true, true, false, null, false);

            var r = await send(AdminReportWriter.SignalFor(occurrence), ct);
            var sent = r.State == CreatorMessageState.Sent;
            // A failed send leaves the id unmarked, so the next call for it sends again.
            if (sent) _signalSent[occurrence.Id] = true;
            return new AdminReportOutcome(
                path, created, r.Configured, sent, sent, r.Reason, r.Retryable);
        }
        finally { gate.Release(); }
    }
}
