/*
 * Keeps the client's files in one directory and builds every store on two primitives: an atomic
 * temp-file-then-rename write and a read that turns missing or unreadable files into null. The
 * device id, the JSON state, the ratchet time and the JSON term record each add only their own
 * encoding on top. Reads never throw for absent or damaged content; each falls back to null or an
 * empty state, so callers treat damage and absence alike. The stores take no lock themselves.
 * InterProcessLock gives cross-process exclusion by holding the lock file open exclusively for as
 * long as the returned handle lives.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using EvdaVo.License.Core;

namespace EvdaVo.License.Client;

/// <summary>
/// Where the client keeps its persistent files: a directory of its own, overridable by passing another root.
/// </summary>
public sealed class LicenseDirectory
{
    /// <summary>File names, one per persistent object of the client: device id, cached state, ratchet, lock,
    /// and the last successfully verified <see cref="LicenseTerm"/>.</summary>
    public const string DeviceIdFile = "device_id";

    /// <summary>Cached verdict, refresh token and in-flight marker.</summary>
    public const string StateFile = "license-state.json";

    /// <summary>Inter-process lock file.</summary>
    public const string LockFile = "license.lock";

    /// <summary>Anti-rollback floor for the verdict times.</summary>
    public const string RatchetFile = "license-ratchet";

    /// <summary>Persisted <see cref="LicenseTerm"/> until and optional <c>reason</c>, valid only for
    /// the corresponding <c>checked_at</c> and device id.</summary>
    public const string TermFile = "license-term";

    /// <summary>Creates a directory handle; nothing is created until first use.</summary>
    public LicenseDirectory(string root)
    {
        // Stored as given, with no check and no directory creation; a relative root resolves
        // against the current directory at each file operation.
        this.Root = root;
    }

    /// <summary>The directory itself.</summary>
    public string Root { get; }

    /// <summary>The default directory, <c>.landalor</c> under the user profile.</summary>
    public static LicenseDirectory Default() => new(Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.UserProfile), ".landalor"));

    /// <summary>The full path of one of the directory's files.</summary>
    public string PathOf(string file) => Path.Combine(Root, file);

    /// <summary>The per-app log file name of the observation surface:
    /// <c>license-observe-&lt;appname&gt;.log</c>, with <c>&lt;appname&gt;</c> the
    /// application name lower-cased keeping only letters a-z, digits and hyphens ("Beacons" →
    /// <c>beacons</c>); a name that keeps nothing falls back to <c>app</c>.</summary>
    public static string ObserveLogFileFor(string appName)
    {
        // Lower-cased before filtering so ASCII capitals survive; other letters are dropped, e.g.
        // "Été 2" becomes "t2" and "My-App" becomes "my-app".
        var lowered = appName.ToLowerInvariant();
        var name = new string([.. lowered.Where(c =>
            c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-')]);
        // A name with no kept characters, such as "***", yields "license-observe-app.log".
        return "license-observe-" + (name.Length == 0 ? "app" : name) + ".log";
    }

    /// <summary>Creates the directory if missing and, on Unix, owner-only: the state embeds the refresh token,
    /// which authorises refreshes.</summary>
    public void EnsureExists()
    {
        // On Windows no mode is applied; the directory keeps whatever access its parent grants.
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(this.Root);
            return;
        }

        // The creation mode applies only to a new directory and is reduced by the umask, so the
        // next call also makes an existing or umask-narrowed directory exactly owner-only.
        Directory.CreateDirectory(this.Root, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
        File.SetUnixFileMode(this.Root, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
    }

    /// <summary>Writes the content to a new temporary file, created owner-only on Unix, flushes it to disk,
    /// then moves it over the target. The temporary file is removed if anything fails.</summary>
    public void WriteAtomic(string file, ReadOnlySpan<byte> content)
    {
        this.EnsureExists();
        var path = this.PathOf(file);
        // The temporary file sits in the same directory, so the final move is a rename within one
        // file system. The random suffix keeps concurrent writers of the same file from colliding.
        var tmp = this.PathOf($".{file}.{Guid.NewGuid():N}.tmp");
        // CreateNew makes the open fail rather than reuse a leftover file of the same name.
        var options = new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            Share = FileShare.None,
        };
        if (!OperatingSystem.IsWindows())
        {
            // The mode is set at creation, so the content is never readable by others, even before
            // the rename.
            options.UnixCreateMode = UnixFileMode.UserWrite | UnixFileMode.UserRead;
        }

        try
        {
            using (var stream = new FileStream(tmp, options))
            {
                stream.Write(content);
                // The data reaches the disk before the rename makes it visible, so a crash cannot
                // leave the target naming incomplete content.
                stream.Flush(flushToDisk: true);
            }

            // Overwrite replaces the target in one step: a reader sees the whole old file or the
            // whole new one.
            File.Move(tmp, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone, so this deletes only on failure;
            // the original exception still reaches the caller.
            if (File.Exists(tmp))
            {
                File.Delete(tmp);
            }
        }
    }

    /// <summary>Reads a file, or null when it does not exist or cannot be read.</summary>
    public byte[]? TryRead(string file)
    {
        try
        {
            return File.ReadAllBytes(this.PathOf(file));
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // Both exception types derive from IOException, so the next clause would catch them
            // too; the split only separates the absent case from the unreadable one.
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Exists but unreadable (a share collision, lost permissions): same treatment as missing.
            return null;
        }
    }
}

/// <summary>
/// The device id file: created on demand when missing or invalid, kept otherwise.
/// </summary>
public sealed class DeviceIdentity
{
    private readonly LicenseDirectory directory;

    /// <summary>Creates an identity over the directory that holds the file.</summary>
    public DeviceIdentity(LicenseDirectory directory)
    {
        this.directory = directory;
    }

    /// <summary>Returns the stored device id, or creates and stores one. The file holds the
    /// Crockford id as ASCII text.</summary>
    public string GetOrCreate() => this.TryGet() ?? this.Regenerate();

    /// <summary>The stored id when the file exists and parses as one, otherwise null: an empty
    /// or corrupted file is never trusted as an identity.</summary>
    public string? TryGet()
    {
        var bytes = this.directory.TryRead(LicenseDirectory.DeviceIdFile);
        // Trim lets a trailing newline or spaces in the file pass; missing bytes give null text,
        // which goes to CrockfordId.IsValid as it is.
        var text = bytes is null ? null : Encoding.ASCII.GetString(bytes).Trim();
        return CrockfordId.IsValid(text) ? text : null;
    }

    /// <summary>Replaces the file with a fresh id and returns it.</summary>
    public string Regenerate()
    {
        // Any existing id is replaced unconditionally. The id is returned only after the write
        // succeeds, so a failed write returns nothing and the old file stays in place.
        var id = CrockfordId.New();
        this.directory.WriteAtomic(LicenseDirectory.DeviceIdFile, Encoding.ASCII.GetBytes(id));
        return id;
    }
}

/// <summary>
/// The persisted record of a request that was sent but not yet answered: what the attempt did
/// (operation, request id) together with the subject it was done for (proof, device id).
/// </summary>
/// <param name="Operation">The operation the pending attempt was for.</param>
/// <param name="RequestId">The request id that was sent.</param>
/// <param name="Token">The proof the attempt sent.</param>
/// <param name="DeviceId">The device id the attempt sent.</param>
public sealed record InFlight(
    [property: JsonPropertyName("operation")] string Operation,
    [property: JsonPropertyName("request_id")] string RequestId,
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("device_id")] string DeviceId);

/// <summary>
/// The client state on disk: the last verified verdict and what the client learned from it.
/// </summary>
public sealed record LicenseState
{
    /// <summary>The last envelope that verified.</summary>
    [JsonPropertyName("verdict")]
    public VerdictEnvelope? Verdict { get; init; }

    /// <summary>The refresh token from the last verified verdict; absent when none was supplied yet.</summary>
    [JsonPropertyName("refresh_token")]
    public string? RefreshToken { get; init; }

    /// <summary>The request that was sent but not yet answered, if any.</summary>
    [JsonPropertyName("in_flight")]
    public InFlight? InFlight { get; init; }

    /// <summary>Whether the client has learned that this device must be reactivated.</summary>
    [JsonPropertyName("reactivation_required")]
    public bool ReactivationRequired { get; init; }

    /// <summary>The state with nothing learned yet.</summary>
    public static readonly LicenseState Empty = new();
}

/// <summary>
/// Reads and writes the client state atomically, so concurrent readers always see a whole file.
/// </summary>
public sealed class LicenseStateStore
{
    /// <summary>
    /// Shared by Read and Write. There is no naming policy, so the JSON names come only from the
    /// JsonPropertyName attributes.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    private readonly LicenseDirectory directory;

    /// <summary>Creates a store over the directory that holds the files.</summary>
    public LicenseStateStore(LicenseDirectory directory)
    {
        this.directory = directory;
    }

    /// <summary>Reads the state, or <see cref="LicenseState.Empty"/> when there is none or it is corrupted.
    /// A corrupted state file is discarded rather than trusted.</summary>
    public LicenseState Read()
    {
        var bytes = this.directory.TryRead(LicenseDirectory.StateFile);
        if (bytes is null)
        {
            return LicenseState.Empty;
        }

        try
        {
            // A file holding the JSON literal null deserialises to null and becomes Empty; absent
            // fields take their defaults (null or false).
            return JsonSerializer.Deserialize<LicenseState>(bytes, Json) ?? LicenseState.Empty;
        }
        catch (JsonException)
        {
            // Only malformed JSON lands here, e.g. a truncated file; read failures were already
            // turned into null by TryRead.
            return LicenseState.Empty;
        }
    }

    /// <summary>Persists the state atomically.</summary>
    public void Write(LicenseState state)
    {
        // The whole file is replaced: any field not set in the record passed in is written as null
        // or false.
        this.directory.WriteAtomic(LicenseDirectory.StateFile, JsonSerializer.SerializeToUtf8Bytes(state, Json));
    }
}

/// <summary>
/// The anti-rollback floor: the latest verdict time the client has recorded, stored as one canonical
/// time string.
/// </summary>
public sealed class RatchetStore
{
    private readonly LicenseDirectory directory;

    /// <summary>Creates a store over the directory that holds the file.</summary>
    public RatchetStore(LicenseDirectory directory)
    {
        this.directory = directory;
    }

    /// <summary>The stored floor, or null when there is none or it is unreadable.</summary>
    public DateTimeOffset? Read()
    {
        var bytes = this.directory.TryRead(LicenseDirectory.RatchetFile);
        if (bytes is null)
        {
            return null;
        }

        // Decoded and trimmed like the device id; a string that does not parse gives null, the
        // same as no file.
        return VerdictPayload.TryParseTime(Encoding.ASCII.GetString(bytes).Trim(), out var time) ? time : null;
    }

    /// <summary>Atomically stores the floor.</summary>
    public void Write(DateTimeOffset value)
    {
        // Write does not compare with the stored floor: any value given replaces it, so keeping it
        // from moving back is up to the caller.
        this.directory.WriteAtomic(
            LicenseDirectory.RatchetFile,
            Encoding.ASCII.GetBytes(VerdictPayload.FormatTime(value)));
    }
}

/// <summary>
/// Remembers the last successfully verified <see cref="LicenseTerm"/> so a later failing request can
/// still show the term notice. Bound to the <c>checked_at</c> and <c>device_id</c> of that verdict.
/// Advisory only: losing or corrupting it just means no notice.
/// </summary>
public sealed class TermStore
{
    /// <summary>
    /// The verdict time is kept as its formatted string and later compared as a string, not as an
    /// instant.
    /// </summary>
    private sealed record Stored(
        [property: JsonPropertyName("device_id")] string DeviceId,
        [property: JsonPropertyName("checked_at")] string CheckedAt,
        [property: JsonPropertyName("until")] string Until,
        [property: JsonPropertyName("reason")] string? Reason);

    private readonly LicenseDirectory directory;

    /// <summary>Creates a store over the directory that holds the file.</summary>
    public TermStore(LicenseDirectory directory)
    {
        this.directory = directory;
    }

    /// <summary>The remembered term, or null when there is none, it is unreadable, or it belongs to a
    /// different verdict or device than the caller's.</summary>
    public LicenseTerm? Read(string deviceId, DateTimeOffset checkedAt)
    {
        var bytes = this.directory.TryRead(LicenseDirectory.TermFile);
        if (bytes is null)
        {
            return null;
        }

        try
        {
            var stored = JsonSerializer.Deserialize<Stored>(bytes);
            // Both sides go through FormatTime, so a term saved for device D at checked time X
            // comes back only from Read(D, X); after a new verdict with a different checked time
            // it yields null.
            return stored is not null &&
                   stored.DeviceId == deviceId &&
                   stored.CheckedAt == VerdictPayload.FormatTime(checkedAt)
                    ? LicenseTerm.Parse(stored.Until, stored.Reason)
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Overwrites the remembered term. A verdict without a term deletes the file.
    /// File system failures are deliberately swallowed: the term is advisory.</summary>
    public void Save(string deviceId, DateTimeOffset checkedAt, LicenseTerm? term)
    {
        try
        {
            if (term is null)
            {
                // File.Delete on a missing file does not throw; a missing directory throws
                // DirectoryNotFoundException, an IOException, which the clause below catches.
                File.Delete(this.directory.PathOf(LicenseDirectory.TermFile));
                return;
            }

            // The device id and checked time are stored with the term so Read can reject it for
            // any other verdict or device.
            this.directory.WriteAtomic(
                LicenseDirectory.TermFile,
                JsonSerializer.SerializeToUtf8Bytes(new Stored(
                    deviceId,
                    VerdictPayload.FormatTime(checkedAt),
                    term.UntilText,
                    term.ReasonText)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Advisory only: a file system failure never breaks the calling operation.
        }
    }
}

/// <summary>
/// The inter-process file lock: exclusive open of <c>license.lock</c> with a bounded wait, released by the
/// OS on process death.
/// </summary>
public sealed class InterProcessLock
{
    /// <summary>The default wait for an acquisition.</summary>
    public static readonly TimeSpan DefaultWait = TimeSpan.FromSeconds(35);

    /// <summary>The delay between acquisition attempts while waiting.</summary>
    public static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(50);

    private readonly LicenseDirectory directory;

    /// <summary>Creates a lock over the directory that holds <c>license.lock</c>.</summary>
    public InterProcessLock(LicenseDirectory directory)
    {
        this.directory = directory;
    }

    /// <summary>
    /// Acquires the lock, waiting up to <paramref name="wait"/>. Returns the held lock handle (disposing it
    /// releases the lock) or null when the wait expires.
    /// </summary>
    public async Task<IDisposable?> TryAcquireAsync(TimeSpan wait, CancellationToken ct = default)
    {
        // Creating the directory first matters: a missing directory makes the open throw
        // DirectoryNotFoundException, an IOException, which the loop would mistake for a held lock
        // until the wait ran out.
        this.directory.EnsureExists();
        // A Stopwatch measures the wait, so wall-clock changes and the injected TimeProvider do
        // not affect it.
        var waited = System.Diagnostics.Stopwatch.StartNew();
        var options = new FileStreamOptions
        {
            Mode = FileMode.OpenOrCreate,
            Access = FileAccess.ReadWrite,
            Share = FileShare.None,
        };
        if (!OperatingSystem.IsWindows())
        {
            options.UnixCreateMode = UnixFileMode.UserWrite | UnixFileMode.UserRead;
        }

        while (true)
        {
            try
            {
                // OpenOrCreate means the file's existence carries no meaning; exclusion comes only
                // from FileShare.None. The stream itself is the handle, and disposing it closes
                // the file and frees the lock.
                return new FileStream(this.directory.PathOf(LicenseDirectory.LockFile), options);
            }
            catch (IOException)
            {
                // Held by another process: a share violation. Access failures are
                // UnauthorizedAccessException, which is not caught here.
                if (waited.Elapsed >= wait)
                {
                    return null;
                }

                // Cancellation is observed only here and surfaces as an
                // OperationCanceledException. The total time can exceed the wait by up to one
                // delay plus one open.
                await Task.Delay(RetryDelay, ct);
            }
        }
    }
}
