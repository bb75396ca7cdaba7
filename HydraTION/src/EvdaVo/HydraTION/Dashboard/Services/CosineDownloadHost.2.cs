/*
 * Runs downloads requested from the dashboard in the background and keeps their state in memory.
 * Enqueue checks the request, prepares the session directory, records a Job under _lock and starts
 * RunAsync without awaiting it. RunAsync waits for a free slot and calls the downloader from the
 * factory, writing progress into the job. It then registers the file in the session's index.csv
 * and sidecar before marking the job Done. Snapshot, Cancel and ClearFinished read or change the
 * same job list under _lock, and Describe hands callers copies instead of live jobs.
 */
using EvdaVo.HydraTION.Cosine;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>
/// Pobieranie zapośredniczone w panelu, na żądanie osoby: wyszukuje przez yt-dlp, zapisuje do
/// bieżącej sesji repozytorium (domyślnie <c>_cosine-pobrania</c>) i dopisuje rekord do indeksu.
/// Stan wyłącznie w pamięci: po restarcie panelu widoczne zostają same pliki na dysku.
/// </summary>
public sealed class CosineDownloadHost
{
    /// <summary>
    /// Jobs beyond two wait on _slots inside RunAsync and keep their initial "oczekuje" message
    /// until a slot frees.
    /// </summary>
    private const int MaxParallelDownloads = 2;
    /// <summary>
    /// Only finished jobs are trimmed, so the list can grow past this cap while more than 200 jobs
    /// are unfinished.
    /// </summary>
    private const int MaxRetainedJobs = 200;

    private string _quarantineRoot;
    private Func<MediaDownloader> _downloaderFactory;
    /// <summary>
    /// Guards _jobs and every Job field changed after enqueue, because background runs, progress
    /// callbacks and callers all touch them.
    /// </summary>
    private readonly Lock _lock = new();
    /// <summary>
    /// A separate gate serializes index.csv appends between parallel downloads without holding
    /// _lock during file I/O, so Snapshot is not blocked.
    /// </summary>
    private readonly Lock _indexGate = new();
    private readonly List<Job> _jobs = [];
    private readonly SemaphoreSlim _slots = new(MaxParallelDownloads, MaxParallelDownloads);

    public CosineDownloadHost(string quarantineRoot, Func<MediaDownloader> downloaderFactory)
    {
        _quarantineRoot = quarantineRoot;
        _downloaderFactory = downloaderFactory;
    }

    /// <summary>
    /// Katalog sesji z bieżącą datą i nazwą sesji (domyślnie „pobrania”).
    /// </summary>
    public static string SessionDirectoryFor(string quarantineRoot, string? label)
    {
        var baseDir = quarantineRoot;
        var stamp = DateTime.Now.ToString("yyyy-MM-dd");
        // A missing or blank label becomes "pobrania"; requests with the same label on the same
        // local day share one directory.
        var name = string.IsNullOrWhiteSpace(label) ? "pobrania" : label.Trim();
        return Path.Combine(baseDir, $"{stamp}_cosine-{DownloaderPaths.SafeFileName(name)}");
    }

    /// <summary>
    /// Dodaje pobranie do kolejki i uruchamia je w tle.
    /// </summary>
    public CosineDownloadJob Enqueue(CosineDownloadRequest request)
    {
        // The request is rejected only when both are blank; either one alone is enough to build a
        // file name.
        if (string.IsNullOrWhiteSpace(request.Artist) && string.IsNullOrWhiteSpace(request.Title))
            throw new ArgumentException("Pobranie bez artysty i tytułu nie ma jak nazwać pliku.");

        var directory = SessionDirectoryFor(_quarantineRoot, request.SessionLabel);
        // The directory and session info are written before queueing, so they stay on disk even if
        // the download later fails or is cancelled.
        EnsureSession(request, directory);

        var job = new Job
        {
            Id = Guid.NewGuid().ToString("N")[..10],
            Request = request,
            SessionDirectory = directory,
            BaseName = DownloaderPaths.TrackBaseName(request.Artist, request.Title),
            Cts = new CancellationTokenSource()
        };
        CosineDownloadJob queued;
        lock (_lock)
        {
            _jobs.Add(job);
            TrimFinished();
            // Describe runs inside the lock so the returned copy cannot mix fields from a
            // concurrent update.
            queued = Describe(job);
        }
        // The task is not awaited; RunAsync records every outcome on the job itself.
        _ = Task.Run(() => RunAsync(job));
        return queued;
    }

