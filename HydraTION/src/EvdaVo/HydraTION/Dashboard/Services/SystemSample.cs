using System.Diagnostics;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>
/// Jedna próbka stanu zdrowia systemu i procesu.
/// </summary>
/// <param name="FileDescriptorsFromLastSample">
/// Prawda, gdy <see cref="OpenFileDescriptors"/> pochodzi z ostatniej próbki
/// zamiast z chwili zapytania.
/// </param>
public sealed record SystemSample(
    DateTimeOffset AtUtc,
    string AppVersion,
    string Environment,
    string Os,
    string ProcessArchitecture,
    bool? RunsUnderRosetta,
    string? CpuModel,
    int CpuCores,
    long TotalMemoryBytes,
    long ProcessRssBytes,
    int? OpenFileDescriptors,
    bool FileDescriptorsFromLastSample,
    ulong? FileDescriptorLimit,
    long? DataRootFreeBytes,
    double ProcessUptimeSeconds,
    int? QueueActive,
    int? QueuePending,
    int? ProcessThreads = null,
    int ThreadPoolThreads = 0,
    long ThreadPoolPending = 0);

/// <summary>
/// Liczba wątków procesu (gdy sonda zawiedzie — brak wartości) oraz stan puli wątków.
/// </summary>
public static class ThreadCounts
{
    /// <summary>
    /// Returns the process thread count, which is null if the probe throws, plus the thread-pool
    /// thread count and queued work items.
    /// </summary>
    public static (int? Total, int PoolThreads, long PoolPending) Read()
    {
        int? total = null;
        try
        {
            // Process is disposable; reading Threads can throw on some platforms or under
            // restricted permissions, so any failure just leaves total as null.
            using var p = Process.GetCurrentProcess();
            total = p.Threads.Count;
        }
        catch { }

        // Thread-pool figures are read outside the try because they come from the runtime and need
        // no process probe.
        return (total,
            ThreadPool.ThreadCount,
            ThreadPool.PendingWorkItemCount);
    }
}
