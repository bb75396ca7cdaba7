/*
 * Contract for a Soulseek client. It connects with a username and password, finds file candidates
 * for a playlist track (a normal search or a wishlist search), and downloads a chosen candidate to
 * a destination path. It is disposed asynchronously.
 */
using Soulseek;

namespace EvdaVo.HydraTION.Services;

public interface ISoulseekDownloadService : IAsyncDisposable
{
    Task ConnectAsync(string username, string password);

    bool IsConnected { get; }

    Task<SearchAttemptResult> FindCandidatesAsync(Models.PlaylistTrack track, CancellationToken cancellationToken = default, Models.QualityFilter? filter = null);

    Task DownloadAsync(SoulseekFileCandidate candidate, string destinationPath, CancellationToken cancellationToken = default, Action<TransferStates, double>? onProgress = null);

    int? WishlistIntervalSeconds { get; }

    Task<SearchAttemptResult> FindWishlistCandidatesAsync(Models.PlaylistTrack track, CancellationToken cancellationToken = default, Models.QualityFilter? filter = null);
}