    /// <summary>
    /// Read all available data and return it.
    /// </summary>
    public IReadOnlyList<CosineDownloadJob> Snapshot()
    {
        lock (_lock)
            return _jobs.Select(Describe).ToList();
    }

    public bool Cancel(string id)
    {
        lock (_lock)
        {
            var job = _jobs.FirstOrDefault(j => j.Id == id);
            if (job is null || job.IsFinal)
                return false;
            // Only signals the token. The job becomes Cancelled later in RunAsync, so a job still
            // waiting for a slot stops at WaitAsync without taking one.
            job.Cts.Cancel();
            return true;
        }
    }

    public void ClearFinished()
    {
        lock (_lock)
            _jobs.RemoveAll(j => j.IsFinal);
    }

    private async Task RunAsync(Job job)
    {
        // Tracks whether the slot was acquired, so a job cancelled while waiting does not release
        // a slot it never held.
        var slotTaken = false;
        try
        {
            await _slots.WaitAsync(job.Cts.Token);
            slotTaken = true;
            lock (_lock)
            {
                job.State = CosineDownloadState.Downloading;
                job.Message = "pobieram (yt-dlp)";
            }

            // Reports are written under the lock because the downloader may report from another
            // thread while Snapshot reads.
            var progress = new ActionProgress(value =>
            {
                lock (_lock) job.Progress = value;
            });

            var result = await _downloaderFactory().DownloadAsync(
                new MediaDownloadRequest(
                    job.Request.VideoUri,
                    $"{job.Request.Artist} - {job.Request.Title}".Trim(' ', '-'),
                    job.SessionDirectory,
                    job.BaseName,
                    "mp3"),
                progress,
                job.Cts.Token);

            // Runs before the job is marked Done; if registration throws, the job ends Failed
            // although the file is already saved.
            RegisterDownload(job, result);
            lock (_lock)
            {
                job.State = CosineDownloadState.Done;
                job.Progress = 100;
                job.FileName = result.FileName;
                job.Message = $"zapisano {result.FileName}";
                job.FinishedAtUtc = DateTimeOffset.UtcNow;
            }
        }
        catch (OperationCanceledException)
        {
            // Covers cancellation both while waiting for a slot and inside the downloader.
            lock (_lock)
            {
                job.State = CosineDownloadState.Cancelled;
                job.Message = "anulowano";
                job.FinishedAtUtc = DateTimeOffset.UtcNow;
            }
        }
        catch (Exception ex)
        {
            lock (_lock)
            {
                job.State = CosineDownloadState.Failed;
                // Keeps only the innermost exception's message for display.
                job.Error = ex.GetBaseException().Message;
                job.Message = "błąd pobierania";
                job.FinishedAtUtc = DateTimeOffset.UtcNow;
            }
        }
        finally
        {
            if (slotTaken)
                _slots.Release();
            // Trims again once this job is final, because the trim in Enqueue may have found no
            // finished job to drop.
            lock (_lock)
                TrimFinished();
        }
    }

    private void RegisterDownload(Job job, MediaDownloadResult result)
    {
        var session = SessionInfo.Read(job.SessionDirectory);

        lock (_indexGate)
        {
            var index = new DownloadIndexService(Path.Combine(job.SessionDirectory, "index.csv"));
            index.Append(new DownloadRecord(
                Title: job.Request.Title,
                Artist: job.Request.Artist,
                Duration: ReadDuration(result.FilePath),
                Quality: "",
                SourceName: session?.PlaylistName ?? "Cosine.club",
                SourceUrl: session?.PlaylistUrl ?? "",
                FilePath: result.FilePath,
                DownloadedAtUtc: DateTimeOffset.UtcNow,
                Status: "Downloaded",
                SourceId: job.Request.VideoUri ?? $"ytsearch1:{job.Request.Artist} - {job.Request.Title}",
                Source: SourceLabel(job.Request.VideoUri)));
        }

        var sidecarPath = TrackMetadata.SidecarPath(job.SessionDirectory, job.BaseName);
        var metadata     = TrackMetadata.Read(sidecarPath) ?? TrackMetadata.Empty(job.Request.Artist, job.Request.Title, "");
        // A missing sidecar starts from an empty one and a null count counts as 0, so each
        // registration adds one attempt.
        metadata = metadata with { AttemptsTotal = (metadata.AttemptsTotal ?? 0) + 1 };
        metadata.Write(sidecarPath);
    }

