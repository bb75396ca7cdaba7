/*
 * Holds service logins in memory as flat "Section:Name" keys, loaded from a JSON secrets file and,
 * when a vault is given, overlaid with keychain values during construction. Reads go through Get
 * under a shared lock, and the properties build per-service pairs that are null unless both halves
 * are present. Writes take one of two routes: with a vault, each value goes through
 * AccountSecretFlow to the keychain and then to the in-memory map; without one, the whole map is
 * written to the file through a temp-file swap. A file that cannot be parsed is moved aside under
 * a fresh name with a no-replace rename, and if even that fails, every save is refused for the
 * life of the process. The Test methods read the stored values and log in to each service without
 * storing anything.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.UserSecrets;
using EvdaVo.HydraTION.Cosine;
using EvdaVo.HydraTION.KnownErrors;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Metadata;
using EvdaVo.HydraTION.Secrets;
using EvdaVo.HydraTION.Services;
using EvdaVo.HydraTION.I18n;
using SpotifyAPI.Web.Http;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>
/// Service credentials kept outside the app: the per-user secrets file from User Secrets,
/// optionally backed by the OS keychain. The dashboard reads and writes that same file directly.
/// </summary>
public sealed partial class CredentialsStore
{
    /// <summary>
    /// Keys use the colon-joined path that Flatten builds from nested JSON, so "Spotify:ClientId"
    /// matches {"Spotify":{"ClientId":...}} in the file; lookups in _values ignore case.
    /// </summary>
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

    /// <summary>
    /// Path of the secrets file as given; it may be a link, in which case saves go to the link's
    /// resolved target (see WriteTarget).
    /// </summary>
    private readonly string _secretsPath;
    /// <summary>
    /// Guards _values and _keychainKeys across threads; View re-enters it through Current, which
    /// System.Threading.Lock allows on the same thread.
    /// </summary>
    private readonly Lock _lock = new();
    /// <summary>
    /// Case-insensitive map of every known secret; only the constructor assigns it, and Update,
    /// Clear, the overlay and migration change it in place.
    /// </summary>
    private Dictionary<string, string> _values;

    /// <summary>
    /// Per-key origin from the startup overlay; it stays empty when no vault was given, and
    /// KeychainStartupLine relies on that to print nothing.
    /// </summary>
    public IReadOnlyDictionary<string, SecretSource> Sources { get; private set; } = new Dictionary<string, SecretSource>();

    private readonly ISecretVault? _vault;
    /// <summary>
    /// Keychain setup time already spent by the host before construction; the overlay adds its own
    /// time to it.
    /// </summary>
    private readonly TimeSpan _vaultSetupSpent;
    /// <summary>
    /// Present exactly when a vault was given; its presence selects the keychain route in Update
    /// and Clear.
    /// </summary>
    private readonly AccountSecretFlow? _flow;
    /// <summary>
    /// Names whose current value lives in the keychain; Save leaves these out of the file.
    /// </summary>
    private readonly HashSet<string> _keychainKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set when the file could neither be read nor moved aside; it blocks the overlay, migration
    /// and every write, so the unreadable file is never replaced.
    /// </summary>
    private bool _saveRefused;

    /// <summary>
    /// Owner read and write only; WriteFile applies it to the temp file when creating it.
    /// </summary>
    public const UnixFileMode SecretsFileMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;

    public const UnixFileMode SecretsDirMode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

    /// <summary>
    /// The errno value EEXIST, which the no-replace renames report when the target name is taken;
    /// RenameIfAbsent sets it by hand with the same meaning.
    /// </summary>
    private const int EExist = 17;
    private const uint RenameExcl = 4;     // macOS renamex_np, Darwin <sys/stdio.h>
    private const uint RenameNoReplace = 1;     // Linux renameat2, linux/fs.h
    private const int AtFdCwd = -100;      // <fcntl.h>

    /// <summary>
    /// Plain rename, used only by RenameIfAbsent after that method has found the target free.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int rename(string from, string to);

    /// <summary>
    /// Native no-replace renames; because SetLastError is true, their errno is read back with
    /// Marshal.GetLastPInvokeError.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int renamex_np(string from, string to, uint flags);

    [DllImport("libc", SetLastError = true)]
    private static extern int renameat2(int fromDirFd, string from, int toDirFd, string to, uint flags);

    /// <summary>
    /// Resolves the path from the User Secrets id the same way the configuration provider does, so
    /// the store and configuration use one file.
    /// </summary>
    public CredentialsStore(string userSecretsId, ISecretVault? vault = null, TimeSpan vaultSetupSpent = default)
        : this(PathHelper.GetSecretsPathFromSecretsId(userSecretsId), vault, byPath: true, vaultSetupSpent)
    {
    }

    /// <summary>
    /// Builds a store on an explicit file path instead of a User Secrets id.
    /// </summary>
    internal static CredentialsStore ForPath(string secretsPath, ISecretVault? vault, TimeSpan vaultSetupSpent = default)
        => new(secretsPath, vault, byPath: true, vaultSetupSpent);

    private CredentialsStore(string secretsPath, ISecretVault? vault, bool byPath, TimeSpan vaultSetupSpent)
    {
        _secretsPath = secretsPath;
        _vaultSetupSpent = vaultSetupSpent;
        _vault = vault;
        if (vault is not null)
        {
            // The flow coordinates file access across processes with a lock file next to the
            // secrets file, and reaches the file through FileAdapter, so its reads and writes use
            // this store's Load and WriteFile.
            _flow = new AccountSecretFlow(vault, new FileAdapter(this),
                Path.Combine(Path.GetDirectoryName(secretsPath)!, "secrets-file.lock"));
        }
        // Permissions are tightened before the file is read; a failure is stored, not thrown, so
        // construction continues.
        PermissionsProblem = RestrictPermissions(_secretsPath);
        // Must run before the overlay: a failed load leaves _values empty and may set
        // _saveRefused, which the next line checks.
        _values = LoadOrSetAside();
        // The keychain fills in over the file values, unless the file could not be read.
        if (_vault is not null && !_saveRefused) OverlayFromVault();
    }

    // HYD-109: the keychain startup cost and state, for the startup log.
    public long KeychainStartupMs { get; private set; }
    public bool KeychainUnavailableAtStart { get; private set; }
    /// <summary>
    /// Null when Sources is empty, which means no overlay ran; otherwise one log line with the
    /// timing and probe state, plus a notice when the keychain was unavailable.
    /// </summary>
    public string? KeychainStartupLine() => Sources.Count == 0
        ? null
        : $"Pęk kluczy: {KeychainStartupMs} ms, sonda={KeychainProbeAtStart}" +
          (KeychainUnavailableAtStart ? ", NIEDOSTĘPNY (zablokowany albo bez odpowiedzi) — klucze z pęku pominięte" : "");

    /// HYD-171: usługi, których wartości miały pochodzić z pęku kluczy niedostępnego przy starcie.
    private IReadOnlyList<string> KeychainAffectedServices()
    {
        // A key counts as lost only when the overlay marked its source as KeychainUnavailable and
        // no value ended up in memory.
        bool Lost(string name) => Sources.TryGetValue(name, out var src) && src == SecretSource.Unavailable && string.IsNullOrEmpty(Get(name));
        // When the keychain was reachable at start, no key can be lost, so the list is empty.
        if (!KeychainUnavailableAtStart) return Array.Empty<string>();
        var svcs = new List<string>();
        // A two-part login is reported once if either half is lost; a lost client secret with a
        // present client id still yields "spotify".
        if (Lost(SpotifyClientIdKey) || Lost(SpotifyClientSecretKey)) svcs.Add("spotify");
        if (Lost(SoulseekUsernameKey) || Lost(SoulseekPasswordKey)) svcs.Add("soulseek");
        if (Lost(DiscogsTokenKey)) svcs.Add("discogs");
        if (Lost(BeatportUsernameKey) || Lost(BeatportPasswordKey)) svcs.Add("beatport");
        if (Lost(CosineClubApiKeyKey)) svcs.Add("cosine");
        return svcs;
    }

    /// HYD-124: ostatni stan pęku kluczy widziany w tym procesie.
    private KeychainLockState? ProbeNow() => (_vault as SecretVault)?.LastProbe;

    // HYD-61 / HYD-100: resolves the file values against the keychain and times the whole
    // keychain setup, including the time already spent before this store was built.
    private void OverlayFromVault()
    {
        var sw = Stopwatch.StartNew();
        // The copy handed to Resolve uses ordinal keys, while the live _values keeps its
        // case-insensitive comparer.
        var fileOnly = _values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        var r = StartupSecretOverlay.Resolve(fileOnly, _vault!, null, _vaultSetupSpent);
        Sources = r.Sources;
        // Example: 40 ms spent before construction plus 15 ms here gives a KeychainStartupMs of
        // 55.
        var spentTotal = _vaultSetupSpent + sw.Elapsed;
        KeychainStartupMs = (long)spentTotal.TotalMilliseconds;
        KeychainUnavailableAtStart = r.KeychainUnavailable;
        // Resolved values overwrite file values in place; a key the resolver returns nothing for
        // keeps its file value.
        foreach (var (name, value) in r.Values)
        {
            _values[name] = value;
            // Only keys that came from the keychain are tracked, so Save keeps them out of the
            // file.
            if (r.Sources[name] == SecretSource.Keychain) _keychainKeys.Add(name);
        }
    }

    /// HYD-116: moves the file rows left after the startup overlay into the keychain.
    /// Called by the host after startup, outside the constructor.
    public AccountSecretFlow.MigrationResult? MigrateInBackground()
    {
        // Returns null without attempting anything when there is no vault, saving is refused, or
        // the keychain did not answer at start.
        if (_flow is null || _saveRefused || KeychainUnavailableAtStart) return null;
        // Runs outside the store lock, so reads are not blocked while the keychain works; only
        // recording the moved names takes the lock.
        var result = _flow.Migrate();
        using (_lock.EnterScope())
        {
            foreach (var name in result.Moved) _keychainKeys.Add(name);
        }
        return result;
    }

    /// Problem opening/creating the secrets file (path inaccessible, malformed content);
    /// the host surfaces it.
    public KnownErrorException? LoadProblem { get; private set; }

    /// The file access cannot be restricted to the owner - the hosts bring the
    /// owner-only warning to the user.
    public Exception? PermissionsProblem { get; }

    /// <summary>
    /// Returns the exception instead of throwing it; null means success, or Windows, where no mode
    /// is set.
    /// </summary>
    public static Exception? RestrictPermissions(string secretsPath, bool includeDirectory = true)
    {
        if (OperatingSystem.IsWindows()) return null;
        try
        {
            var dir = Path.GetDirectoryName(secretsPath)!;
            // Owner-only access: 0700 for the directory, 0600 for the file.
            if (includeDirectory && Directory.Exists(dir))
                File.SetUnixFileMode(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            if (File.Exists(secretsPath))
                File.SetUnixFileMode(secretsPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            return null;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException) { return ex; }
    }

    /// <summary>Where a save goes: the file itself unless it exists as a LINK - then the
    /// target, which the matching read sees.</summary>
    private string WriteTarget()
    {
        // ResolveLinkTarget(true) follows the whole chain of links to the final file and returns
        // null for a regular file, so the plain path is used then. Writing to the target keeps the
        // link, because moving the temp file onto the link path would replace the link itself.
        if (File.Exists(_secretsPath)
            && new FileInfo(_secretsPath).ResolveLinkTarget(true) is { } target) return target.FullName;
        return _secretsPath;
    }

    /// <summary>
    /// The complete downloader login: null unless all four Spotify and Soulseek values are
    /// non-empty.
    /// </summary>
    public DownloaderCredentials? Current
    {
        get
        {
            using (_lock.EnterScope())
            {
                var spotifyId = Get(SpotifyClientIdKey);
                var spotifySecret = Get(SpotifyClientSecretKey);
                var soulseekUser = Get(SoulseekUsernameKey);
                var soulseekPass = Get(SoulseekPasswordKey);
                if (string.IsNullOrEmpty(spotifyId) || string.IsNullOrEmpty(spotifySecret)
                    || string.IsNullOrEmpty(soulseekUser) || string.IsNullOrEmpty(soulseekPass))
                    return null;
                return new DownloaderCredentials(spotifyId, spotifySecret, soulseekUser, soulseekPass);
            }
        }
    }

    /// <summary>For the downloader composition root only. Partial set allowed (Soulseek
    /// configured, Spotify not - the Current above returns null then); the composition root
    /// checks the rest itself.</summary>
    public DownloaderCredentials? ForEngine
    {
        get
        {
            using (_lock.EnterScope())
            {
                var user = Get(SoulseekUsernameKey);
                var pass = Get(SoulseekPasswordKey);
                if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass)) return null;
                // Missing Spotify values become empty strings, so a Soulseek-only setup still
                // yields credentials here, while Current returns null.
                return new DownloaderCredentials(Get(SpotifyClientIdKey) ?? "", Get(SpotifyClientSecretKey) ?? "", user, pass);
            }
        }
    }

    /// <summary>
    /// Null unless both halves are non-empty; SoulseekCredentials and Beatport follow the same
    /// rule.
    /// </summary>
    public (string Id, string Secret)? SpotifyCredentials
    {
        get
        {
            using var _ = _lock.EnterScope();
            var id = Get(SpotifyClientIdKey); var secret = Get(SpotifyClientSecretKey);
            return string.IsNullOrEmpty(id) || string.IsNullOrEmpty(secret) ? null : (id, secret);
        }
    }

    public (string User, string Pass)? SoulseekCredentials
    {
        get
        {
            using var _ = _lock.EnterScope();
            var user = Get(SoulseekUsernameKey); var pass = Get(SoulseekPasswordKey);
            return string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass) ? null : (user, pass);
        }
    }

    /// <summary>Account status: names and whether each secret is set, never the secret itself.</summary>
    public AccountsView View()
    {
        using (_lock.EnterScope())
        {
            // Secrets appear only as set or unset flags; user names and the client id are returned
            // as text, or as empty strings when missing.
            return new AccountsView(
                _secretsPath,
                Get(SpotifyClientIdKey) ?? "", !string.IsNullOrEmpty(Get(SpotifyClientSecretKey)),
                Get(SoulseekUsernameKey) ?? "", !string.IsNullOrEmpty(Get(SoulseekPasswordKey)),
                !string.IsNullOrEmpty(Get(DiscogsTokenKey)),
                Get(BeatportUsernameKey) ?? "", !string.IsNullOrEmpty(Get(BeatportPasswordKey)),
                !string.IsNullOrEmpty(Get(CosineClubApiKeyKey)),
                Current is not null,
                KeychainUnavailableAtStart,
                KeychainUnavailableAtStart && KeychainProbeAtStart == "Locked",
                KeychainAffectedServices());
        }
    }

    /// <summary>Only the provided (non-blank) fields are updated, trimmed; without a keychain
    /// the secrets file is saved as one whole.</summary>
    /// <exception cref="SecretStoreRefusedException">HYD-143: the keychain refused a value
    /// or the single-writer lock was busy; values written before it stay written.</exception>
    public void Update(string spotifyClientId, string spotifyClientSecret, string soulseekUsername, string soulseekPassword,
        string? discogsToken = null, string? beatportUsername = null, string? beatportPassword = null, string? cosineClubApiKey = null)
    {
        using (_lock.EnterScope())
        {
            // The keychain route is taken whenever a vault was given; the file route below is used
            // only without one.
            if (_flow is not null)
            {
                // HYD-149: the file could not be read nor set aside - no saves.
                if (_saveRefused)
                    throw new KnownErrorException("HYD-011",
                        "Zapis haseł wyłączony: plik " + _secretsPath + " jest nieczytelny i nie udało się go odłożyć.");
                // HYD-116: each value goes to the keychain at once; a refusal stops the update.
                foreach (var (name, candidate) in new (string, string?)[]
                {
                    (SpotifyClientIdKey, spotifyClientId), (SpotifyClientSecretKey, spotifyClientSecret),
                    (SoulseekUsernameKey, soulseekUsername), (SoulseekPasswordKey, soulseekPassword),
                    (DiscogsTokenKey, discogsToken),
                    (BeatportUsernameKey, beatportUsername), (BeatportPasswordKey, beatportPassword),
                    (CosineClubApiKeyKey, cosineClubApiKey) })
                {
                    // Null or blank fields are skipped, so an empty string never clears a stored
                    // value; Clear is the way to remove one.
                    if (string.IsNullOrWhiteSpace(candidate)) continue;
                    var value = candidate.Trim();
                    // Each value is written before the next one is tried. On a refusal, the
                    // exception carries the last keychain probe and whether a write was issued,
                    // and values already written stay in both the keychain and memory.
                    var write = _flow.Write(name, value);
                    if (write.Status != AccountWriteStatus.Ok)
                        throw new SecretStoreRefusedException(name, write)
                        {
                            Probe = ProbeNow(),
                            WriteIssued = (_vault as SecretVault)?.LastWriteIssued ?? false,
                        };
                    // Memory changes only after the keychain accepted the value, so the view never
                    // shows a value the keychain refused.
                    _values[name] = value;
                    _keychainKeys.Add(name);
                }
                // Returning here means the keychain route never rewrites the whole file.
                return;
            }
            // Set ignores blanks and trims the rest; Save then writes the complete map at once.
            var before = new Dictionary<string, string>(_values, StringComparer.OrdinalIgnoreCase);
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
    }

    /// <summary>Removes stored credentials per account; pairs (Spotify, Soulseek, Beatport)
    /// are cleared together.</summary>
    /// <exception cref="SecretStoreRefusedException">HYD-143: a keychain delete refusal or a busy
    /// lock. The in-memory view up to the failed row has already lost the cleared values.</exception>
    public void Clear(bool spotify, bool soulseek, bool discogs = false, bool beatport = false, bool cosineClub = false)
    {
        using (_lock.EnterScope())
        {
            var names = new List<string>();
            if (spotify) names.AddRange([SpotifyClientIdKey, SpotifyClientSecretKey]);
            if (soulseek) names.AddRange([SoulseekUsernameKey, SoulseekPasswordKey]);
            if (discogs) names.Add(DiscogsTokenKey);
            if (beatport) names.AddRange([BeatportUsernameKey, BeatportPasswordKey]);
            if (cosineClub) names.Add(CosineClubApiKeyKey);
            // When nothing is selected, no keychain or file work is done.
            if (names.Count == 0) return;
            if (_flow is not null)
            {
                var cleared = _flow.Clear(names);
                foreach (var name in names)
                {
                    // Memory is cleared in name order up to the name the flow failed on: names
                    // before it are gone, and it and later names remain. With a busy lock, the
                    // first iteration breaks and nothing is removed. Example: clearing Spotify and
                    // Soulseek, where deleting Soulseek:Username fails, removes both Spotify keys
                    // and keeps both Soulseek keys.
                    if (!cleared.Ok && name == cleared.FailedName) break;
                    if (cleared.LockBusy) break;
                    _values.Remove(name);
                    _keychainKeys.Remove(name);
                }
                // A busy lock has no single failed name, so the first requested name is reported.
                if (cleared.LockBusy) throw new SecretStoreRefusedException(names[0], new SecretDeleteResult(SecretDeleteStatus.LockBusy, false)) { Probe = ProbeNow() };
                if (!cleared.Ok) throw new SecretStoreRefusedException(cleared.FailedName, cleared.Delete!.Value) { Probe = ProbeNow() };
                return;
            }
            // Without a vault, the keys are dropped from memory and the remaining map is saved
            // whole.
            foreach (var name in names) { _values.Remove(name); _keychainKeys.Remove(name); }
            Save();
        }
    }

    public (string User, string Pass)? Beatport
    {
        get
        {
            using var _ = _lock.EnterScope();
            var user = Get(BeatportUsernameKey); var pass = Get(BeatportPasswordKey);
            return string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass) ? null : (user, pass);
        }
    }

    /// <summary>Logs in to check the stored account, nothing is stored.</summary>
    public async Task<string?> TestBeatportAsync(string? baseAddress = null)
    {
        // Throws a not-configured error when either Beatport value is missing; otherwise only the
        // login is tried, and the user name it returns is passed back.
        var p = Beatport ?? throw DomainError.Of<ServiceNotConfiguredException>(m => new ServiceNotConfiguredException(m), "msg.err.beatport_not_configured");
        return await BeatportMetadataProvider.LoginAndGetUsernameAsync(p.User, p.Pass, CancellationToken.None, baseAddress);
    }

    /// <summary>The Discogs personal access token.</summary>
    public string? DiscogsToken { get { using (_lock.EnterScope()) return Get(DiscogsTokenKey); } }

    /// <summary>The Discogs name the token's account answers with
    /// (<c>GET /oauth/identity</c>) - empty when the account has no name.</summary>
    public async Task<string?> TestDiscogsAsync(string? baseAddress = null)
    {
        var token = DiscogsToken ?? throw DomainError.Of<ServiceNotConfiguredException>(m => new ServiceNotConfiguredException(m), "msg.err.discogs_not_configured");
        using var http = MetadataHttp.CreateClient();
        using var request = new HttpRequestMessage(HttpMethod.Get, (baseAddress ?? "https://api.discogs.com").TrimEnd('/') + "/oauth/identity");
        // TryAddWithoutValidation sends the "Discogs token=" value as written, without parsing it
        // as a standard authorization scheme.
        request.Headers.TryAddWithoutValidation("Authorization", "Discogs token=" + token);
        using var response = await http.SendAsync(request);
        // Any non-success status becomes an error carrying the numeric status, for example 401.
        if (!response.IsSuccessStatusCode)
            throw DomainError.Of<InvalidOperationException>(m => new InvalidOperationException(m), "msg.err.discogs_token_rejected", ("status", (object)(int)response.StatusCode));
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        // A missing username property and a JSON null both give an empty string, not null.
        return doc.RootElement.TryGetProperty("username", out var name) ? name.GetString() ?? "" : "";
    }

    /// <summary>The Cosine Club API key.</summary>
    public string? CosineClubApiKey { get { using (_lock.EnterScope()) return Get(CosineClubApiKeyKey); } }

    /// <summary>
    /// Null unless both the URL and the access key are non-empty.
    /// </summary>
    public CreatorMessageTarget? CreatorMessageTarget
    {
        get
        {
            using (_lock.EnterScope())
            {
                var url = Get(CreatorMessageUrlKey);
                var key = Get(CreatorMessageAccessKeyKey);
                return string.IsNullOrEmpty(url) || string.IsNullOrEmpty(key)
                    ? null : new CreatorMessageTarget(url, key);
            }
        }
    }

    public async Task<string?> TestCosineClubAsync(string? baseAddress = null)
    {
        var key = CosineClubApiKey ?? throw DomainError.Of<ServiceNotConfiguredException>(m => new ServiceNotConfiguredException(m), "msg.err.cosine_not_configured");
        // Builds a fresh client from the key and returns whatever its test returns.
        return await CosineClubClient.Create(key, baseAddress).TestAsync(CancellationToken.None);
    }

    /// HYD-142: the playlist named for the settings test, or none.
    public static string? ResolveSpotifyTestPlaylist(string? configured)
        => string.IsNullOrWhiteSpace(configured) ? null : configured.Trim();

    /// <summary>Connection test: logs in with the stored client credentials and, when a test
    /// playlist is configured, reads its name and first page. A playlist step failure is
    /// returned as a value, not thrown.</summary>
    public async Task<SpotifyTestResult> TestSpotifyAsync(SpotifyDiagnostics? diag = null, string? configuredPlaylistId = null,
        CancellationToken ct = default, IHTTPClient? httpClient = null)
    {
        // Any exception from setting up the service propagates; only a SpotifyStepException from
        // the playlist steps is turned into a result.
        string? id, secret;
        using (_lock.EnterScope())
        {
            id = Get(SpotifyClientIdKey);
            secret = Get(SpotifyClientSecretKey);
        }
        if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(secret))
            throw DomainError.Of<ServiceNotConfiguredException>(m => new ServiceNotConfiguredException(m), "msg.err.spotify_not_configured");
        // A blank configured id means no playlist step; otherwise the id is trimmed, so "  abc "
        // becomes "abc".
        var playlistId = ResolveSpotifyTestPlaylist(configuredPlaylistId);
        diag?.LogCredentials("store", id, secret);
        diag?.Log(playlistId is null
            ? "test_connection playlist=skipped reason=no_test_playlist_configured"
            : $"test_connection playlist_id={playlistId}");
        // Any exception from creating the service is not caught here and reaches the caller.
        var playlist = await SpotifyPlaylistService.CreateAsync(id, secret, ct, diag, httpClient);
        // Without a test playlist, success is returned with the last flag false, which marks that
        // no playlist step ran.
        if (playlistId is null) return new SpotifyTestResult(true, null, null, false);
        try
        {
            var name = await playlist.GetPlaylistNameAsync(playlistId, ct);
            // The first page is read only to confirm access; its content is discarded.
            await playlist.GetFirstItemsPageAsync(playlistId, ct);
            diag?.Log($"test_connection result=ok playlist_id={playlistId}");
            return new SpotifyTestResult(true, null, name, true);
        }
        catch (SpotifyStepException step)
        {
            // The HTTP status prints as "-" when the failing step had none.
            diag?.Log($"test_connection result=playlist_failed step={SpotifyDiagnostics.Step(step.Step)} http_status={step.HttpStatus?.ToString() ?? "-"}");
            return new SpotifyTestResult(false, step, null, true);
        }
    }

    /// <summary>Connection test: logs in to Soulseek once with the stored account and
    /// disconnects, nothing else.</summary>
    public async Task TestSoulseekAsync()
    {
        // Missing values become empty strings, so absence and emptiness fail the same check.
        string username, password;
        using (_lock.EnterScope())
        {
            username = Get(SoulseekUsernameKey) ?? "";
            password = Get(SoulseekPasswordKey) ?? "";
        }
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            throw DomainError.Of<ServiceNotConfiguredException>(m => new ServiceNotConfiguredException(m), "msg.err.soulseek_not_configured");
        // The service is disposed asynchronously when the method ends, which follows the single
        // login.
        await using var service = new SoulseekDownloadService();
        await service.ConnectAsync(username, password);
    }

    /// <summary>
    /// Null for a key that was never loaded or has been removed; an empty value from the file comes
    /// back as "", which callers treat as unset through IsNullOrEmpty.
    /// </summary>
    private string? Get(string key) => _values.TryGetValue(key, out var value) ? value : null;

    /// <summary>Every secret value the store holds, for a launched process's log
    /// redaction list.</summary>
    public IReadOnlyList<string> SecretValues()
    {
        // Collects the eight login values in a fixed order and drops absent and empty ones; with
        // only Soulseek set, the list holds its user name and password.
        using (_lock.EnterScope())
            return new[] { SpotifyClientIdKey, SpotifyClientSecretKey, SoulseekUsernameKey, SoulseekPasswordKey, DiscogsTokenKey, BeatportUsernameKey, BeatportPasswordKey, CosineClubApiKeyKey }
                .Select(Get).Where(v => !string.IsNullOrEmpty(v)).Select(v => v!).ToList();
    }

    private void Set(string key, string? value)
    {
        // Blank input leaves the old value in place; other input is trimmed, so " key " is stored
        // as "key".
        if (!string.IsNullOrWhiteSpace(value)) _values[key] = value.Trim();
    }

    private Dictionary<string, string> Load()
    {
        // A missing file is not an error: the store starts empty.
        if (!File.Exists(_secretsPath))
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Read and parse errors are thrown to LoadOrSetAside. A file holding only the literal null
        // gives an empty map; an array or bare value at the root is rejected below.
        var node = JsonNode.Parse(File.ReadAllText(_secretsPath));
        if (node is null)
            return values;
        if (node is JsonObject root)
            Flatten(root, "", values);
        else
            throw new InvalidDataException("Korzeń pliku z hasłami nie jest obiektem JSON.");
        return values;
    }

    /// <summary>HYD-137: an unreadable file is set aside and the store starts empty; if it
    /// cannot be set aside, saving is refused so the file is never overwritten.</summary>
    private Dictionary<string, string> LoadOrSetAside()
    {
        // Any exception from Load, including a bad leaf found by Flatten, leads to the set-aside
        // attempt.
        try { return Load(); }
        catch (Exception ex)
        {
            var aside = SetAside(out var moveError);
            var (problem, refused) = ClassifyLoadFailure(_secretsPath, ex, aside, moveError);
            LoadProblem = problem;
            _saveRefused = refused;
            // The store starts empty whatever the outcome; only the refused flag decides whether
            // later saves may run.
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    // HYD-039: the load failure's three outcomes; the flag says whether saving is refused.
    internal static (KnownErrorException Problem, bool SaveRefused) ClassifyLoadFailure(string secretsPath, Exception loadError, string? aside, Exception? moveError)
    {
        // The file was moved aside: the copy's path is reported and saving stays allowed, because
        // a new file cannot overwrite the old content.
        if (aside is not null)
            return (new KnownErrorException("HYD-010", $"Nie udało się odczytać pliku z hasłami {secretsPath} ({loadError.Message}). Plik przeniesiony bez zmian do {aside}, aplikacja startuje bez poświadczeń.", loadError), false);
        // The file is gone: another process of the app set it aside in the meantime.
        if (!File.Exists(secretsPath) && new FileInfo(secretsPath).LinkTarget is null)
            return (new KnownErrorException("HYD-010", $"Nie udało się odczytać pliku z hasłami {secretsPath} ({loadError.Message}). W tym samym czasie odłożył go inny proces aplikacji — kopia leży obok jako secrets.json.uszkodzony-*; aplikacja startuje bez poświadczeń.", loadError), false);
        // Otherwise the unreadable file still sits at its path: saving is refused, and both the
        // read error and the move error are reported.
        var code = "HYD-011";
        return (new KnownErrorException(
            code,
            $"Nie udało się odczytać pliku z hasłami {secretsPath} ({loadError.Message}) ani go odłożyć ({moveError?.Message}). Zapis haseł z aplikacji jest wyłączony do ponownego uruchomienia, żeby go nie nadpisać.",
            loadError), true);
    }

    /// <summary>An unreadable file is set aside (<c>secrets.json.uszkodzony-&lt;timestamp&gt;</c>,
    /// with a counter when the name is taken) instead of being rewritten.</summary>
    private string? SetAside(out Exception? error)
    {
        // Local time to the second; two set-asides within the same second get distinct names
        // through the counter.
        var stamp = DateTime.Now.ToString("yyyy-MM-dd-HHmmss");
        // Up to 100 names are tried: the first has no suffix, the second ends in "-2", and so on
        // to "-100". If all are taken, an IOException is returned through error.
        for (var n = 1; n <= 100; n++)
        {
            var candidate = _secretsPath + ".uszkodzony-" + stamp + (n > 1 ? $"-{n}" : "");
            // HYD-161: a dangling link at the candidate counts as taken too.
            if (File.Exists(candidate) || Directory.Exists(candidate) || new FileInfo(candidate).LinkTarget is not null) continue;
            try
            {
                // False means the name was claimed between the check and the move; any other
                // failure ends the search with that error.
                if (!TryMoveNoReplace(_secretsPath, candidate))
                    continue; // the name was taken after the check above - try the next one
            }
            catch (Exception ex)
            {
                error = ex;
                return null;
            }
            // Only a regular file is tightened, so the mode change is never applied through a
            // link; the directory is left as it is.
            if (new FileInfo(candidate).LinkTarget is null) RestrictPermissions(candidate, includeDirectory: false);
            error = null;
            return candidate;
        }
        error = new IOException("Brak wolnej nazwy dla kopii pliku z hasłami.");
        return null;
    }

    /// <summary>Moves without replacing an existing target: false on a taken name, everything
    /// else propagates. macOS renamex_np and Linux renameat2 expose rename-no-replace; on
    /// Windows the managed move with overwrite:false is used.</summary>
    internal static bool TryMoveNoReplace(string from, string to)
    {
        // Windows uses the managed move, which refuses to overwrite.
        if (OperatingSystem.IsWindows()) return ManagedMoveNoReplace(from, to);
        int rc;
        try
        {
            // macOS gets renamex_np with its exclusive flag; every other non-Windows system gets
            // renameat2, with both paths relative to the current directory.
            rc = OperatingSystem.IsMacOS()
                ? renamex_np(from, to, RenameExcl)
                : renameat2(AtFdCwd, from, AtFdCwd, to, RenameNoReplace);
        }
        catch (EntryPointNotFoundException) { rc = RenameIfAbsent(from, to); }   // glibc < 2.28: no renameat2 entry
        catch (DllNotFoundException) { return ManagedMoveNoReplace(from, to); }  // no libc on the host
        // Any failure other than a taken name: fall back to the checked rename.
        if (rc != 0 && Marshal.GetLastPInvokeError() != EExist)
            rc = RenameIfAbsent(from, to);
        // Success returns true; EEXIST from the last attempt means the name was taken and returns
        // false; any other errno is thrown with its message.
        if (rc == 0) return true;
        if (Marshal.GetLastPInvokeError() == EExist) return false;
        throw new IOException("rename: " + Marshal.GetLastPInvokeErrorMessage());
    }

    internal static bool ManagedMoveNoReplace(string from, string to)
    {
        // A failed move counts as a taken name only when something exists at the target
        // afterwards; any other failure propagates.
        try { File.Move(from, to, overwrite: false); return true; }
        catch (IOException) when (File.Exists(to) || Directory.Exists(to)) { return false; }
    }

    /// <summary>Fallback: renames only when nothing, not even a dangling link, sits at the target.</summary>
    private static int RenameIfAbsent(string from, string to)
    {
        // EEXIST is set by hand, so TryMoveNoReplace reads a taken name here the same way as from
        // the native calls.
        if (File.Exists(to) || Directory.Exists(to) || new FileInfo(to).LinkTarget is not null)
        {
            Marshal.SetLastPInvokeError(EExist);
            return -1;
        }
        return rename(from, to);
    }

    /// <summary>
    /// Nested objects become colon-joined keys: {"Beatport":{"Username":"u"}} yields
    /// "Beatport:Username" = "u". JSON nulls are skipped, and keys differing only in case land on
    /// one entry, the later one winning. A non-string leaf, such as a number or an array, makes
    /// GetValue throw; Load passes that on, so the whole file is treated as unreadable.
    /// </summary>
    private static void Flatten(JsonObject obj, string prefix, Dictionary<string, string> into)
    {
        foreach (var (key, node) in obj)
        {
            var name = prefix.Length == 0 ? key : prefix + ":" + key;
            if (node is JsonObject child) Flatten(child, name, into);
            else if (node is not null) into[name] = node.GetValue<string>();
        }
    }

    // Values held in the keychain are not written to the file.
    private void Save()
    {
        // The file is rebuilt from memory, so it ends up holding exactly the current values minus
        // the keychain-held ones.
        WriteFile(_values.Where(p => !_keychainKeys.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase));
    }

    private void WriteFile(IReadOnlyDictionary<string, string> values)
    {
        // HYD-149: the file could not be read nor set aside - never overwrite it.
        if (_saveRefused)
            throw new KnownErrorException("HYD-011",
                "Zapis haseł wyłączony: plik " + _secretsPath + " jest nieczytelny i nie udało się go odłożyć.");
        // The refused check above must come first, so a refused store never touches the file or
        // its link target.
        var target = WriteTarget();
        var dir = Path.GetDirectoryName(target)!;
        // On Unix a new directory is created owner-only; an existing directory keeps its mode here
        // and is tightened at the end only when writing the real path.
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(dir);
        else Directory.CreateDirectory(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var root = new JsonObject();
        // Keys are written sorted and flat, with "Spotify:ClientId" as a top-level property; Load
        // reads this shape too, because a flat key passes through Flatten unchanged.
        foreach (var (key, value) in values.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
            root[key] = value;
        var json = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });

        // Written to a owner-only .tmp file, flushed to disk, then moved over the target.
        var tempPath = target + ".tmp";
        var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = SecretsFileMode;
        // A leftover temp file is deleted first, because the create mode applies only to a newly
        // created file; deleting an absent file does nothing.
        File.Delete(tempPath);
        using (var stream = new FileStream(tempPath, options))
        {
            using (var writer = new StreamWriter(stream, leaveOpen: true))
                writer.Write(json);
            // Flushing to disk before the move keeps a partly written file from being moved into
            // place.
            stream.Flush(flushToDisk: true);
        }
        // The target is replaced in one move, so readers see either the old content or the new.
        File.Move(tempPath, target, overwrite: true);
        // The directory is tightened only when writing the real path, not when the target is a
        // link's destination elsewhere.
        RestrictPermissions(target, target == _secretsPath);
    }

    /// <summary>The secrets file as seen by the account flow.</summary>
    private sealed class FileAdapter(CredentialsStore store) : ISecretsFile
    {
        /// <summary>
        /// Copies the map into an ordinal-keyed one for the flow; exceptions from Load reach the
        /// flow unchanged.
        /// </summary>
        public Dictionary<string, string>? Load()
            => new Dictionary<string, string>(store.Load(), StringComparer.Ordinal);

        /// <summary>
        /// Goes through WriteFile, so the refused-save check and the temp-file swap apply to the
        /// flow's writes too.
        /// </summary>
        public void Save(IReadOnlyDictionary<string, string> values) => store.WriteFile(values);
    }
}
