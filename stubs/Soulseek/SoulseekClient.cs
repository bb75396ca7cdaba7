/*
 * Stand-in for SoulseekClient of the Soulseek.NET client library. The "network" is a local folder
 * named by the environment variable SOULSEEK_STANDIN_SHARE: every file under it is shared by one
 * peer, "standin-peer", under the remote path "@@standin\<path relative to the folder, with \>".
 * - ConnectAsync needs that folder (else ConnectionException) and a non-empty user name and
 *   password (else the login is rejected with SoulseekClientException and the client disconnects).
 * - SearchAsync matches every word of the query, case-insensitively, against the files' relative
 *   paths; it reads bit rate, sample rate and length with TagLibSharp where it can, applies the
 *   SearchOptions filters and limits, and answers at once with at most one response.
 * - DownloadAsync copies the file's bytes into the caller's stream and reports state changes and
 *   progress through the TransferOptions callbacks; an unknown user or file is refused with
 *   TransferRejectedException.
 * No socket is opened and no port is bound.
 */
using System.Collections;
using System.Collections.Concurrent;

namespace Soulseek;

public sealed class SoulseekClient : IDisposable
{
    private const string ShareVariable = "SOULSEEK_STANDIN_SHARE";
    private const string PeerName = "standin-peer";
    private const string RemoteRoot = @"@@standin\";
    private const int ChunkSize = 64 * 1024;

    private readonly object _stateLock = new();
    private readonly SemaphoreSlim _searchSlots;
    private bool _disposed;

    public SoulseekClient(int minorVersion, SoulseekClientOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _searchSlots = new SemaphoreSlim(Math.Max(1, options.MaximumConcurrentSearches));
    }

    public event EventHandler<SoulseekClientDisconnectedEventArgs>? Disconnected;

#pragma warning disable CS0067 // The stand-in server never kicks a session: there is no second login elsewhere.
    public event EventHandler? KickedFromServer;
#pragma warning restore CS0067

    public SoulseekClientStates State { get; private set; } = SoulseekClientStates.Disconnected;

    public ServerInfo ServerInfo { get; } = new();

    /// <summary>
    /// Read by reflection in callers' shutdown code. The stand-in opens no peer connections, so
    /// its dictionary of message connections stays empty.
    /// </summary>
    private PeerConnections PeerConnectionManager { get; } = new();

    private sealed class PeerConnections
    {
        public IDictionary MessageConnectionDictionary { get; } = new ConcurrentDictionary<string, Lazy<Task<IDisposable>>>();
    }

    public Task ConnectAsync(string username, string password)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (ShareRoot() is null)
            throw new ConnectionException($"Failed to connect: the stand-in network ({ShareVariable}) names no existing folder");

