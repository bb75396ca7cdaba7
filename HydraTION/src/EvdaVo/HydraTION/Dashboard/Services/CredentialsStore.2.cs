using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration.UserSecrets;
using EvdaVo.HydraTION.KnownErrors;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Cosine;
using EvdaVo.HydraTION.Metadata;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>Poświadczenia przechowywane w pliku secrets.json wskazanym przez UserSecretsId.</summary>
/// <remarks>Spotify, Soulseek, Discogs, Beatport, cosine.club oraz cel komunikatu Creator (URL i klucz dostępu). JSON z kluczami w dwukropkowanej notacji konfiguracji. Pusta wartość pola nie kasuje zapisanego hasła.</remarks>
public sealed class CredentialsStore
{
    private const string SpotifyClientIdKey = "Spotify:ClientId";
    private const string SpotifyClientSecretKey = "Spotify:ClientSecret";
    private const string SoulseekUsernameKey = "Soulseek:Username";
    private const string SoulseekPasswordKey = "Soulseek:Password";
    private const string DiscogsTokenKey = "Discogs:Token";
    private const string BeatportUsernameKey = "Beatport:Username";
    private const string BeatportPasswordKey = "Beatport:Password";
    private const string CosineClubApiKeyKey = "CosineClub:ApiKey";
    private const string CreatorMessageUrlKey = "CreatorMessage:Url";
    private const string CreatorMessageAccessKeyKey = "CreatorMessage:AccessKey";

    private readonly string _secretsPath;
    private Dictionary<string, string> _values;

    // Plik nieczytelny i nieodłożony: wartości startują puste, a zapis jest odrzucany, żeby nie nadpisać pliku.
    private bool _saveRefused;

    // Uprawnienia wprost: 0600 pliku i 0700 katalogu.
    public const UnixFileMode SecretsFileMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
    public const UnixFileMode SecretsDirMode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

    // errno: cel istnieje.
    private const int EExist = 17;

    // Flagi przeniesienia bez nadpisania celu: renamex_np (macOS) i renameat2 (Linux).
    private const uint RenameExcl = 0x4;
    private const uint RenameNoReplace = 0x1;
    private const int AtFdCwd = -100;

    [DllImport("libc", EntryPoint = "rename", SetLastError = true)]
    private static extern int Rename(string from, string to);
    [DllImport("libc", EntryPoint = "renamex_np", SetLastError = true)]
    private static extern int RenameExclusive(string from, string to, uint flags);
    [DllImport("libc", EntryPoint = "renameat2", SetLastError = true)]
    private static extern int RenameAt2(int fromDirFd, string from, int toDirFd, string to, uint flags);

    private readonly Lock _lock = new();

    public CredentialsStore(string userSecretsId)
    {
        _secretsPath = PathHelper.GetSecretsPathFromSecretsId(userSecretsId);
        // Permissions are tightened before the first read, so the secrets are not readable by
        // others even if loading fails.
        PermissionsProblem = RestrictPermissions(_secretsPath);
        _values = LoadOrSetAside();
    }

    public KnownErrorException? LoadProblem { get; private set; }

    /// <summary>Błąd domykania uprawnień pliku lub katalogu przy starcie; null gdy się udało.</summary>
    public Exception? PermissionsProblem { get; }

    /// <summary>Domyka uprawnienia secrets.json i jego katalogu — 0600/0700. Odmowa nie przerywa startu: metoda zwraca wyjątek zamiast go rzucić.</summary>
    public static Exception? RestrictPermissions(string secretsPath, bool includeDirectory = true)
    {
        // On Windows nothing is set: UnixFileMode is not supported there, and access comes from
        // the profile folder's ACLs.
        if (OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            var directory = Path.GetDirectoryName(secretsPath)!;
            if (includeDirectory && Directory.Exists(directory))
            {
                File.SetUnixFileMode(directory, SecretsDirMode);
            }

            if (File.Exists(secretsPath))
            {
                File.SetUnixFileMode(secretsPath, SecretsFileMode);
            }

            return null;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException)
        {
            return e;
        }
    }

    /// <summary>Cel zapisu: gdy secrets.json jest dowiązaniem symbolicznym, zapis biegnie do końcowego celu łańcucha dowiązań, żeby nie zastąpić dowiązania zwykłym plikiem.</summary>
    private string WriteTarget() =>
        File.Exists(_secretsPath) && new FileInfo(_secretsPath).ResolveLinkTarget(returnFinalTarget: true) is { } resolved
            ? resolved.FullName
            : _secretsPath;

