/*
 * Runs dashboard track downloads in the background, each tracked as an in-memory job. Enqueue
 * validates the request, creates or reuses a dated session folder, adds a Job and starts RunAsync
 * without awaiting it. RunAsync waits for one of two slots, downloads through a factory-made
 * MediaDownloader, writes an index.csv row and a metadata sidecar, then marks the job final. _lock
 * guards the job list and every Job field, which Snapshot copies out as immutable records.
 * _indexGate serialises index appends, and each job's token source carries cancellation.
 */
using EvdaVo.HydraTION.Cosine;
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.I18n;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>
/// Artist and Title may each be blank, but not both. A null VideoUri leaves the downloader only the
/// "Artist - Title" text, and a blank SessionLabel falls back to a default folder label.
/// </summary>
public sealed record CosineDownloadRequest(string Artist, string Title, string? VideoUri = null, string? SessionLabel = null);

/// <summary>
/// Immutable copy of a Job made by Describe. SourceUrl is the request's VideoUri, and Progress
/// holds the last reported value until Done sets it to 100.
/// </summary>
public sealed record CosineDownloadJob(
    string Id,
    CosineDownloadState State,
    double Progress,
    string Artist,
    string Title,
    string? SourceUrl,
    string? SessionDirectory,
    string? FileName,
    string Message,
    string? Error,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset? FinishedAtUtc);

/// Dashboard-owned host for Cosine downloads.
/// Owns the quarantine session and appends its index/sidecar records directly — the
/// Dashboard runs outside the engine, where DownloaderService's session startup is the
/// usual vehicle.
public sealed class CosineDownloadHost
{
    public CosineDownloadHost(string quarantineRoot,
        Func<MediaDownloader> downloaderFactory, SessionReview review, string? databasePath = null) =>
        (_quarantineRoot, _downloaderFactory, _review, _databasePath) =
            (quarantineRoot, downloaderFactory, review, databasePath);

    private string _quarantineRoot;
    private Func<MediaDownloader> _downloaderFactory;
    private SessionReview _review;
    private string? _databasePath;
    /// <summary>
    /// Caps how many jobs run a download at once; further jobs stay Queued while waiting on _slots.
    /// </summary>
    private const int MaxParallelDownloads = 2;
    /// <summary>
    /// Upper bound on kept jobs, which TrimFinished enforces only by evicting finished ones.
    /// </summary>
    private const int MaxRetainedJobs = 200;
    private readonly Lock _lock = new();
    /// <summary>
    /// Kept separate from _lock so index writes never block snapshots or progress updates; it stops
    /// two jobs in one session from appending to index.csv at once.
    /// </summary>
    private readonly Lock _indexGate = new();
    private readonly List<Job> _jobs = [];
    private readonly SemaphoreSlim _slots = new(MaxParallelDownloads, MaxParallelDownloads);

    public const string SourceName = "Cosine.club";

    /// <summary>
    /// The folder name uses the local date plus the trimmed label passed through SafeFileName.
    /// Same-day requests with the same label therefore share a folder, and a new day starts a new
    /// one.
    /// </summary>
    public static string SessionDirectoryFor(string quarantineRoot, string? label) =>
        Path.Combine(quarantineRoot, $"{DateTime.Now:yyyy-MM-dd}_cosine-{DownloaderPaths.SafeFileName(string.IsNullOrWhiteSpace(label) ? "pobrania" : label.Trim())}");

    public CosineDownloadJob Enqueue(CosineDownloadRequest request)
    {
        // Rejects a request only when both parts are blank; one blank part is allowed.
        if (string.IsNullOrWhiteSpace(request.Artist) && string.IsNullOrWhiteSpace(request.Title))
        {
            throw DomainError.Of<ArgumentException>(m => new ArgumentException(m), "msg.err.media_no_artist_title");
        }

        var directory = SessionDirectoryFor(_quarantineRoot, request.SessionLabel);
        // Runs on the caller's thread before the job exists, so directory or session-file errors
        // surface as exceptions from Enqueue rather than as a Failed job.
        EnsureSession(request, directory);
        var job = new Job
        {
            Id = Guid.NewGuid().ToString("N")[..10],
            Request = request,
            SessionDirectory = directory,
            BaseName = DownloaderPaths.TrackBaseName(request.Artist, request.Title),
            Cts = new CancellationTokenSource(),
        };
        CosineDownloadJob queued;
        lock (_lock)
        {
            _jobs.Add(job);
            // Trimming here applies the cap whenever a job is added, without touching running
            // jobs.
            TrimFinished();
            queued = Describe(job);
        }

        // Fire and forget: RunAsync turns its own failures into job states, and the caller gets
        // the Queued snapshot straight away.
        _ = Task.Run(() => RunAsync(job));
        return queued;
    }

