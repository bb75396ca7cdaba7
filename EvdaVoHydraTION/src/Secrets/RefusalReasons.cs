/*
 * Maps refused vault writes and deletions to one user-facing reason, and runs a confirmed command
 * that copies account secrets from the Keychain into the plaintext secrets file. RefusalReasons is
 * pure: it combines the returned status with the lock probe the caller captured at the time of the
 * call. A keychain Unavailable becomes Locked only when the probe said Locked and no write was
 * issued, so Unavailable with writeIssued true yields Unknown. SecretsExport.Run checks
 * confirmation, a non-null vault and the existing file against the overwrite flag, in that order.
 * It then reads every file-eligible name from the vault, merges the found values into the existing
 * JSON object, and hands the result to WriteAtomically. Each refusal is reported on the error
 * writer as a distinct exit code, and the vault itself is only ever read.
 */
namespace EvdaVo.HydraTION.Secrets;

/// <summary>
/// Translates <see cref="ISecretVault"/> outcomes into the single refusal reason shown to the
/// user, one function per outcome mapping.
/// </summary>
public static class RefusalReasons
{
    /// <summary>A write the vault refused, with the probe result taken when it was submitted.</summary>
    public static RefusalReason FromWrite(
        AccountWriteResult result,
        KeychainLockState? probe,
        bool writeIssued = false) =>
        // A resource refusal is checked before an account change anywhere, so it wins even if
        // one was recorded alongside it.
        result.Status == AccountWriteStatus.LockBusy ||
        result.KeychainStatus == SecretWriteStatus.LockBusy
            ? RefusalReason.Busy
            : result.KeychainStatus == SecretWriteStatus.TooLong
                ? RefusalReason.TooLong
                : result.KeychainStatus == SecretWriteStatus.Unavailable &&
                  probe == KeychainLockState.Locked && !writeIssued
                    ? RefusalReason.Locked
                    : RefusalReason.Unknown;

    /// <summary>A deletion the vault refused, with the probe result taken when it was attempted.</summary>
    public static RefusalReason FromDelete(
        SecretDeleteResult result,
        KeychainLockState? probe) =>
        result.Keychain == SecretDeleteStatus.LockBusy
            ? RefusalReason.Busy
            : result.Keychain == SecretDeleteStatus.Unavailable &&
              probe == KeychainLockState.Locked
                ? RefusalReason.Locked
                : RefusalReason.Unknown;
}

/// <summary>
/// The explicit, user-confirmed path that turns the Keychain back into plaintext
/// <c>data/secrets.json</c> — the only sanctioned route out of the vault.
/// </summary>
/// <remarks>
/// The caller decides whether the Keychain is usable and passes the vault in (or null).
///
/// Deliberately no "remove the copy from the Keychain" mode: an export leaves the vault untouched
/// so it can never lose the only copy of a credential.
/// </remarks>
public static class SecretsExport
{
    /// <summary>Required to proceed. Without it nothing is read and nothing is written.</summary>
    public const string ConfirmFlag = "--confirm-plaintext";

    /// <summary>Permits modifying entries that already exist in the file. Never deletes one.</summary>
    public const string OverwriteFlag = "--overwrite";

    /// <summary>
    /// Run returns one of these codes, and returns Ok only after WriteAtomically has completed and
    /// the summary has been printed.
    /// </summary>
    public const int Ok = 0;
    public const int NotConfirmed = 2;
    /// <summary>The Keychain is unreachable or disabled, so there is nothing trustworthy to export.</summary>
    public const int KeychainUnavailable = 3;
    /// <summary>
    /// Returned when the target exists and OverwriteFlag was not given, before any keychain read
    /// takes place.
    /// </summary>
    public const int FileExists = 4;
    /// <summary>The target already exists as something this tool will not parse — never overwritten.</summary>
    public const int ExistingFileUnreadable = 5;
    /// <summary>
    /// No file-eligible name had a non-empty Found value, so nothing is written, even when the file
    /// exists.
    /// </summary>
    public const int NothingToExport = 6;
    /// <summary>
    /// WriteAtomically threw an IO or access error; the message names only the exception type,
    /// never a secret value.
    /// </summary>
    public const int WriteFailed = 7;