    /// <summary>Migawka zapisanych poświadczeń downloadera; null gdy komplet nie istnieje.</summary>
    public DownloaderCredentials? Current
    {
        get
        {
            using var _ = _lock.EnterScope();
            var sid = Get(SpotifyClientIdKey);
            var sec = Get(SpotifyClientSecretKey);
            var user = Get(SoulseekUsernameKey);
            var pass = Get(SoulseekPasswordKey);
            // All four values are required; a single empty one gives null, so the downloader does
            // not start with an incomplete set.
            return sid is { Length: > 0 } && sec is { Length: > 0 } && user is { Length: > 0 } && pass is { Length: > 0 }
                ? new DownloaderCredentials(sid, sec, user, pass)
                : null;
        }
    }

    /// <summary>Widok bez ujawniania sekretów.</summary>
    public AccountsView View()
    {
        using var _ = _lock.EnterScope();
        return new AccountsView(
            _secretsPath,
            Get(SpotifyClientIdKey) ?? "",
            !string.IsNullOrEmpty(Get(SpotifyClientSecretKey)),
            Get(SoulseekUsernameKey) ?? "",
            !string.IsNullOrEmpty(Get(SoulseekPasswordKey)),
            !string.IsNullOrEmpty(Get(DiscogsTokenKey)),
            Get(BeatportUsernameKey) ?? "",
            !string.IsNullOrEmpty(Get(BeatportPasswordKey)),
            !string.IsNullOrEmpty(Get(CosineClubApiKeyKey)),
            Current is not null);
    }

    public void Update(string spotifyClientId, string spotifyClientSecret, string soulseekUsername, string soulseekPassword, string? discogsToken = null, string? beatportUsername = null, string? beatportPassword = null, string? cosineClubApiKey = null)
    {
        using var _ = _lock.EnterScope();
        var before = new Dictionary<string, string>(_values, StringComparer.OrdinalIgnoreCase);
        // <c>Set</c> zapisuje wartość tylko wtedy, gdy przychodzi niepusta (pole hasła nie wraca do przeglądarki, więc puste = dotychczasowe).
        Set(SpotifyClientIdKey, spotifyClientId);
        Set(SpotifyClientSecretKey, spotifyClientSecret);
        Set(SoulseekUsernameKey, soulseekUsername);
        Set(SoulseekPasswordKey, soulseekPassword);
        Set(DiscogsTokenKey, discogsToken);
        Set(BeatportUsernameKey, beatportUsername);
        Set(BeatportPasswordKey, beatportPassword);
        Set(CosineClubApiKeyKey, cosineClubApiKey);
        try { Save(); }
        catch { _values = before; throw; }
    }

    /// <summary>
    /// Clearing removes keys regardless of Set's rule, so this is the only way to delete a saved
    /// value; the Creator keys are never removed here.
    /// </summary>
    public void Clear(bool spotify, bool soulseek, bool discogs = false, bool beatport = false, bool cosineClub = false)
    {
        using var _ = _lock.EnterScope();
        if (spotify)
        {
            _values.Remove(SpotifyClientIdKey);
            _values.Remove(SpotifyClientSecretKey);
        }

        if (soulseek)
        {
            _values.Remove(SoulseekUsernameKey);
            _values.Remove(SoulseekPasswordKey);
        }

        if (discogs)
        {
            _values.Remove(DiscogsTokenKey);
        }

        if (beatport)
        {
            _values.Remove(BeatportUsernameKey);
            _values.Remove(BeatportPasswordKey);
        }

        if (cosineClub)
        {
            _values.Remove(CosineClubApiKeyKey);
        }

        Save();
    }

    /// <summary>Login i hasło Beatport; null gdy któregoś brak.</summary>
    public (string Username, string Password)? Beatport
    {
        get
        {
            using var _ = _lock.EnterScope();
            var user = Get(BeatportUsernameKey);
            var pass = Get(BeatportPasswordKey);
            return user is { Length: > 0 } && pass is { Length: > 0 } ? (user, pass) : null;
        }
    }

    /// <summary>Sprawdza poświadczenia Beatport logowaniem i zwraca nazwę konta. Brak loginu lub hasła → wyjątek z opisem.</summary>
    public async Task<string> TestBeatportAsync()
    {
        var (username, password) = Beatport ?? throw new InvalidOperationException("Brak loginu albo hasła Beatport.");
        return await BeatportMetadataProvider.LoginAndGetUsernameAsync(username, password);
    }

