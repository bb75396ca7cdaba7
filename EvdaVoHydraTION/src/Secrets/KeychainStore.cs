/*
 * Reads, writes and deletes one service's generic-password items in a single keychain file by
 * running the security command-line tool with time limits. Values are stored as base64 of their
 * UTF-8 bytes and are decoded strictly on the way back. Each call first checks that its inputs are
 * quotable and that the keychain file exists, then asks the optional lock probe. A write or delete
 * that reaches the tool is judged by a follow-up Read, not by the tool's exit code.
 */
using System.Text;

namespace EvdaVo.HydraTION.Secrets;

/// <summary>
/// A macOS Keychain generic-password item behind the security CLI.
///
/// Every child process is bounded, and every write and delete reads back.
/// </summary>
internal sealed class KeychainStore
{
    public static readonly TimeSpan DefaultReadLimit = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan DefaultWriteLimit = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Caps the base64 text, which takes 4 characters per 3 bytes, rounded up: a 768-byte UTF-8
    /// value encodes to exactly 1024 and passes, while 769 bytes give 1028 and return TooLong.
    /// </summary>
    public const int MaxEncodedValueLength = 1024;
    /// <summary>
    /// Caps the whole interactive command, so a long account, service or path can still yield
    /// TooLong when the value itself fits.
    /// </summary>
    public const int MaxCommandLineBytes = 2048;

    private readonly SecurityCli _cli;

    public KeychainStore(SecurityCli cli, string keychainPath, string service)
    {
        _cli = cli;
        ReadLimit = DefaultReadLimit;
        WriteLimit = DefaultWriteLimit;
        KeychainPath = keychainPath;
        Service = service;
    }

    public TimeSpan ReadLimit { get; init; }
    public TimeSpan WriteLimit { get; init; }

    /// <summary>
    /// Asked before each call to the CLI; a Locked answer means the call is
    /// not made. Null means no probe is asked.
    /// </summary>
    public Func<string, KeychainLockState>? LockProbe { get; init; }

    /// <summary>Last probe answer, null where no probe was asked.</summary>
    public KeychainLockState? LastProbe { get; private set; }

    private bool IsLocked()
    {
        // LastProbe is overwritten on every check and is null when no probe is set; only Locked
        // blocks, so Unknown proceeds.
        LastProbe = LockProbe?.Invoke(KeychainPath);
        return LastProbe == KeychainLockState.Locked;
    }

    /// <summary>Absolute keychain database.</summary>
    public string KeychainPath { get; }

    public string Service { get; }

    /// <summary>
    /// Read maps this exit code to Missing; any other nonzero code is Unavailable.
    /// </summary>
    private const int ItemNotFound = 44;

    /// <summary>
    /// Lookup values are quoted into one-line command strings for add/verify.
    /// Reject anything security(1) re-splits or interprets, including newline.
    /// </summary>
    internal static bool Quotable(string text) =>
        text.Length > 0 && !text.Any(c => c == '"' || c == '\\' || char.IsControl(c));

    public SecretRead Read(string account, TimeSpan? limit = null)
    {
        // An unusable account or path, or a missing keychain file, is Unavailable rather than
        // Missing, since the item was never asked about.
        if (!Quotable(account) || !Quotable(KeychainPath) || !File.Exists(KeychainPath))
        {
            return new SecretRead(SecretReadStatus.Unavailable, null);
        }

        if (IsLocked())
        {
            return new SecretRead(SecretReadStatus.Unavailable, null);
        }

        // A caller's limit is used only when it is shorter than ReadLimit: with a 5 s ReadLimit, 2
        // s stays 2 s and 8 s becomes 5 s.
        var read = _cli.Run(
            new[]
            {
                "find-generic-password", "-a", account, "-s", Service, "-w", KeychainPath,
            },
            stdin: null,
            limit: limit is { } given && given < ReadLimit ? given : ReadLimit);

        if (read.Status != SecurityRunStatus.Completed)
        {
            // The call neither answered nor errored, so whether the item exists
            // is UNASKED rather than answered missing — same degradation as an
            // unreachable store.
            return new SecretRead(SecretReadStatus.Unavailable, null);
        }

        if (read.ExitCode == ItemNotFound)
        {
            return new SecretRead(SecretReadStatus.Missing, null);
        }

        if (read.ExitCode != 0)
        {
            return new SecretRead(SecretReadStatus.Unavailable, null);
        }

        // security(1) writes -w output with a trailing newline. Strip only terminators.
        var encoded = read.Stdout.TrimEnd('\n', '\r');
        // Exit code 0 with no output is Corrupt, not Missing.
        if (encoded.Length == 0)
        {
            return new SecretRead(SecretReadStatus.Corrupt, null);
        }

        try
        {
            // Strict decoding makes invalid UTF-8 throw instead of producing replacement
            // characters. DecoderFallbackException is an ArgumentException and bad base64 raises
            // FormatException, so both end as Corrupt.
            return new SecretRead(
                SecretReadStatus.Found,
                new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(Convert.FromBase64String(encoded)));
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            return new SecretRead(SecretReadStatus.Corrupt, null);
        }
    }

