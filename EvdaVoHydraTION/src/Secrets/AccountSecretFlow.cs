/*
 * Moves account secrets between a plain secrets file and a keychain vault while holding an
 * exclusive lock file, so Write, Migrate and Clear never touch the file at the same time. Write
 * and Migrate remove a value from the file only after the vault has accepted it and returned the
 * identical string on a fresh read. Each public method takes the lock first and reports LockBusy
 * if it cannot get the lock within the limit.
 */
using System.Diagnostics;

namespace EvdaVo.HydraTION.Secrets;

public sealed class AccountSecretFlow
{
    public const string LockFileName = "secrets-file.lock";

    private readonly ISecretVault _vault;
    private readonly ISecretsFile _file;
    private readonly string _lockPath;
    private readonly TimeSpan _lockLimit;

    public AccountSecretFlow(
        ISecretVault vault, ISecretsFile file, string lockPath,
        TimeSpan? lockLimit = null)
    {
        _vault = vault;
        _file = file;
        _lockPath = lockPath;
        // Without a given limit, AcquireLock retries for five seconds, which is roughly 200
        // attempts at its 25 ms pause.
        _lockLimit = lockLimit ?? TimeSpan.FromSeconds(5);
    }

    // Only names allowed a file fallback may be written through this flow.
    public AccountWriteResult Write(string name, string value)
    {
        if (!SecretNames.AllowsFileFallback(name))
        {
            return new AccountWriteResult(AccountWriteStatus.NameNotAllowed, null);
        }

        // The lock is held until the method returns, when disposing the stream releases it; null
        // means another holder kept it past the limit.
        using var held = AcquireLock();
        if (held is null)
        {
            return new AccountWriteResult(AccountWriteStatus.LockBusy, null);
        }

        var fileValues = _file.Load();
        // A name the file does not hold goes straight to the vault, and the file is left
        // untouched.
        if (!fileValues.TryGetValue(name, out var old))
        {
            var wrote = _vault.Write(name, value);
            return wrote == SecretWriteStatus.Ok
                ? new AccountWriteResult(AccountWriteStatus.Ok, null)
                : new AccountWriteResult(AccountWriteStatus.KeychainRefused, wrote);
        }

        // The new value reaches the file before the vault write, and old keeps the previous value
        // for Restore if the vault refuses or the read-back disagrees.
        fileValues[name] = value;
        _file.Save(fileValues);

        var refused = _vault.Write(name, value);
        if (refused != SecretWriteStatus.Ok)
        {
            Restore(fileValues, name, old);
            return new AccountWriteResult(AccountWriteStatus.KeychainRefused, refused);
        }

        // Invalidate comes before the read-back, and the ordinal comparison demands the exact
        // string just written, so a vault that answers Ok but returns something else still gets
        // the old file value restored.
        _vault.Invalidate(name);
        var read = _vault.Read(name);
        if (read.Status != SecretReadStatus.Found
            || !string.Equals(read.Value, value, StringComparison.Ordinal))
        {
            Restore(fileValues, name, old);
            return new AccountWriteResult(AccountWriteStatus.ReadBackFailed, null);
        }

        // Only after confirmation does the entry leave the file, in a second save.
        fileValues.Remove(name);
        _file.Save(fileValues);
        return new AccountWriteResult(AccountWriteStatus.Ok, null);
    }