    public string? DiscogsToken
    {
        get
        {
            using var _ = _lock.EnterScope();
            return Get(DiscogsTokenKey);
        }
    }

    /// <summary>Sprawdza token Discogs (GET /oauth/identity) i zwraca nazwę konta; wyjątek gdy token nieprawidłowy.</summary>
    public async Task<string> TestDiscogsAsync()
    {
        var token = DiscogsToken ?? throw new InvalidOperationException("Brak tokenu Discogs.");
        using var http = MetadataHttp.CreateClient();
        using var request = new HttpRequestMessage(HttpMethod.Get, "https://api.discogs.com/oauth/identity");
        request.Headers.TryAddWithoutValidation("Authorization", "Discogs token=" + token);
        using var response = await http.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"Discogs odpowiedział {(int)response.StatusCode} — token nieprawidłowy?");
        }

        using var json = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        // A missing or null "username" field gives an empty string, not an exception.
        return json.RootElement.TryGetProperty("username", out var name) ? name.GetString() ?? "" : "";
    }

    /// <summary>Klucz API cosine.club; null gdy brak.</summary>
    public string? CosineClubApiKey
    {
        get
        {
            using var _ = _lock.EnterScope();
            return Get(CosineClubApiKeyKey);
        }
    }

    /// <summary>Cel komunikatu Creator — URL i klucz dostępu; null gdy któregoś brak.</summary>
    public CreatorMessageTarget? CreatorMessageTarget
    {
        get
        {
            using var _ = _lock.EnterScope();
            var url = Get(CreatorMessageUrlKey);
            var key = Get(CreatorMessageAccessKeyKey);
            return url is { Length: > 0 } && key is { Length: > 0 } ? new CreatorMessageTarget(url, key) : null;
        }
    }

    /// <summary>Sprawdza klucz API cosine.club bez zapisywania go.</summary>
    public async Task<string> TestCosineClubAsync()
    {
        var key = CosineClubApiKey ?? throw new InvalidOperationException("Brak klucza API cosine.club.");
        var client = CosineClubClient.Create(key);
        return await client.TestAsync();
    }

    /// <summary>Sprawdza poświadczenia Spotify. Brak klucza (puste pole) → wyjątek z opisem.</summary>
    public async Task TestSpotifyAsync()
    {
        // These reads are done under _lock, like the properties above.
        string? clientId, clientSecret;
        lock (_lock)
        {
            clientId = Get(SpotifyClientIdKey);
            clientSecret = Get(SpotifyClientSecretKey);
        }
        if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(clientSecret))
        {
            throw new InvalidOperationException("Brak Spotify ClientId albo ClientSecret.");
        }

        await SpotifyPlaylistService.CreateAsync(clientId, clientSecret);
    }

    /// <summary>Sprawdza poświadczenia Soulseek logowaniem do usługi. Puste login/hasło → wyjątek z opisem.</summary>
    public async Task TestSoulseekAsync()
    {
        string? user, pass;
        lock (_lock)
        {
            user = Get(SoulseekUsernameKey);
            pass = Get(SoulseekPasswordKey);
        }
        if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass))
        {
            throw new InvalidOperationException("Brak loginu albo hasła Soulseek.");
        }

        // The service exists only for this one login; DisposeAsync in finally closes the
        // connection even when the login fails.
        var service = new SoulseekDownloadService(null, null, null);
        try
        {
            await service.ConnectAsync(user, pass);
        }
        finally
        {
            await service.DisposeAsync();
        }
    }

    // Klucz brakujący w pliku to wartość nieustawiona.
    private string? Get(string key) => _values.TryGetValue(key, out var value) ? value : null;

    // Pusta wartość nie kasuje istniejącej — pole hasła w UI nie wraca do przeglądarki i wysyła się puste, gdy użytkownik go nie zmienia.
    private void Set(string key, string? value)
    {
        // Whitespace-only input also counts as no change, and saved values are trimmed, so spaces
        // pasted by accident do not end up in the password.
        if (!string.IsNullOrWhiteSpace(value))
        {
            _values[key] = value.Trim();
        }
    }

    /// <summary>Odczyt pliku: wartości zagnieżdżonych obiektów JSON trafiają pod klucze z dwukropkami ("Spotify:ClientId").</summary>
    private Dictionary<string, string> Load()
    {
        if (!File.Exists(_secretsPath))
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        // Keys are case-insensitive, like ASP.NET Core configuration, so "spotify:clientid"
        // matches the constants.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var root = JsonNode.Parse(File.ReadAllText(_secretsPath));
        // A file that holds the literal "null" loads as empty; an empty file makes Parse throw and
        // leads to set-aside.
        if (root is null)
        {
            return result;
        }

        if (root is not JsonObject rootObject)
        {
            throw new InvalidDataException("Korzeń pliku z hasłami nie jest obiektem JSON.");
        }

        Flatten(rootObject, "", result);
        return result;
    }

    /// <summary>Wczytanie, które przy nieczytelnym pliku odkłada go obok i startuje bez poświadczeń. Gdy odłożenie się nie uda, <c>LoadProblem</c> niesie diagnostykę, a zapis jest wyłączony.</summary>
    private Dictionary<string, string> LoadOrSetAside()
    {
        try
        {
            return Load();
        }
        catch (Exception e)
        {
            // Only a failed set-aside leaves _saveRefused true; a successful move or a file taken
            // by another process lets Save write a fresh file.
            var aside = SetAside(out var moveError);
            (LoadProblem, _saveRefused) = ClassifyLoadFailure(_secretsPath, e, aside, moveError);
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>HYD-010 gdy plik odłożono (przez ten lub inny proces); HYD-011 z wyłączonym zapisem, gdy pliku nie dało się ani odczytać, ani odłożyć.</summary>
    internal static (KnownErrorException Problem, bool SaveRefused) ClassifyLoadFailure(string secretsPath, Exception loadError, string? aside, Exception? moveError)
    {
        if (aside is not null)
        {
            return (new KnownErrorException("HYD-010", $"Nie udało się odczytać pliku z hasłami {secretsPath} ({loadError.Message}). Plik przeniesiony bez zmian do {aside}, aplikacja startuje bez poświadczeń.", loadError), false);
        }

        // A missing path that is also not a dangling symlink means another process moved the file
        // away between our failed read and our move, so the file still exists and saving stays
        // enabled.
        if (!File.Exists(secretsPath) && new FileInfo(secretsPath).LinkTarget is null)
        {
            return (new KnownErrorException("HYD-010", $"Nie udało się odczytać pliku z hasłami {secretsPath} ({loadError.Message}). W tym samym czasie odłożył go inny proces aplikacji — kopia leży obok jako secrets.json.uszkodzony-*; aplikacja startuje bez poświadczeń.", loadError), false);
        }

        // Saving is refused until restart so that a new Save cannot overwrite a file the user may
        // still be able to recover.
        const string Code = "HYD-011";
        return (new KnownErrorException(Code, $"Nie udało się odczytać pliku z hasłami {secretsPath} ({loadError.Message}) ani go odłożyć ({moveError?.Message}). Zapis haseł z aplikacji jest wyłączony do ponownego uruchomienia, żeby go nie nadpisać.", loadError), true);
    }

    /// <summary>Przenosi nieczytelny plik obok: <c>(...).uszkodzony-&lt;datagodz&gt;</c> z sufiksem przy kolizji. Błąd przeniesienia wraca przez parametr.</summary>
    private string? SetAside(out Exception? error)
    {
        var stamp = DateTime.Now.ToString("yyyy-MM-dd-HHmmss");
        // Up to 100 names per second-stamp: the first has no suffix, then "-2" to "-100"; if every
        // name is taken, an IOException is reported through the out parameter.
        for (var i = 1; i <= 100; i++)
        {
            var target = _secretsPath + ".uszkodzony-" + stamp + (i > 1 ? $"-{i}" : "");
            // Wolny cel = brak pliku, katalogu i dowiązania o tej nazwie.
            if (!File.Exists(target) && !Directory.Exists(target) && new FileInfo(target).LinkTarget is null)
            {
                try
                {
                    if (!TryMoveNoReplace(_secretsPath, target))
                    {
                        // Losing the race for a name to another writer is not an error; the loop
                        // tries the next suffix.
                        continue;
                    }
                }
                catch (Exception e)
                {
                    error = e;
                    return null;
                }

                // Kopia dostaje te same uprawnienia 0600 co plik z hasłami.
                if (new FileInfo(target).LinkTarget is null)
                {
                    RestrictPermissions(target, includeDirectory: false);
                }
                error = null;
                return target;
            }
        }

        error = new IOException("Brak wolnej nazwy dla kopii pliku z hasłami.");
        return null;
    }

    /// <summary>Przeniesienie nazwy bez nadpisania celu. Kolizja → false; inny błąd → wyjątek; na Windows i bez libc → <c>File.Move(overwrite:false)</c>.</summary>
    internal static bool TryMoveNoReplace(string from, string to)
    {
        if (OperatingSystem.IsWindows())
        {
            return ManagedMoveNoReplace(from, to);
        }

        int result;
        try
        {
            result = OperatingSystem.IsMacOS()
                ? RenameExclusive(from, to, RenameExcl)
                : RenameAt2(AtFdCwd, from, AtFdCwd, to, RenameNoReplace);
        }
        catch (EntryPointNotFoundException)
        {
            result = RenameIfAbsent(from, to);
        }
        catch (DllNotFoundException)
        {
            return ManagedMoveNoReplace(from, to);
        }

        // Wariant z flagą odrzucony z innego powodu niż kolizja: sprawdzenie celu i zwykłe rename(2).
        if (result != 0 && Marshal.GetLastPInvokeError() != EExist)
        {
            result = RenameIfAbsent(from, to);
        }

        if (result == 0)
        {
            return true;
        }

        // Only EEXIST means a collision, so the caller tries the next name; every other errno
        // becomes an IOException and stops the set-aside loop.
        if (Marshal.GetLastPInvokeError() == EExist)
        {
            return false;
        }

        throw new IOException("rename: " + Marshal.GetLastPInvokeErrorMessage());
    }

    /// <summary>Przeniesienie nazwy bez nadpisania celu przez <c>File.Move(overwrite:false)</c>; błąd przy istniejącym celu to kolizja.</summary>
    internal static bool ManagedMoveNoReplace(string from, string to)
    {
        try
        {
            File.Move(from, to, overwrite: false);
            return true;
        }
        catch (IOException) when (File.Exists(to) || Directory.Exists(to))
        {
            return false;
        }
    }

    /// <summary>Emulacja przeniesienia bez nadpisania, bez atomowości: sprawdzenie celu, potem rename(2).</summary>
    private static int RenameIfAbsent(string from, string to)
    {
        if (File.Exists(to) || Directory.Exists(to) || new FileInfo(to).LinkTarget is not null)
        {
            Marshal.SetLastPInvokeError(EExist);
            return -1;
        }

        return Rename(from, to);
    }

    /// <summary>Spłaszcza zagnieżdżone obiekty JSON do kluczy z dwukropkami.</summary>
    private static void Flatten(JsonObject obj, string prefix, Dictionary<string, string> into)
    {
        foreach (var (key, node) in obj)
        {
            var path = prefix.Length == 0 ? key! : prefix + ":" + key;
            if (node is JsonObject child)
            {
                Flatten(child, path, into);
                continue;
            }

            // An explicit JSON null is treated like a missing key.
            if (node is null)
            {
                continue;
            }

            into[path] = node.GetValue<string>();
        }
    }

    private void Save()
    {
        if (_saveRefused)
        {
            throw new KnownErrorException("HYD-011", "Zapis haseł wyłączony: plik " + _secretsPath + " jest nieczytelny i nie udało się go odłożyć.");
        }

        var target = WriteTarget();
        var dir = Path.GetDirectoryName(target)!;
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(dir);
        }
        else
        {
            // Utworzenie katalogu od razu z uprawnieniami 0700.
            Directory.CreateDirectory(dir, SecretsDirMode);
        }

        var root = new JsonObject();
        // Keys are written flat with colons (for example "Spotify:ClientId") in sorted order, so
        // the file stays the same for the same set of values; Load accepts both flat and nested
        // forms.
        foreach (var (key, value) in _values.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
        {
            root[key] = value;
        }

        var json = root.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        // Plik tymczasowy w katalogu celu, potem podmiana przeniesieniem; uprawnienia 0600 od utworzenia pliku.
        var tempPath = target + ".tmp";
        var tempStream = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
        {
            tempStream.UnixCreateMode = SecretsFileMode;
        }

        // A leftover .tmp from an interrupted save is removed, so UnixCreateMode applies; the mode
        // takes effect only when the file is created, not when an existing file is opened.
        File.Delete(tempPath);
        using (var stream = new FileStream(tempPath, tempStream))
        {
            using (var writer = new StreamWriter(stream, leaveOpen: true))
            {
                writer.Write(json);
            }

            // Dane trafiają na dysk przed podmianą pliku.
            stream.Flush(flushToDisk: true);
        }

        // The rename in the same directory replaces the file in one step, so readers see either
        // the old JSON or the new one, never half of it.
        File.Move(tempPath, target, overwrite: true);
        // The directory is tightened only when the path was not redirected through a symlink, so
        // the permissions of a directory chosen by the link stay as they are.
        RestrictPermissions(target, includeDirectory: target == _secretsPath);
    }
}