    private static void EnsureSession(CosineDownloadRequest request, string directory)
    {
        Directory.CreateDirectory(directory);
        // Existing session info is left unchanged, so the first request's label and URI stay for
        // the whole session.
        if (SessionInfo.Read(directory) is not null)
            return;

        var name = string.IsNullOrWhiteSpace(request.SessionLabel) ? "pobrania" : request.SessionLabel.Trim();
        var filter = QualityFilter.Default;
        new SessionInfo(
            "",
            PlaylistName: $"Cosine.club: {name}",
            PlaylistUrl: request.VideoUri ?? "",
            CollectedAtUtc: DateTimeOffset.UtcNow,
            LastCheckedAtUtc: null,
            ForHardwarePlayer: false,
            HardwarePlayerSourceCount: 0,
            PreferPhrasesText: filter.PreferPhrasesText,
            RejectPhrasesText: filter.RejectPhrasesText,
            PreferQualityText: filter.PreferQualityText,
            RejectQualityText: filter.RejectQualityText,
            StopAfterEmptyCycles: 3,
            null).Write(directory);
    }

    private static TimeSpan ReadDuration(string path)
    {
        try
        {
            using var tags = TagLib.File.Create(path);
            // Files without readable properties get a zero duration.
            return tags.Properties?.Duration ?? TimeSpan.Zero;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any read failure other than running out of memory gives zero, so the index record is
            // still written.
            return TimeSpan.Zero;
        }
    }

    private static string SourceLabel(string? url)
    {
        if (url is null || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return "youtube (szukane)";
        return uri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? uri.Host[4..] : uri.Host;
    }

    private void TrimFinished()
    {
        while (_jobs.Count > MaxRetainedJobs)
        {
            // Removes the earliest added finished job, skipping unfinished ones, and stops once
            // none are left.
            var oldest = _jobs.FirstOrDefault(j => j.IsFinal);
            if (oldest is null) return;
            _jobs.Remove(oldest);
        }
    }

    /// <summary>
    /// Copies the fields into a separate record for callers; it must be called under _lock.
    /// </summary>
    private static CosineDownloadJob Describe(Job job) => new(
        job.Id,
        job.State,
        job.Progress,
        job.Request.Artist,
        job.Request.Title,
        job.Request.VideoUri,
        job.SessionDirectory,
        job.FileName,
        job.Message,
        job.Error,
        job.StartedAtUtc,
        job.FinishedAtUtc);

    private sealed class Job
    {
        public required string Id;
        public required CosineDownloadRequest Request;
        public required string SessionDirectory;
        public required string BaseName;
        public required CancellationTokenSource Cts;
        public CosineDownloadState State;
        public double Progress;
        public string Message = "oczekuje";
        public string? Error;
        public string? FileName;
        /// <summary>
        /// Set when the job is created in Enqueue, so it includes time spent waiting for a slot.
        /// </summary>
        public DateTimeOffset StartedAtUtc = DateTimeOffset.UtcNow;
        public DateTimeOffset? FinishedAtUtc;

        public bool IsFinal => State is CosineDownloadState.Done or CosineDownloadState.Failed or CosineDownloadState.Cancelled;
    }

    private sealed class ActionProgress(Action<double> report) : IProgress<double>
    {
        /// <summary>
        /// Calls the delegate directly on the reporting thread.
        /// </summary>
        public void Report(double value) => report(value);
    }
}
