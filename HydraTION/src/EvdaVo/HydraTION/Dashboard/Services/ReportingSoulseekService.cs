/*
 * Wraps a Soulseek download service and records the outcome of each login, search and download in
 * ServiceHealth under "soulseek". Each report carries an epoch. ConnectAsync takes a fresh epoch
 * and stores it only after the login succeeds, so later searches and downloads report against that
 * login. Failures are reported from exception filters that return false, so the original exception
 * reaches the caller unchanged. The connection probe is registered on construction and removed on
 * disposal only if it is still this instance's.
 */
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>
/// The search layer's failure edge, client-originated: a search that threw is not one
/// that found nothing, so it reports through the decorator.
/// </summary>
/// <remarks>
/// No annotation on a caller-cancelled download or search, or every run's end would
/// paint a false failure.
/// </remarks>
public sealed class ReportingSoulseekService : ISoulseekDownloadService, IAsyncDisposable
{
    private readonly ISoulseekDownloadService _inner;
    private readonly ServiceHealth _health;
    private readonly Func<bool?> _probe;
    /// <summary>
    /// Read and written through Interlocked, since searches and downloads on other threads read it
    /// while ConnectAsync may replace it.
    /// </summary>
    private long _epoch;
    private volatile bool _everConnected;

    public ReportingSoulseekService(ISoulseekDownloadService inner, ServiceHealth health)
    {
        _inner = inner;
        _health = health;
        _epoch = health.Epoch("soulseek");
        // Returns null until a login has succeeded, so health shows the connection as unknown
        // rather than as down before the first connect.
        _probe = () => _everConnected ? _inner.IsConnected : null;
        health.SoulseekConnected = _probe;
    }

    public bool IsConnected => _inner.IsConnected;
    public int? WishlistIntervalSeconds => _inner.WishlistIntervalSeconds;

    public async Task ConnectAsync(string username, string password)
    {
        // A failed login reports under this new epoch but leaves _epoch unchanged for searches and
        // downloads.
        var epoch = _health.Epoch("soulseek");
        try
        {
            await _inner.ConnectAsync(username, password);
        }
        catch (Exception ex) when (Failed("login", ex, epoch))
        {
            throw;
        }
        Interlocked.Exchange(ref _epoch, epoch);
        _everConnected = true;
        _health.Report("soulseek", "login", true, epoch: epoch);
    }

    public Task<SearchAttemptResult> FindCandidatesAsync(
        EvdaVo.HydraTION.Models.PlaylistTrack track,
        CancellationToken cancellationToken = default,
        EvdaVo.HydraTION.Models.QualityFilter? filter = null)
        => SearchAsync(() => _inner.FindCandidatesAsync(track, cancellationToken, filter));

    public Task<SearchAttemptResult> FindCandidatesAsync(
        EvdaVo.HydraTION.Models.PlaylistTrack track,
        IReadOnlyList<AliasQuery> aliasesFirst, IReadOnlyList<AliasQuery> aliasesLast,
        CancellationToken cancellationToken = default,
        EvdaVo.HydraTION.Models.QualityFilter? filter = null)
        => SearchAsync(() => _inner.FindCandidatesAsync(track, aliasesFirst, aliasesLast, cancellationToken, filter));

    public Task<SearchAttemptResult> FindWishlistCandidatesAsync(
        EvdaVo.HydraTION.Models.PlaylistTrack track,
        CancellationToken cancellationToken = default,
        EvdaVo.HydraTION.Models.QualityFilter? filter = null)
        => SearchAsync(() => _inner.FindWishlistCandidatesAsync(track, cancellationToken, filter));

    private async Task<SearchAttemptResult> SearchAsync(Func<Task<SearchAttemptResult>> search)
    {
        // Captured before the search starts, so a login that completes during the search does not
        // move this result to the new epoch.
        var epoch = Interlocked.Read(ref _epoch);
        SearchAttemptResult result;
        try
        {
            result = await search();
        }
        catch (Exception ex) when (Failed("search", ex, epoch))
        {
            throw;
        }
        _health.Report("soulseek", "search", true, epoch: epoch);
        return result;
    }

    public async Task DownloadAsync(
        SoulseekFileCandidate candidate, string destinationPath,
        CancellationToken cancellationToken = default,
        Action<Soulseek.TransferStates, double>? onProgress = null)
    {
        var epoch = Interlocked.Read(ref _epoch);
        // A download that throws skips the report below, and its exception goes straight to the
        // caller.
        await _inner.DownloadAsync(candidate, destinationPath, cancellationToken, onProgress);
        _health.Report("soulseek", "download", true,
            epoch: epoch);
    }

    private bool Failed(string operationClass, Exception ex, long epoch)
    {
        if (ex is not OperationCanceledException)
        {
            // GetBaseException makes the report carry the innermost exception's message rather
            // than a wrapper's.
            _health.Report("soulseek", operationClass, false,
                ex.GetBaseException().Message, epoch: epoch);
        }
        return false;
    }

    public async ValueTask DisposeAsync()
    {
        // Only this instance's own reading goes away: a previous one's probe must not
        // be erased by a disposal it did not share.
        if (ReferenceEquals(_health.SoulseekConnected, _probe))
            _health.SoulseekConnected = null;
        // The probe is unregistered before the client it reads is disposed.
        await ((IAsyncDisposable)_inner).DisposeAsync();
    }
}
