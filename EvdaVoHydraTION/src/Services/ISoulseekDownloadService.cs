/*
 * Contract for a Soulseek-backed downloader: connect with credentials, search for candidate files
 * for a playlist track under an optional quality filter, then download a chosen candidate while
 * reporting the transfer state and a progress value.
 */
using Soulseek;
using EvdaVo.HydraTION.Models;

namespace EvdaVo.HydraTION.Services;

public interface ISoulseekDownloadService : IAsyncDisposable
{
    Task ConnectAsync(string username, string password);
    bool IsConnected { get; }
    Task<SearchAttemptResult> FindCandidatesAsync(PlaylistTrack track, CancellationToken cancellationToken = default, QualityFilter? filter = null);

    Task<SearchAttemptResult> FindWishlistCandidatesAsync(PlaylistTrack track, CancellationToken cancellationToken = default, QualityFilter? filter = null);

    Task DownloadAsync(SoulseekFileCandidate candidate, string destinationPath, CancellationToken cancellationToken = default,
        Action<TransferStates, double>? onProgress = null);

    /// <summary>
    /// The default body ignores both alias lists and forwards to the plain search, so implementers
    /// who do not override it never see aliases.
    /// </summary>
    public Task<SearchAttemptResult> FindCandidatesAsync(PlaylistTrack track, IReadOnlyList<AliasQuery> aliasesFirst, IReadOnlyList<AliasQuery> aliasesLast,
        CancellationToken cancellationToken = default, QualityFilter? filter = null)
        => FindCandidatesAsync(track, cancellationToken, filter);
    int? WishlistIntervalSeconds { get; }
}
