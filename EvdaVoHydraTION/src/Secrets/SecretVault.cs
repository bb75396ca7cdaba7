/*
 * Wraps a KeychainStore so that reads, writes and deletions of known secret names pass through one
 * in-process lock. Writes and deletions also hold an exclusive lock file shared across processes.
 * Reads are memoized per name after the first keychain call, and writes and deletions refresh that
 * memory so later reads see the change. Unknown names are refused before any lock is taken.
 * LastProbe and LastWriteIssued expose the store's state from the latest call, which
 * RefusalReasons combines with the returned status.
 */
namespace EvdaVo.HydraTION.Secrets;

/// <summary>
/// The process-wide secret vault: every operation is serialized behind one gate, reads are
/// kept in memory, and every read accepts its own wall-clock budget.
/// </summary>
public sealed class SecretVault : ISecretVault
{
    public const string ProductionService = "EvdaVo.HydraTION";
    public static readonly TimeSpan DefaultLockLimit = TimeSpan.FromSeconds(5);

    public const string LockFileName = "vault.lock";

    private readonly KeychainStore _store;
    private readonly string _lockPath;
    private readonly TimeSpan _lockLimit;

    private readonly System.Threading.Lock _gate = new();
    /// <summary>
    /// Holds whatever status the first read returned, Missing and Unavailable included, until
    /// Invalidate, Write or Delete removes that name.
    /// </summary>
    private readonly Dictionary<string, SecretRead> _memory = new(StringComparer.Ordinal);

    internal SecretVault(KeychainStore store, string lockDirectory, TimeSpan? lockLimit = null)
    {
        _store = store;
        _lockPath = Path.Combine(lockDirectory, LockFileName);
        // Bounds AcquireLock only; keychain read limits are supplied per call.
        _lockLimit = lockLimit ?? DefaultLockLimit;
    }

    /// <summary>The production singleton. <paramref name="lockProbe"/> defaults to the real probe.</summary>
    public static SecretVault ForKeychain(
        string keychainPath,
        string lockDirectory,
        string service = ProductionService,
        string securityPath = SecurityCli.SystemPath,
        Func<string, KeychainLockState>? lockProbe = null) =>
        new(new KeychainStore(new SecurityCli(securityPath), keychainPath, service)
        {
            LockProbe = lockProbe ?? KeychainLockProbe.Probe
        }, lockDirectory);

    public KeychainLockState? LastProbe => _store.LastProbe;

    public bool LastWriteIssued => _store.LastWriteIssued;

    internal bool HasLockProbe => _store.LockProbe is not null;

    /// <summary>Names outside the known set read as missing, never widened into an enumeration or a fallback path.</summary>
    public SecretRead Read(string name, TimeSpan? limit = null)
    {
        if (!SecretNames.IsAllowed(name))
        {
            return new(SecretReadStatus.Missing, null);
        }

        // The gate stays held through the keychain call, so concurrent readers of one name wait
        // and then share a single store read.
        using var scope = _gate.EnterScope();
        if (_memory.TryGetValue(name, out var read))
        {
            return read;
        }

        // The limit reaches the store only on a memory miss; a remembered result is returned
        // without it.
        var fresh = _store.Read(name, limit);
        _memory[name] = fresh;
        return fresh;
    }

    /// <summary>Clears in-memory entries so the next read goes to the Keychain.</summary>
    public void Invalidate(string? name = null)
    {
        using var scope = _gate.EnterScope();
        if (name is null)
        {
            _memory.Clear();
        }
        else
        {
            _memory.Remove(name);
        }
    }

    public SecretWriteStatus Write(string name, string value)
    {
        if (!SecretNames.IsAllowed(name))
        {
            return SecretWriteStatus.NameNotAllowed;
        }

        using var scope = _gate.EnterScope();
        // The gate is taken before the file lock, so threads are serialized first. The file lock
        // then excludes other processes and is released by the using at the end of the method.
        using var lockFile = AcquireLock();
        if (lockFile is null)
        {
            return SecretWriteStatus.LockBusy;
        }

        var status = _store.Write(name, value);
        // Removed before the status is checked, so a failed write never leaves an older remembered
        // value in place; only Stored puts the new value back.
        _memory.Remove(name);
        if (status == SecretWriteStatus.Ok)
        {
            _memory[name] = new(SecretReadStatus.Found, value);
        }

        return status;
    }

    public SecretDeleteResult Delete(string name)
    {
        if (!SecretNames.IsAllowed(name))
        {
            return new(SecretDeleteStatus.NameNotAllowed, false);
        }

        using var scope = _gate.EnterScope();
        using var lockFile = AcquireLock();
        if (lockFile is null)
        {
            return new(SecretDeleteStatus.LockBusy, false);
        }

        var status = _store.Delete(name);
        _memory.Remove(name);
        // MemoryCleared is true whenever the store was reached, whatever status it returned; the
        // refusals above report false.
        return new(status, true);
    }

    /// <summary>
    /// Takes an exclusive lock file, recreating a missing lock directory (owner-only outside
    /// Windows) on each attempt. Returns null once the limit has passed without the lock.
    /// </summary>
    private FileStream? AcquireLock()
    {
        var started = System.Diagnostics.Stopwatch.StartNew();
        for (; ; )
        {
            try
            {
                var directory = Path.GetDirectoryName(_lockPath)!;
                if (!Directory.Exists(directory))
                {
                    if (OperatingSystem.IsWindows())
                    {
                        Directory.CreateDirectory(directory);
                    }
                    else
                    {
                        Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                    }
                }

                // FileShare.None makes a second opener fail with IOException, which the catch
                // turns into a retry. The lock file itself is never deleted.
                return new FileStream(_lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // With the 5 second default and 25 ms sleeps, this allows roughly 200 attempts
                // before Write or Delete reports LockBusy.
                if (started.Elapsed >= _lockLimit)
                {
                    return null;
                }

                Thread.Sleep(25);
            }
        }
    }
}