        lock (_stateLock) State = SoulseekClientStates.Connected;
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            var rejected = new SoulseekClientException("The server rejected login attempt: a user name and a password are required");
            Disconnect("Login rejected", rejected);
            throw rejected;
        }

        lock (_stateLock) State = SoulseekClientStates.Connected | SoulseekClientStates.LoggedIn;
        return Task.CompletedTask;
    }

    public void Disconnect(string? message = null, Exception? exception = null)
    {
        lock (_stateLock)
        {
            if (State == SoulseekClientStates.Disconnected) return;
            State = SoulseekClientStates.Disconnected;
        }
        Disconnected?.Invoke(this, new SoulseekClientDisconnectedEventArgs(message, exception));
    }

    public void Dispose()
    {
        if (_disposed) return;
        Disconnect("Client is being disposed");
        _disposed = true;
    }

    public async Task<(Search Search, IReadOnlyCollection<SearchResponse> Responses)> SearchAsync(
        SearchQuery query, SearchScope? scope = null, int? token = null, SearchOptions? options = null, CancellationToken? cancellationToken = null)
    {
        RequireLoggedIn("search");
        var ct = cancellationToken ?? CancellationToken.None;
        await _searchSlots.WaitAsync(ct);
        try
        {
            return (new Search(), await Task.Run(() => Answer(query, options, ct), ct));
        }
        finally
        {
            _searchSlots.Release();
        }
    }

    private static IReadOnlyCollection<SearchResponse> Answer(SearchQuery query, SearchOptions? options, CancellationToken ct)
    {
        bool dropSingle = options?.RemoveSingleCharacterSearchTerms ?? false;
        var terms = query.SearchText.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(term => !dropSingle || term.Length > 1)
            .ToArray();
        string? root = ShareRoot();
        if (terms.Length == 0 || root is null) return [];

        var files = new List<File>();
        foreach (string path in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            string relative = Path.GetRelativePath(root, path);
            if (!terms.All(term => relative.Contains(term, StringComparison.OrdinalIgnoreCase))) continue;

            var file = Describe(path, relative);
            if (options?.FileFilter is { } keep && !keep(file)) continue;
            files.Add(file);
            if (options is not null && files.Count >= options.FileLimit) break;
        }

        // A peer with nothing to offer sends no response at all.
        if (files.Count == 0) return [];
        var response = new SearchResponse(PeerName, files);
        if (options is null) return [response];

        // The stand-in peer always has a free upload slot and an empty queue.
        if (options.FilterResponses && (response.FileCount < options.MinimumResponseFileCount || 0 > options.MaximumPeerQueueLength))
            return [];
        if (options.ResponseFilter is { } accept && !accept(response)) return [];
        return options.ResponseLimit > 0 ? [response] : [];
    }

    /// <summary>The shared file as the peer describes it; attributes TagLibSharp cannot read stay unknown.</summary>
    private static File Describe(string path, string relative)
    {
        long size = new FileInfo(path).Length;
        int? bitRate = null, sampleRate = null, length = null;
        try
        {
            using var tags = TagLib.File.Create(path);
            if (tags.Properties is { } audio)
            {
                if (audio.AudioBitrate > 0) bitRate = audio.AudioBitrate;
                if (audio.AudioSampleRate > 0) sampleRate = audio.AudioSampleRate;
                if (audio.Duration > TimeSpan.Zero) length = (int)audio.Duration.TotalSeconds;
            }
        }
        catch (Exception)
        {
            // Not an audio file TagLibSharp knows, or unreadable: shared without attributes.
        }

        return new File(RemoteRoot + relative.Replace(Path.DirectorySeparatorChar, '\\'), size, bitRate, sampleRate, length);
    }

    public async Task<Transfer> DownloadAsync(
        string username, string remoteFilename, Func<Task<Stream>> outputStreamFactory, long? size = null, long startOffset = 0,
        int? token = null, TransferOptions? options = null, CancellationToken? cancellationToken = null)
    {
        RequireLoggedIn("download");
        var ct = cancellationToken ?? CancellationToken.None;
        string? path = username == PeerName ? LocalPath(remoteFilename) : null;
        var transfer = new Transfer(path is null ? size ?? 0 : new FileInfo(path).Length, startOffset);

        void Set(TransferStates state)
        {
            var previous = transfer.State;
            transfer.State = state;
            options?.StateChanged?.Invoke((previous, transfer));
        }

        Set(TransferStates.Requested);
        if (path is null)
        {
            Set(TransferStates.Completed | TransferStates.Rejected);
            throw new TransferRejectedException(username == PeerName ? "File not shared." : $"User {username} is not on the stand-in network");
        }

        Set(TransferStates.Queued | TransferStates.Remotely);
        Set(TransferStates.Initializing);
        Stream output = await outputStreamFactory();
        try
        {
            await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, ChunkSize, useAsync: true);
            input.Seek(startOffset, SeekOrigin.Begin);
            if (options?.SeekOutput == true && output.CanSeek) output.Seek(startOffset, SeekOrigin.Begin);

            Set(TransferStates.InProgress);
            var buffer = new byte[ChunkSize];
            while (transfer.BytesTransferred < transfer.Size)
            {
                int wanted = ChunkSize;
                if (options?.Governor is { } governor)
                    wanted = Math.Clamp(await governor(transfer, wanted, ct), 1, ChunkSize);
                int read = await input.ReadAsync(buffer.AsMemory(0, wanted), ct);
                if (read == 0) break;
                await output.WriteAsync(buffer.AsMemory(0, read), ct);

                long previous = transfer.BytesTransferred;
                transfer.BytesTransferred += read;
                options?.ProgressUpdated?.Invoke((previous, transfer));
            }
            await output.FlushAsync(ct);
        }
        catch (Exception e)
        {
            Set(TransferStates.Completed | (e is OperationCanceledException ? TransferStates.Cancelled : TransferStates.Errored));
            throw;
        }
        finally
        {
            if (options?.DisposeOutput == true) await output.DisposeAsync();
        }

        Set(TransferStates.Completed | TransferStates.Succeeded);
        return transfer;
    }

    private void RequireLoggedIn(string action)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!State.HasFlag(SoulseekClientStates.LoggedIn))
            throw new InvalidOperationException($"The server connection must be connected and logged in to {action}");
    }

    private static string? ShareRoot() =>
        Environment.GetEnvironmentVariable(ShareVariable) is { Length: > 0 } root && Directory.Exists(root) ? Path.GetFullPath(root) : null;

    /// <summary>The local file behind a remote path, or null when the share holds no such file.</summary>
    private static string? LocalPath(string remoteFilename)
    {
        string? root = ShareRoot();
        if (root is null || !remoteFilename.StartsWith(RemoteRoot, StringComparison.Ordinal)) return null;

        string path = Path.GetFullPath(Path.Combine(root, remoteFilename[RemoteRoot.Length..].Replace('\\', Path.DirectorySeparatorChar)));
        return path.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, StringComparison.Ordinal)
               && System.IO.File.Exists(path) ? path : null;
    }
}
