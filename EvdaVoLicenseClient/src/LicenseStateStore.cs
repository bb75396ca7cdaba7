using System.Text.Json;
using System.Text.Json.Serialization;
using EvdaVo.License.Core;

namespace EvdaVo.License.Client;

public sealed class LicenseDirectory
{
    public const string DeviceIdFile = "device_id";
    public const string StateFile = "license-state.json";
    public const string LockFile = "license.lock";
    public const string RatchetFile = "license-ratchet";

    public LicenseDirectory(string root) => Root = root;

    public string Root { get; }

    public static LicenseDirectory Default() =>
        new LicenseDirectory(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".landalor"));

    public string PathOf(string file) => Path.Combine(Root, file);

    /// <summary>
    /// Names the per-application observation log file. The name is built from the
    /// lower-cased application name, keeping only a-z, 0-9 and '-'. When nothing is left,
    /// "app" is used instead.
    /// </summary>
    public static string ObserveLogFileFor(string appName)
    {
        // Example: "My App_2!" becomes "myapp2", giving "license-observe-myapp2.log". Letters
        // outside a-z after lower-casing are dropped.
        var prefix = new string(appName
            .ToLowerInvariant()
            .Where(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-')
            .ToArray());
        return "license-observe-" + (prefix.Length == 0 ? "app" : prefix) + ".log";
    }

    public void EnsureExists()
    {
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(Root);
        }
        else
        {
            // The create mode applies only when the folder is new. SetUnixFileMode also forces
            // owner-only access on a folder that already exists.
            Directory.CreateDirectory(Root, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            File.SetUnixFileMode(Root, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
    }

    public void WriteAtomic(string file, ReadOnlySpan<byte> content)
    {
        EnsureExists();
        var target = PathOf(file);
        // A unique temp beside the target: two threads with a fixed name would collide,
        // and a shared name is a predictable path a co-resident process could own.
        var temp = PathOf($".{file}.{Guid.NewGuid():N}.tmp");
        var options = new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            Share = FileShare.None
        };
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;

        try
        {
            using (var stream = new FileStream(temp, options))
            {
                stream.Write(content);
                // Flushing to disk before the rename keeps a crash after the move from leaving the
                // target pointing at unwritten data.
                stream.Flush(true);
            }
            // A replaced file keeps its own bits, so the target cannot accumulate
            // permissive modes. On Linux the replacement stays owner-only.
            File.Move(temp, target, overwrite: true);
        }
        finally
        {
            // This matters only when the write or the move threw; after a successful move the temp
            // no longer exists.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    public byte[]? TryRead(string file)
    {
        try
        {
            // A missing file or folder raises an IOException subtype and so reads as null.
            return File.ReadAllBytes(PathOf(file));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}

public sealed class DeviceIdentity
{
    private readonly LicenseDirectory directory;

    public DeviceIdentity(LicenseDirectory directory) => this.directory = directory;

    /// <summary>
    /// Returns the stored identifier. A new one is minted when no valid value is stored.
    /// </summary>
    public string GetOrCreate() => TryGet() ?? Regenerate();

    public string? TryGet()
    {
        var bytes = directory.TryRead(LicenseDirectory.DeviceIdFile);
        // Trimming accepts a trailing newline. Unreadable or invalid content gives null, so
        // GetOrCreate mints a new identifier.
        string? text = bytes is null ? null : System.Text.Encoding.ASCII.GetString(bytes).Trim();
        return CrockfordId.IsValid(text) ? text : null;
    }

    public string Regenerate()
    {
        var fresh = CrockfordId.New();
        // This overwrites unconditionally, so the previous identifier is lost.
        directory.WriteAtomic(LicenseDirectory.DeviceIdFile, System.Text.Encoding.ASCII.GetBytes(fresh));
        return fresh;
    }
}

/// <summary>
/// The JSON names are the on-disk keys; renaming them stops existing files from deserializing into
/// these fields.
/// </summary>
public sealed record InFlight(
    [property: JsonPropertyName("operation")] string Operation,
    [property: JsonPropertyName("request_id")] string RequestId,
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("device_id")] string DeviceId);

public sealed record LicenseState
{
    /// <summary>
    /// The members are init-only, so one shared instance can stand for every missing or unreadable
    /// state.
    /// </summary>
    public static readonly LicenseState Empty = new();

    [JsonPropertyName("verdict")]
    public VerdictEnvelope? Verdict { get; init; }

    [JsonPropertyName("refresh_token")]
    public string? RefreshToken { get; init; }

    [JsonPropertyName("in_flight")]
    public InFlight? InFlight { get; init; }

    [JsonPropertyName("reactivation_required")]
    public bool ReactivationRequired { get; init; }
}

/// <summary>
/// A missing file or unparseable JSON reads as the empty state instead of throwing.
/// </summary>
public sealed class LicenseStateStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = false
    };

    private readonly LicenseDirectory directory;

    public LicenseStateStore(LicenseDirectory directory) => this.directory = directory;

    public LicenseState Read()
    {
        var bytes = directory.TryRead(LicenseDirectory.StateFile);
        if (bytes is null) return LicenseState.Empty;
        try
        {
            // A JSON literal null deserializes to null, hence the fallback.
            return JsonSerializer.Deserialize<LicenseState>(bytes, Json) ?? LicenseState.Empty;
        }
        catch (JsonException)
        {
            return LicenseState.Empty;
        }
    }

    public void Write(LicenseState state) =>
        directory.WriteAtomic(LicenseDirectory.StateFile, JsonSerializer.SerializeToUtf8Bytes(state, Json));
}

/// <summary>
/// Reads return null for a missing or unparseable file.
/// </summary>
public sealed class RatchetStore
{
    private readonly LicenseDirectory directory;

    public RatchetStore(LicenseDirectory directory) => this.directory = directory;

    public DateTimeOffset? Read()
    {
        var bytes = directory.TryRead(LicenseDirectory.RatchetFile);
        // A value that does not parse reads the same as a missing file.
        return bytes is not null
               && VerdictPayload.TryParseTime(System.Text.Encoding.ASCII.GetString(bytes).Trim(), out var time)
            ? time
            : null;
    }

    public void Write(DateTimeOffset value) =>
        directory.WriteAtomic(LicenseDirectory.RatchetFile, System.Text.Encoding.ASCII.GetBytes(VerdictPayload.FormatTime(value)));
}

/// <summary>
/// An exclusive lock file. A contending acquisition retries until the wait elapses and
/// then returns null instead of blocking indefinitely.
/// </summary>
public sealed class InterProcessLock
{
    public static readonly TimeSpan DefaultWait = TimeSpan.FromSeconds(35);
    public static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(50);

    private readonly LicenseDirectory directory;

    public InterProcessLock(LicenseDirectory directory) => this.directory = directory;

    public async Task<IDisposable?> TryAcquireAsync(TimeSpan wait, CancellationToken ct = default)
    {
        directory.EnsureExists();
        var started = System.Diagnostics.Stopwatch.StartNew();
        var options = new FileStreamOptions
        {
            Mode = FileMode.OpenOrCreate,
            Access = FileAccess.ReadWrite,
            Share = FileShare.None
        };
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        for (; ; )
        {
            try
            {
                // FileShare.None makes a second open fail with IOException while the stream is
                // held. The returned stream is the lock, and disposing it releases the lock. The
                // file itself stays on disk.
                return new FileStream(directory.PathOf(LicenseDirectory.LockFile), options);
            }
            catch (IOException)
            {
                // Elapsed is checked only after a failed attempt, so a zero wait still tries once.
                if (started.Elapsed >= wait) return null;
                // Cancellation throws here instead of returning null.
                await Task.Delay(RetryDelay, ct);
            }
        }
    }
}