    // Fixed point: every value already confirmed in the keychain leaves the file.
    public MigrationResult Migrate()
    {
        using var held = AcquireLock();
        if (held is null)
        {
            return new MigrationResult(MigrationStatus.LockBusy, Array.Empty<string>());
        }

        var moved = new List<string>();
        // The key list is taken once and sorted ordinally, so names are tried in the same order on
        // every run; names not allowed a file fallback are never touched.
        foreach (var name in _file.Load().Keys
            .Where(SecretNames.AllowsFileFallback)
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList())
        {
            // The file is reloaded for each name, and a name that has vanished or holds an empty
            // string is passed over.
            if (!_file.Load().TryGetValue(name, out var value) || value.Length == 0)
            {
                continue;
            }

            var wrote = _vault.Write(name, value);
            if (wrote is
                not (SecretWriteStatus.Ok
                    or SecretWriteStatus.TooLong
                    or SecretWriteStatus.PathNotQuotable))
            {
                // Any other refusal ends the run at once, and the result lists the names moved so
                // far: if b fails among a, b, c, only a is listed and b and c stay in the file.
                return new MigrationResult(MigrationStatus.KeychainUnavailable, moved);
            }

            // TooLong / PathNotQuotable: this value can never reach the keychain
            // through this vault. Leaving it in the file is correct, and one
            // oversized value must not stop every other account migrating.
            if (wrote != SecretWriteStatus.Ok)
            {
                continue;
            }

            _vault.Invalidate(name);
            var read = _vault.Read(name);
            if (read.Status != SecretReadStatus.Found
                || !string.Equals(read.Value, value, StringComparison.Ordinal))
            {
                // A read-back mismatch leaves the value in the file for a later run.
                continue;
            }

            var now = _file.Load();
            // The entry is removed only if the file still holds the exact value that was verified,
            // so a value changed in the meantime is not lost.
            if (now.TryGetValue(name, out var current)
                && string.Equals(current, value, StringComparison.Ordinal))
            {
                now.Remove(name);
                _file.Save(now);
                moved.Add(name);
            }
        }

        return new MigrationResult(MigrationStatus.Done, moved);
    }

    public ClearResult Clear(IReadOnlyList<string> names)
    {
        using var held = AcquireLock();
        if (held is null)
        {
            return new ClearResult(Ok: false, FailedName: null, Delete: null, LockBusy: true);
        }

        var fileValues = _file.Load();
        ClearResult? failure = null;
        var changed = false;
        foreach (var name in names)
        {
            // Each name is deleted from the vault first, and it is dropped from the in-memory file
            // copy only once the keychain reports Deleted.
            var deleted = _vault.Delete(name);
            if (deleted.Keychain != SecretDeleteStatus.Deleted)
            {
                failure = new ClearResult(false, name, deleted, false);
                // The first failure stops the loop: for names a, b, c with b failing, a is gone
                // from both stores, b and c remain, and FailedName is b.
                break;
            }

            changed |= fileValues.Remove(name);
        }

        // The file is saved even after a failure, so names already cleared from the keychain also
        // leave the file; when nothing was removed, the file is not rewritten.
        if (changed)
        {
            _file.Save(fileValues);
        }

        return failure ?? new ClearResult(Ok: true, FailedName: null, Delete: null, LockBusy: false);
    }

    private void Restore(Dictionary<string, string> current, string name, string old)
    {
        // current already holds the new value at name, so this overwrites it with old and saves
        // the whole map again.
        current[name] = old;
        _file.Save(current);
    }

    private FileStream? AcquireLock()
    {
        // A failure to create the directory and a sharing violation from a competing open both
        // land in the same retry path.
        var watch = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                var dir = Path.GetDirectoryName(_lockPath);
                if (!Directory.Exists(dir))
                {
                    if (OperatingSystem.IsWindows())
                    {
                        Directory.CreateDirectory(dir!);
                    }
                    else
                    {
                        // On Unix the directory is created readable, writable and searchable by
                        // the owner only.
                        Directory.CreateDirectory(
                            dir!,
                            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                    }
                }

                // FileShare.None makes the open itself the lock: a competing open fails with an
                // IOException until this stream is disposed.
                return new FileStream(
                    _lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (watch.Elapsed >= _lockLimit)
                {
                    return null;
                }

                // Retries every 25 ms until the limit has elapsed.
                Thread.Sleep(25);
            }
        }
    }

    public readonly record struct MigrationResult(
        MigrationStatus Status, IReadOnlyList<string> Moved);

    public readonly record struct ClearResult(
        bool Ok, string? FailedName, SecretDeleteResult? Delete, bool LockBusy);

    public enum MigrationStatus { Done, KeychainUnavailable, LockBusy }
}