    public bool LastWriteIssued { get; private set; }

    public SecretWriteStatus Write(string account, string value)
    {
        // Reset on entry and set just before the tool runs, so it tells whether this call reached
        // the keychain at all.
        LastWriteIssued = false;

        if (string.IsNullOrEmpty(value))
        {
            return SecretWriteStatus.EmptyValue;
        }

        // Account, service and path must all be quotable, since they are quoted into the command
        // below: an empty string, a double quote, a backslash or any control character such as a
        // tab or newline fails.
        if (!Quotable(account) || !Quotable(Service) || !Quotable(KeychainPath))
        {
            return SecretWriteStatus.PathNotQuotable;
        }

        // Sending the value as base64 keeps any quotes, backslashes and newlines in it out of the
        // command text.
        var base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        if (base64.Length > MaxEncodedValueLength)
        {
            return SecretWriteStatus.TooLong;
        }

        // The trailing newline ends the single command read from standard input.
        var commandLine = $"add-generic-password -a \"{account}\" -s \"{Service}\" -w \"{base64}\" -U \"{KeychainPath}\"\n";
        if (Encoding.UTF8.GetByteCount(commandLine) > MaxCommandLineBytes)
        {
            return SecretWriteStatus.TooLong;
        }

        if (!File.Exists(KeychainPath))
        {
            return SecretWriteStatus.KeychainMissing;
        }

        if (IsLocked())
        {
            return SecretWriteStatus.Unavailable;
        }

        LastWriteIssued = true;

        // The command goes in through interactive mode so the value never
        // appears on a process command line.
        var add = _cli.Run(
            new[] { "-i" },
            stdin: commandLine,
            limit: WriteLimit);

        // Only a run that did not exit counts as Unavailable here; whatever the exit code, the
        // read-back decides the outcome.
        if (add.Status != SecurityRunStatus.Completed)
        {
            return SecretWriteStatus.Unavailable;
        }

        var verify = Read(account);

        // A Found value must match ordinally; Missing or Corrupt after the add becomes
        // VerifyFailed.
        return verify.Status switch
        {
            SecretReadStatus.Found when string.Equals(verify.Value, value, StringComparison.Ordinal)
                => SecretWriteStatus.Ok,
            SecretReadStatus.Unavailable => SecretWriteStatus.Unavailable,
            _ => SecretWriteStatus.VerifyFailed,
        };
    }

    public SecretDeleteStatus Delete(string account)
    {
        if (!Quotable(account) || !Quotable(Service) || !Quotable(KeychainPath))
        {
            return SecretDeleteStatus.PathNotQuotable;
        }

        if (!File.Exists(KeychainPath))
        {
            return SecretDeleteStatus.KeychainMissing;
        }

        if (IsLocked())
        {
            return SecretDeleteStatus.Unavailable;
        }

        // An item already missing counts as deleted, so clearing twice succeeds; a Corrupt or
        // Found item goes on to the delete.
        var existing = Read(account);
        if (existing.Status == SecretReadStatus.Missing)
        {
            return SecretDeleteStatus.Deleted;
        }

        if (existing.Status == SecretReadStatus.Unavailable)
        {
            return SecretDeleteStatus.Unavailable;
        }

        var delete = _cli.Run(
            new[]
            {
                "delete-generic-password", "-a", account, "-s", Service, KeychainPath,
            },
            stdin: null,
            limit: WriteLimit);

        if (delete.Status != SecurityRunStatus.Completed)
        {
            return SecretDeleteStatus.Unavailable;
        }

        // Only a Missing read after the delete confirms it; an item still found is VerifyFailed.
        return Read(account).Status switch
        {
            SecretReadStatus.Missing => SecretDeleteStatus.Deleted,
            SecretReadStatus.Unavailable => SecretDeleteStatus.Unavailable,
            _ => SecretDeleteStatus.VerifyFailed,
        };
    }

    /// <summary>
    /// The user's real default keychain, resolved through security(1) instead of
    /// guessed from the home directory. Null whenever security(1) does not
    /// report a rooted path.
    /// </summary>
    public static string? DefaultKeychainPath(
        SecurityCli cli, TimeSpan? limit = null)
    {
        var run = cli.Run(
            new[] { "default-keychain" },
            stdin: null,
            limit: limit ?? DefaultReadLimit);

        if (run.Status != SecurityRunStatus.Completed || run.ExitCode != 0)
        {
            return null;
        }

        // The output is trimmed and one pair of surrounding quotes is removed, so indented quoted
        // output such as "/k/login.keychain-db" yields that path; a relative or empty result gives
        // null.
        var candidate = run.Stdout.Trim();
        if (candidate.Length >= 2 && candidate[0] == '"' && candidate[^1] == '"')
        {
            candidate = candidate[1..^1];
        }

        return candidate.Length > 0 && Path.IsPathRooted(candidate)
            ? candidate
            : null;
    }
}
