/*
 * Background service that every 30 seconds compares this process's open file descriptors with the
 * soft limit and logs both with thread counts. At 80% or more it posts a warning to the queue log.
 * The first time a percent or absolute threshold is crossed, it runs lsof once and logs a summary.
 * _snapshotsTaken lasts for the whole run, so each threshold fires only once. Each tick also
 * writes a heartbeat to the error journal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Dashboard.Services;

public sealed class FileDescriptorWatchdog(QueueHost queue, ILogger<FileDescriptorWatchdog> logger, ErrorJournal journal)
    : SupervisedBackgroundService(journal)
{
    private const int WatchdogIntervalSeconds = 30;
    private const int WatchdogWarnThresholdPercent = 80;
    private static readonly int[] SnapshotThresholdsPercent = [50, 80];
    private static readonly int[] SnapshotThresholdsAbsolute = [1000, 2000];

    private readonly HashSet<string> _snapshotsTaken = [];
    protected override string FeatureName => "ostrzeganie o limicie otwartych plików";

    protected override async Task RunAsync(CancellationToken stoppingToken)
    {
        logger.LogInformation("Limit wątków na proces (kern.num_taskthreads): {Limit}",
            SystemSnapshot.TaskThreadsLimit()?.ToString() ?? "?");
        Heartbeat();
        using var timer = new PeriodicTimer(System.TimeSpan.FromSeconds(WatchdogIntervalSeconds));
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            Heartbeat();
            var open = FileDescriptorLimit.OpenCount();
            var soft = FileDescriptorLimit.SoftLimit();
            // A tick with either value unknown, or with a zero soft limit that would divide by
            // zero, is skipped, though its heartbeat has already been written.
            if (open is not { } openValue || soft is not { } softValue || softValue == 0)
            {
                continue;
            }

            // The percent is an integer rounded down: 1640 open against a 2048 limit gives 164000
            // / 2048 = 80, which reaches the warning threshold.
            var percent = (int)((ulong)(openValue * 100L) / softValue);
            var threads = ThreadCounts.Read();
            logger.LogInformation("Deskryptory plików: {Open}/{Soft} ({Percent}%), wątki: proces {Threads}, pula {Pool} (oczekujące zadania {Pending})",
                openValue, softValue, percent, threads.Process?.ToString() ?? "?", threads.Pool, threads.PoolPending);
            if (percent >= WatchdogWarnThresholdPercent)
            {
                queue.LogKey("msg.log.fd.near_limit", ("open", openValue), ("soft", softValue), ("percent", percent));
            }

            var keys = SnapshotKeysToTake(openValue, percent, _snapshotsTaken);
            // Several thresholds crossed in one tick still produce a single lsof run, logged with
            // all their labels joined.
            var summary = await TakeSnapshotOnceAsync(keys, SnapshotAsync, stoppingToken);
            if (summary != null)
            {
                var thresholds = string.Join(", ", keys);
                logger.LogWarning("Deskryptory plików {Open} ({Percent}%, próg {Threshold}), wątki: proces {Threads}, pula {Pool} — zrzut lsof: {Summary}",
                    openValue, percent, thresholds, threads.Process?.ToString() ?? "?", threads.Pool, summary);
                queue.LogKey("msg.log.fd.lsof_dump", ("open", openValue), ("percent", percent), ("summary", summary));
            }
        }
    }

    /// Which thresholds to snapshot on this sample. A fired threshold is recorded in the set
    /// and does not fire again for the rest of the run.
    internal static List<string> SnapshotKeysToTake(int open, int percent, HashSet<string> taken)
    {
        var keys = new List<string>();
        foreach (var marker in SnapshotThresholdsPercent)
        {
            // HashSet.Add returns false for a label already recorded, so checking and recording
            // happen in one step. For example, 1200 open at 55% gives 50% and 1000 FD the first
            // time, and the same sample again gives nothing.
            if (percent >= marker && taken.Add($"{marker}%"))
            {
                keys.Add($"{marker}%");
            }
        }

        foreach (var marker in SnapshotThresholdsAbsolute)
        {
            if (open >= marker && taken.Add($"{marker} FD"))
            {
                keys.Add($"{marker} FD");
            }
        }

        return keys;
    }

    /// <summary>
    /// Returns null without running the snapshot when no threshold fired, and the caller takes that
    /// to mean there is nothing to log.
    /// </summary>
    internal static async Task<string> TakeSnapshotOnceAsync(IReadOnlyCollection<string> keys, System.Func<CancellationToken, Task<string>> snapshot, CancellationToken ct)
        => keys.Count == 0 ? null : await snapshot(ct);

    private void Heartbeat()
    {
        if (Journal == null)
        {
            return;
        }

        var sample = SystemSnapshot.Capture(Journal.DataRoot, queue);
        var recent = new List<string>();
        recent.AddRange(queue.Snapshot().Log.TakeLast(20));
        Journal.Heartbeat(sample, recent);
    }

    internal static async Task<string> SnapshotAsync(CancellationToken ct)
    {
        try
        {
            var run = new System.Diagnostics.ProcessStartInfo("/usr/sbin/lsof")
            {
                ArgumentList = { "-nP", "-p", System.Environment.ProcessId.ToString() }
            };
            return SummarizeLsof((await ExternalProcess.RunAsync(run, ct)).Stdout);
        }
        catch (System.Exception ex) when (ex is not System.OperationCanceledException)
        {
            // Cancellation still propagates and stops the service. Any other failure, such as lsof
            // being absent, becomes the summary text, so the warning is still logged.
            return "lsof niedostępny: " + ex.Message;
        }
    }

    public static string SummarizeLsof(string lsofOutput)
    {
        // Skips lsof's header row and splits on runs of spaces. Only rows whose FD column starts
        // with a digit, such as 12u, are kept, which leaves out entries like cwd and txt.
        var rows = lsofOutput.Split('\n', System.StringSplitOptions.RemoveEmptyEntries)
            .Skip(1)
            .Select(line => line.Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
            .Where(c => c.Length >= 5 && c[3].Length > 0 && char.IsDigit(c[3][0]))
            .ToList();
        var byType = rows.GroupBy(c => c[4])
            .OrderByDescending(g => g.Count())
            .Select(g => $"{g.Key}={g.Count()}");
        // The name starts at column 8 and is rejoined with spaces, so a path containing spaces
        // stays one key; a path with no parent groups under "?".
        var topDirs = rows.Where(c => c.Length >= 9 && (c[4] == "REG" || c[4] == "DIR"))
            .GroupBy(c => System.IO.Path.GetDirectoryName(string.Join(' ', c.Skip(8))) ?? "?")
            .OrderByDescending(g => g.Count())
            .Take(3)
            .Select(g => $"{g.Key} ({g.Count()})");
        var topSockets = rows.Where(c => c.Length >= 9 && (c[4] == "IPv4" || c[4] == "IPv6"))
            .GroupBy(c => SocketEndpoint(string.Join(' ', c.Skip(8))))
            .OrderByDescending(g => g.Count())
            .Take(3)
            .Select(g => $"{g.Key} ({g.Count()})");
        return $"razem {rows.Count}: {string.Join(", ", byType)} | katalogi: {string.Join("; ", topDirs)} | gniazda: {string.Join("; ", topSockets)}";
    }

    /// Host of the last endpoint of a lsof socket NAME ("<local>-><remote> (STATE)") without its port, followed by the rest of the NAME.
    internal static string SocketEndpoint(string name)
    {
        var split = name.Split(' ', 2);
        // For example, a:5000->b:443 (ESTABLISHED) takes b:443 and gives b (ESTABLISHED), and a
        // listening *:8080 gives *.
        var host = split[0].Split("->", System.StringSplitOptions.None).Last();
        // Using the last colon keeps the inner colons of an IPv6 endpoint, so [::1]:443 gives
        // [::1].
        var colon = host.LastIndexOf(':');
        var endpoint = colon > 0 ? host[..colon] : host;
        return split.Length > 1 ? endpoint + " " + split[1] : endpoint;
    }
}
