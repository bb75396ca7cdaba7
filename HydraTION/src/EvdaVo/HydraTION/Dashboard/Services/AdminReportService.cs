/*
 * Files one report per incident id and sends its notification, with calls for the same id
 * serialised on a per-id semaphore so that a second caller sees the report the first one wrote.
 * The writer reports whether the file is new. A message is skipped only when the report already
 * existed and an earlier send succeeded, so a failed send leaves the id unmarked and the next
 * occurrence tries again.
 */
using System.Collections.Concurrent;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>
/// The single error-notification path. An incident becomes one report and at most
/// one Signal message, no matter how many errors delivered it: concurrent callers
/// serialise on a per-incident gate and the second one finds the report there.
/// </summary>
public sealed class AdminReportService
{
    public AdminReportService(
        AdminReportWriter writer,
        Func<string, CancellationToken, Task<CreatorMessageResult>> send,
        Func<PeerNoiseStats>? noise = null)
    {
        Writer = writer;
        _send = send;
        _noise = noise;
    }

    public AdminReportWriter Writer { get; }

    /// <summary>
    /// There is one gate per incident id, and entries are never removed, so the map grows with each
    /// distinct id.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _gates = new();
    private readonly ConcurrentDictionary<string, bool> _signalSent = new();
    private readonly Func<string, CancellationToken, Task<CreatorMessageResult>> _send;
    private readonly Func<PeerNoiseStats>? _noise;

    public async Task<AdminReportOutcome> ReportAsync(
        ErrorOccurrence occurrence, DateTimeOffset now, CancellationToken ct)
    {
        var gate = _gates.GetOrAdd(occurrence.Id, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try
        {
            var (path, created) = Writer.Write(occurrence, now, _noise?.Invoke());

            // The notification rides on the first messaged occurrence of an incident,
            // whatever that error's own class — a genuine state change stays urgent even
            // when the report already exists (e.g. a transfer failure follows a sync
            // failure within the same window).
            if (!created && _signalSent.ContainsKey(occurrence.Id))
            {
                // When the report is already filed and notified, Created is false, Configured and
                // Sent are true, NotifiedNow is false and there is no reason.
                return new AdminReportOutcome(path, false, true, true, false, null, false);
            }

            var r = await _send(AdminReportWriter.SignalFor(occurrence), ct);
            var notified = r.State == CreatorMessageState.Sent;
            if (notified) { _signalSent[occurrence.Id] = true; }

            // Sent and NotifiedNow both reflect only this call. A new report whose send failed
            // returns Created true, Sent false, and the sender's reason and retry flag.
            return new AdminReportOutcome(path, created, r.Configured, notified, notified, r.Reason, r.Retryable);
        }
        finally
        {
            gate.Release();
        }
    }
}

public sealed record AdminReportOutcome(
    string Path, bool Created, bool Configured, bool Sent, bool NotifiedNow,
    string? Reason, bool Retryable);

public sealed record PeerNoiseStats(long Total, long LastMinute);