    public IReadOnlyList<CosineDownloadJob> Snapshot()
    {
        lock (_lock)
        {
            // Copies under the lock so callers get consistent records while jobs keep changing.
            return [.. _jobs.Select(Describe)];
        }
    }

    public bool Cancel(string id)
    {
        lock (_lock)
        {
            var job = _jobs.FirstOrDefault(j => j.Id == id);
            // Unknown ids and finished jobs return false. A queued job can be cancelled too,
            // because its slot wait uses the same token.
            if (job is null || job.IsFinal)
            {
                return false;
            }
            // Only signals the token; the state becomes Cancelled later, when RunAsync observes
            // the cancellation.
            job.Cts.Cancel();
            return true;
        }
    }

    /// Drops finished (done / failed / cancelled) jobs from the list, so downloads
    /// that have ended stop showing up in the side panels.
    public void ClearFinished()
    {
        lock (_lock)
        {
            _jobs.RemoveAll(j => j.IsFinal);
        }
    }

    private async Task RunAsync(Job job)
    {
        // Hoisted so the outer finally can give the concurrency slot back even if a
        // cleanup call inside catch/finally itself throws.
        var slotTaken = false;
        try
        {
            // Cancelling while queued throws here, before slotTaken is set, so a slot that was
            // never taken is never released.
            await _slots.WaitAsync(job.Cts.Token);
            slotTaken = true;
            lock (_lock)
            {
                job.State = CosineDownloadState.Downloading;
                job.Message = "pobieram (yt-dlp)";
            }

            // Each report overwrites Progress under _lock; values are stored as given.
            var progress = new ActionProgress(value =>
            {
                lock (_lock)
                {
                    job.Progress = value;
                }
            });
            var download = await _downloaderFactory().DownloadAsync(
                new MediaDownloadRequest(
                    job.Request.VideoUri,
                    $"{job.Request.Artist} - {job.Request.Title}".Trim(' ', '-'),
                    job.SessionDirectory,
                    job.BaseName,
                    "mp3",
                    onFileMoved: path => _review.BeginDownload(job.SessionDirectory, Path.GetFileNameWithoutExtension(path), Path.GetFileName(path), "c" + job.Id)),
                progress,
                job.Cts.Token);

            // Runs before the state becomes Done, so an index or sidecar exception marks the job
            // Failed even though the file already exists.
            RegisterDownload(job, download);
            if (_databasePath is not null)
            {
                // Skipped when the constructor got no database path.
                await TrackNumbers.TryEnsureFolderAsync(_databasePath, job.SessionDirectory);
            }
            lock (_lock)
            {
                job.State = CosineDownloadState.Done;
                job.Progress = 100;
                job.FileName = download.FileName;
                job.Message = "zapisano " + download.FileName;
                job.FinishedAtUtc = DateTimeOffset.UtcNow;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation lands here whether it happened while queued or during the download; no
            // Error text is set.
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
                // Only the innermost exception's message is kept for display.
                job.Error = ex.GetBaseException().Message;
                job.Message = "błąd pobierania";
                job.FinishedAtUtc = DateTimeOffset.UtcNow;
            }
        }
        finally
        {
            // Releasing in finally frees the slot for the next queued job whether the download
            // succeeded, failed or was cancelled.
            if (slotTaken)
            {
                _slots.Release();
            }
            lock (_lock)
            {
                // Trimming again once this job is final lets the cap reach jobs that were still
                // running when Enqueue last trimmed.
                TrimFinished();
            }
        }
    }