    /// <param name="vault">
    /// The live vault. Null represents an environment with no usable Keychain — another user,
    /// the <c>HYDRATION_KEYCHAIN</c> switch off, or a host without a login keychain.
    /// </param>
    public static int Run(
        ISecretVault? vault,
        string secretsPath,
        bool confirmed,
        bool overwrite,
        TextWriter error)
    {
        if (!confirmed)
        {
            error.WriteLine(
                $"Ta komenda zapisze Twoje klucze z pęku kluczy jako JAWNY tekst w pliku {secretsPath}. " +
                "Każdy, kto ma dostęp do Twojego konta w systemie, odczyta je z tego pliku.");
            error.WriteLine($"Nic nie zostało zrobione. Aby kontynuować, dodaj {ConfirmFlag}.");
            return NotConfirmed;
        }

        // Checked before the file test, so a missing Keychain is reported even when the file
        // exists and overwrite is off.
        if (vault is null)
        {
            error.WriteLine(
                "Pęk kluczy jest niedostępny albo wyłączony w tym środowisku " +
                "(inny użytkownik, wyłącznik HYDRATION_KEYCHAIN albo system bez pęku). Nic nie zostało zrobione.");
            return KeychainUnavailable;
        }

        // With overwrite the file is merged into rather than replaced; without it, any existing
        // file stops the run before a single keychain read.
        if (File.Exists(secretsPath) && !overwrite)
        {
            error.WriteLine(
                $"Plik {secretsPath} już istnieje. Nic nie zostało zrobione. " +
                $"Aby go uzupełnić kluczami z pęku (klucz z pęku zastępuje ten sam klucz w pliku), dodaj {OverwriteFlag}.");
            return FileExists;
        }

        // Known names only, fixed order, no enumeration over the Keychain: the export asks about
        // exactly the keys this application's resolver can ever supply.
        var found = new SortedDictionary<string, string>(StringComparer.Ordinal);
        // AllowsFileFallback filters out keychain-only token names such as SpotifyRefreshToken, so
        // export never copies them into the file.
        foreach (var name in SecretNames.All.Where(SecretNames.AllowsFileFallback))
        {
            var read = vault.Read(name);
            // One Unavailable read aborts the whole export before anything is written, and values
            // already found for earlier names are discarded rather than written as a partial set.
            if (read.Status == SecretReadStatus.Unavailable)
            {
                error.WriteLine(
                    "Pęk kluczy nie odpowiedział (jest zablokowany albo przekroczono limit czasu). " +
                    "Odblokuj go i spróbuj ponownie. Nic nie zostało zapisane.");
                return KeychainUnavailable;
            }

            // Missing entries and Found entries with a null or empty value are skipped, so an
            // empty keychain entry never blanks a value already in the file.
            if (read.Status is SecretReadStatus.Found
                && read.Value is { Length: > 0 } value)
            {
                found[name] = value;
            }
        }

        if (found.Count == 0)
        {
            error.WriteLine("W pęku nie ma żadnych kluczy tej aplikacji. Nic nie zostało zapisane.");
            return NothingToExport;
        }

        // The Keychain wins, so the file's stale copy of the same key is replaced rather than
        // left to shadow it. A file that is not the expected object is refused untouched: inventing
        // an empty one would wipe out keys the vault simply knows nothing about.
        var document = new System.Text.Json.Nodes.JsonObject();
        if (File.Exists(secretsPath))
        {
            try
            {
                // JsonNode.Parse yields null for a literal null document and a non-object node for
                // an array or scalar. Both become InvalidDataException; a file containing [] is
                // refused with ExistingFileUnreadable.
                document = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(secretsPath)) as System.Text.Json.Nodes.JsonObject
                    ?? throw new InvalidDataException("korzeń nie jest obiektem");
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidDataException or IOException or UnauthorizedAccessException)
            {
                error.WriteLine(
                    $"Istniejący plik {secretsPath} jest nieczytelny. Nic nie zostało zmienione — popraw go ręcznie albo przenieś go na bok.");
                return ExistingFileUnreadable;
            }
        }

        // Keys already in the file keep their position and take the keychain value. New keys are
        // appended in ordinal order from the SortedDictionary. Keys that exist only in the file
        // are left as they are.
        foreach (var (name, value) in found)
        {
            document[name] = value;
        }

        try
        {
            // WriteAtomically replaces the file with the whole merged object through a single
            // rename.
            WriteAtomically(secretsPath, document.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            error.WriteLine(
                $"Nie udało się zapisać pliku {secretsPath}: {ex.GetType().Name}. Nic nie zostało zmienione.");
            return WriteFailed;
        }

        // found.Count counts the keychain values written, not the total number of keys in the
        // file.
        error.WriteLine(
            $"Zapisano {found.Count} kluczy jako JAWNY tekst w {secretsPath} " +
            "(plik tylko do odczytu i zapisu przez Ciebie, katalog tylko dla Ciebie). " +
            "Pęk kluczy nie został zmieniony. Tę wersję aplikacji przy następnym starcie przeniesie " +
            "klucze z pliku z powrotem do pęku.");
        return Ok;
    }

    /// <summary>
    /// An all-or-nothing replacement at the final path. A stale temp left by an earlier
    /// interrupted run is cleared first — <see cref="FileMode.Create"/> honours the mode argument
    /// only when it creates, so a leftover would otherwise be re-opened and overwritten while
    /// keeping its old permissions.
    /// </summary>
    private static void WriteAtomically(string path, string json)
    {
        var directory = Path.GetDirectoryName(path)!;
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(directory);
        }
        else
        {
            Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // CreateDirectory applies the mode only when it creates the directory, so the mode is
            // set again to tighten an existing directory to owner-only.
            File.SetUnixFileMode(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        // The temp file sits next to the target, so File.Move is a rename within one directory.
        var temp = path + ".tmp";
        var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
        {
            // The new temp is owner read/write from the moment it exists, before any secret bytes
            // are written to it.
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        // File.Delete does not throw when the temp file is absent, so a first run needs no
        // existence check.
        File.Delete(temp);
        using (var stream = new FileStream(temp, options))
        {
            using (var writer = new StreamWriter(stream, leaveOpen: true))
            {
                writer.Write(json);
            }

            // Flushes the bytes to disk before the rename, so the renamed file already has its
            // content on disk.
            stream.Flush(flushToDisk: true);
        }

        // overwrite: true replaces an existing target in one step, so a reader sees either the old
        // content or the new.
        File.Move(temp, path, overwrite: true);
        if (!OperatingSystem.IsWindows())
        {
            // Sets owner read/write on the final path after the move, whatever mode the replaced
            // file had.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
    }
}
