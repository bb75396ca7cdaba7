/*
 * Stand-in for the data types, state enums and exceptions of the Soulseek.NET client library that
 * the callers use: search query/scope/result types, the shared File, the Transfer a download
 * reports, the client and transfer state flags, the disconnect event data and the exception
 * family, plus Soulseek.Diagnostics.DiagnosticLevel.
 */
namespace Soulseek
{
    public sealed class SearchQuery
    {
        private SearchQuery(string searchText) => SearchText = searchText;

        public string SearchText { get; }

        public static SearchQuery FromText(string searchText) => new(searchText ?? "");
    }

    /// <summary>Where a search goes. The stand-in network answers both scopes from the same share.</summary>
    public sealed class SearchScope
    {
        private SearchScope() { }

        public static SearchScope Network { get; } = new();
        public static SearchScope Wishlist { get; } = new();
    }

    /// <summary>The search a SearchAsync call ran; the callers read only its responses.</summary>
    public sealed class Search
    {
        internal Search() { }
    }

    public sealed class SearchResponse
    {
        public SearchResponse(string username, IReadOnlyCollection<File> files)
        {
            Username = username;
            Files = files;
        }

        public string Username { get; }
        public int FileCount => Files.Count;
        public IReadOnlyCollection<File> Files { get; }
    }

    /// <summary>A shared file as a search answer carries it: remote path, size and audio attributes.</summary>
    public sealed class File
    {
        public File(string filename, long size, int? bitRate = null, int? sampleRate = null, int? length = null)
        {
            Filename = filename;
            Size = size;
            BitRate = bitRate;
            SampleRate = sampleRate;
            Length = length;
        }

        public string Filename { get; }
        public long Size { get; }
        /// <summary>Kilobits per second.</summary>
        public int? BitRate { get; }
        /// <summary>Hertz.</summary>
        public int? SampleRate { get; }
        /// <summary>Seconds.</summary>
        public int? Length { get; }
    }

    public sealed class Transfer
    {
        internal Transfer(long size, long startOffset)
        {
            Size = size;
            BytesTransferred = startOffset;
        }

        internal long Size { get; }
        internal long BytesTransferred { get; set; }

        public TransferStates State { get; internal set; } = TransferStates.None;

        public double PercentComplete => Size == 0 ? (State.HasFlag(TransferStates.Succeeded) ? 100 : 0) : BytesTransferred * 100.0 / Size;
    }

    public sealed class ServerInfo
    {
        /// <summary>Seconds between wishlist searches, once the server says so; the stand-in server never does.</summary>
        public int? WishlistInterval { get; internal set; }
    }

    [Flags]
    public enum SoulseekClientStates
    {
        None = 0,
        Disconnected = 1,
        Connected = 2,
        LoggedIn = 4,
    }

    [Flags]
    public enum TransferStates
    {
        None = 0,
        Requested = 1,
        Queued = 2,
        Initializing = 4,
        InProgress = 8,
        Completed = 16,
        Succeeded = 32,
        Cancelled = 64,
        Errored = 128,
        Rejected = 256,
        Locally = 512,
        Remotely = 1024,
    }

    public sealed class SoulseekClientDisconnectedEventArgs : EventArgs
    {
        public SoulseekClientDisconnectedEventArgs(string? message, Exception? exception = null)
        {
            Message = message;
            Exception = exception;
        }

        public string? Message { get; }
        public Exception? Exception { get; }
    }

    public class SoulseekClientException : Exception
    {
        public SoulseekClientException(string message, Exception? innerException = null) : base(message, innerException) { }
    }

    public class ConnectionException : SoulseekClientException
    {
        public ConnectionException(string message, Exception? innerException = null) : base(message, innerException) { }
    }

    /// <summary>The remote peer refused the download (for example, the file is not shared).</summary>
    public class TransferRejectedException : SoulseekClientException
    {
        public TransferRejectedException(string message, Exception? innerException = null) : base(message, innerException) { }
    }

    /// <summary>The remote peer reported the transfer as failed. The stand-in peer never does.</summary>
    public class TransferReportedFailedException : SoulseekClientException
    {
        public TransferReportedFailedException(string message, Exception? innerException = null) : base(message, innerException) { }
    }
}

namespace Soulseek.Diagnostics
{
    public enum DiagnosticLevel
    {
        None = 0,
        Warning = 1,
        Info = 2,
        Debug = 3,
    }
}