    private void RegisterDownload(Job job, MediaDownloadResult download)
    {
        // Session info may be missing; then the playlist name falls back to SourceName and the URL
        // to an empty string.
        var session = SessionInfo.Read(job.SessionDirectory);
        // The recorded source is the link when one was given, otherwise a ytsearch1: query built
        // from "Artist - Title".
        var source = job.Request.VideoUri ?? $"ytsearch1:{job.Request.Artist} - {job.Request.Title}";
        lock (_indexGate)
        {
            new DownloadIndexService(Path.Combine(job.SessionDirectory, "index.csv")).Append(new DownloadRecord(
                job.Request.Title,
                job.Request.Artist,
                ReadDuration(download.FilePath),
                string.Empty,
                session?.PlaylistName ?? SourceName,
                session?.PlaylistUrl ?? string.Empty,
                download.FilePath,
                DateTimeOffset.UtcNow,
                nameof(TrackOutcome.Downloaded),
                SourceLabel(job.Request.VideoUri),
                source));
        }

        var metadataPath = TrackMetadata.SidecarPath(job.SessionDirectory, job.BaseName);
        var metadata = TrackMetadata.ReadOrEmpty(metadataPath, job.Request.Artist, job.Request.Title);
        // Adds one to any existing attempt count, treating a missing count as zero, so a first
        // write stores 1.
        metadata = metadata with { AttemptsTotal = (metadata.AttemptsTotal ?? 0) + 1 };
        metadata.Write(metadataPath);
        _review.WriteMirror(job.SessionDirectory, Path.GetFileNameWithoutExtension(download.FileName));
    }

    private static void EnsureSession(CosineDownloadRequest request, string directory)
    {
        Directory.CreateDirectory(directory);
        // An existing session file is kept as it is, so the first request's label and link stay
        // for later requests in the same folder.
        if (SessionInfo.Read(directory) is not null)
        {
            return;
        }

        var label = string.IsNullOrWhiteSpace(request.SessionLabel) ? "pobrania" : request.SessionLabel.Trim();
        var quality = QualityFilter.Default;
        new SessionInfo(
            string.Empty,
            "Cosine.club: " + label,
            request.VideoUri ?? string.Empty,
            DateTimeOffset.UtcNow,
            null,
            false,
            0,
            quality.PreferPhrasesText,
            quality.RejectPhrasesText,
            quality.PreferQualityText,
            quality.RejectQualityText,
            3).Write(directory);
    }

    private static TimeSpan ReadDuration(string path)
    {
        try
        {
            using var tags = TagLib.File.Create(path);
            // Unreadable or untagged files give a zero duration instead of failing registration;
            // OutOfMemoryException still propagates.
            return tags.Properties?.Duration ?? TimeSpan.Zero;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return TimeSpan.Zero;
        }
    }

    private static string SourceLabel(string? url)
    {
        // Missing or non-absolute links get the fixed label used for search downloads.
        if (url is null || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return "youtube (szukane)";
        }
        return uri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? uri.Host[4..] : uri.Host;
    }

    // Must be called under lock: evicts oldest-first among finished jobs only, so a
    // running job is never dropped even if the list somehow outgrows the cap.
    private void TrimFinished()
    {
        // Each pass evicts the earliest-added final job. If every job over the cap is still
        // active, the list stays above the cap until some of them finish.
        while (_jobs.Count > MaxRetainedJobs)
        {
            var victim = _jobs.FirstOrDefault(j => j.IsFinal);
            if (victim is null)
            {
                return;
            }
            _jobs.Remove(victim);
        }
    }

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
        public CosineDownloadState State = CosineDownloadState.Pending;
        public double Progress;
        public string Message = "oczekuje";
        public string? Error;
        public string? FileName;
        public DateTimeOffset StartedAtUtc = DateTimeOffset.UtcNow;
        public DateTimeOffset? FinishedAtUtc;
        /// <summary>
        /// Done, Failed and Cancelled are terminal; Queued and Downloading are not.
        /// </summary>
        public bool IsFinal => State is CosineDownloadState.Done or CosineDownloadState.Failed or CosineDownloadState.Cancelled;
    }

    /// <summary>
    /// Adapts a delegate to IProgress&lt;double&gt; and calls it synchronously on the reporting
    /// thread, unlike Progress&lt;T&gt;, which posts to a captured synchronization context.
    /// </summary>
    private sealed class ActionProgress(Action<double> report) : IProgress<double>
    {
        private Action<double> _report = report;

        public void Report(double value) => _report(value);
    }

}
