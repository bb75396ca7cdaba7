/*
 * Stand-in for the option classes of the Soulseek.NET client library: SoulseekClientOptions,
 * ConnectionOptions, SearchOptions and TransferOptions, with the constructor shapes the callers
 * pass (positional). The stand-in opens no sockets, so the listener, distributed-network and
 * connection settings (socket hook included) are accepted but have nothing to act on; the
 * arguments callers only ever pass as null are typed object. It honours the search concurrency,
 * the search filters and limits, and the transfer callbacks, governor and
 * output-stream handling.
 */
using System.Net;
using System.Net.Sockets;
using Soulseek.Diagnostics;

namespace Soulseek;

public sealed class SoulseekClientOptions
{
    public SoulseekClientOptions(
        bool enableListener,
        IPAddress? listenIPAddress,
        int listenPort,
        bool enableDistributedNetwork,
        bool acceptDistributedChildren,
        int distributedChildLimit,
        int maximumConcurrentSearches,
        int maximumConcurrentUploads,
        int maximumUploadSpeed,
        int maximumConcurrentDownloads,
        int maximumDownloadSpeed,
        bool deduplicateSearchRequests,
        int messageTimeout,
        bool autoAcknowledgePrivateMessages,
        bool autoAcknowledgePrivilegeNotifications,
        bool acceptPrivateRoomInvitations,
        DiagnosticLevel minimumDiagnosticLevel,
        int startingToken,
        ConnectionOptions? serverConnectionOptions,
        ConnectionOptions? peerConnectionOptions,
        ConnectionOptions? transferConnectionOptions,
        ConnectionOptions? incomingConnectionOptions,
        ConnectionOptions? distributedConnectionOptions,
        object? userEndPointCache,
        object? searchResponseResolver,
        object? searchResponseCache,
        object? browseResponseResolver,
        object? directoryContentsResolver,
        object? userInfoResolver,
        object? enqueueDownload,
        object? placeInQueueResolver,
        bool raiseEventsAsynchronously)
    {
        // Only this search limit is kept, and only as an internal property; Soulseek.NET keeps
        // every option and exposes each one as a public read-only property.
        MaximumConcurrentSearches = maximumConcurrentSearches;
    }

    internal int MaximumConcurrentSearches { get; }
}

public sealed class ConnectionOptions
{
    public ConnectionOptions(
        int readBufferSize,
        int writeBufferSize,
        int writeQueueSize,
        int connectTimeout,
        int inactivityTimeout,
        object? proxyOptions,
        Action<Socket>? configureSocket)
    {
    }
}

public sealed class SearchOptions
{
    public SearchOptions(
        int searchTimeout,
        int responseLimit,
        bool filterResponses,
        int minimumResponseFileCount,
        int maximumPeerQueueLength,
        int minimumPeerUploadSpeed,
        int fileLimit,
        bool removeSingleCharacterSearchTerms,
        Func<SearchResponse, bool>? responseFilter,
        Func<File, bool>? fileFilter)
    {
        // The searchTimeout and minimumPeerUploadSpeed arguments are not kept. No search here
        // waits out a timeout, and no response is dropped for a slow upload speed, as Soulseek.NET
        // does when filterResponses is set.
        ResponseLimit = responseLimit;
        FilterResponses = filterResponses;
        MinimumResponseFileCount = minimumResponseFileCount;
        MaximumPeerQueueLength = maximumPeerQueueLength;
        FileLimit = fileLimit;
        RemoveSingleCharacterSearchTerms = removeSingleCharacterSearchTerms;
        ResponseFilter = responseFilter;
        FileFilter = fileFilter;
    }

    internal int ResponseLimit { get; }
    internal bool FilterResponses { get; }
    internal int MinimumResponseFileCount { get; }
    internal int MaximumPeerQueueLength { get; }
    internal int FileLimit { get; }
    internal bool RemoveSingleCharacterSearchTerms { get; }
    internal Func<SearchResponse, bool>? ResponseFilter { get; }
    internal Func<File, bool>? FileFilter { get; }
}

public sealed class TransferOptions
{
    public TransferOptions(
        Func<Transfer, int, CancellationToken, Task<int>>? governor,
        Action<(TransferStates PreviousState, Transfer Transfer)>? stateChanged,
        Action<(long PreviousBytesTransferred, Transfer Transfer)>? progressUpdated,
        object? slotAwaiter,
        object? slotReleased,
        object? reporter,
        int maximumLingerTime,
        bool seekInput,
        bool seekOutput,
        bool disposeInput,
        bool disposeOutput)
    {
        Governor = governor;
        StateChanged = stateChanged;
        ProgressUpdated = progressUpdated;
        SeekOutput = seekOutput;
        DisposeOutput = disposeOutput;
    }

    internal Func<Transfer, int, CancellationToken, Task<int>>? Governor { get; }
    internal Action<(TransferStates PreviousState, Transfer Transfer)>? StateChanged { get; }
    internal Action<(long PreviousBytesTransferred, Transfer Transfer)>? ProgressUpdated { get; }
    internal bool SeekOutput { get; }
    internal bool DisposeOutput { get; }
}
