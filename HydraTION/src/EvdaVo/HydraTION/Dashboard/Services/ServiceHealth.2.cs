/*
 * Records the latest success or failure of each operation class for each external service and
 * turns those records into a health view on demand. Callers take a service's epoch before an
 * operation and pass it back to Report. Forget raises the epoch and clears the service's records,
 * so results from operations started before it are dropped. Error text passes through Clean before
 * storage. ReportMetadata, ReportAnalysis and the Spotify helpers convert provider results,
 * analysis failures and playlist steps into Report calls.
 */
using System.Collections.Concurrent;
using EvdaVo.HydraTION.Metadata;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>Zdrowie zależności zewnętrznych. Dla każdej usługi pamięta wynik ostatniej operacji każdej
/// klasy i wylicza z nich stan: brak danych, zapisane bez sprawdzenia, błąd, pracuje lub pracowało
/// wcześniej (ostatni sukces starszy niż <see cref="FreshnessThreshold"/>).</summary>
public sealed class ServiceHealth
{
    /// <summary>Granica świeżości: starszy sukces daje stan „pracowało wcześniej”.</summary>
    public static readonly TimeSpan FreshnessThreshold = TimeSpan.FromMinutes(60);

    /// <summary>Śledzone usługi, w kolejności widoku.</summary>
    public static readonly IReadOnlyList<string> Services = ["spotify", "soulseek", "discogs", "beatport", "cosine", "analysis"];

    /// <summary>
    /// These service keys match the entries of Services and are the keys used in _last and _epoch.
    /// </summary>
    public const string Spotify = "spotify", Soulseek = "soulseek", Discogs = "discogs", Beatport = "beatport",
        Cosine = "cosine", Analysis = "analysis";

    /// <summary>
    /// Secrets shorter than this are never masked, so a very short value does not turn ordinary
    /// words into asterisks.
    /// </summary>
    const int MinSecretChars = 3;
    /// <summary>
    /// The provider is called on every Clean call, so the current configured values are always
    /// used.
    /// </summary>
    private readonly Func<IEnumerable<string>>? _secrets;

    /// <summary>Usuwa sekrety konfiguracji (od najdłuższych, tylko co najmniej 3-znakowe) oraz katalog
    /// domowy z komunikatu błędu i przycina go do <see cref="MaxErrorChars"/> znaków.</summary>
    internal string? Clean(string? error)
    {
        // Whitespace-only or null input gives null, which means a failure with no text.
        if (string.IsNullOrWhiteSpace(error)) return null;
        var text = error;
        try
        {
            // Longest secrets are replaced first: with secrets "abcdef" and "abc", replacing "abc"
            // first would leave "***def" and expose the rest. OrderByDescending buffers the whole
            // sequence first, so an exception from the provider happens before any replacement and
            // the text stays unmasked.
            foreach (var secret in (_secrets?.Invoke() ?? [])
                     .Where(s => s != null && s.Length >= MinSecretChars).Distinct()
                     .OrderByDescending(s => s.Length))
                text = text.Replace(secret, "***", StringComparison.Ordinal);
        }
        catch
        {
            // scrubber nie może zablokować publikacji
        }
        // The null-coalescing fallback guards against a null return, so the length check below
        // always has a string.
        text = ErrorJournal.ScrubHome(text) ?? "";
        // For example, a 450-character message keeps its first 300 characters.
        return text.Length > MaxErrorChars ? text[..MaxErrorChars] : text;
    }

    public const int MaxErrorChars = 300;

    /// <summary>Operacje sondujące: ich sukces liczy się tylko, gdy po nich nie było nowszej operacji
    /// właściwej.</summary>
    public static bool IsProbe(string operationClass) =>
        operationClass is ConnectionTest or SpotifyToken or Login;

    /// <summary>
    /// Disconnected is never recorded by Report; it only names the failing class when a known-false
    /// connection forces the Error state.
    /// </summary>
    public const string ConnectionTest = "connection_test", TrackMetadata = "track_metadata",
        SpotifyToken = "token", SpotifyPlaylist = "playlist", SpotifyPlaylistItems = "playlist_items",
        Disconnected = "connection", Login = "login", Search = "search", Download = "download",
        AnalysisLocal = "local", AnalysisCloud = "cloud";

    /// <summary>
    /// An injected clock lets stored timestamps and freshness checks be tested deterministically.
    /// </summary>
    public ServiceHealth(Func<DateTimeOffset>? clock = null, Func<IEnumerable<string>>? secrets = null)
    {
        _secrets = secrets;
        _now = clock ?? (() => DateTimeOffset.UtcNow);
    }

    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Holds one entry per (service, class) pair, and a newer report overwrites it. Compute reads
    /// it without the gate.
    /// </summary>
    private readonly ConcurrentDictionary<(string service, string op), ServiceOperationView> _last = new();

    /// <summary>Epoka każdej usługi; zwiększana przez <see cref="Forget"/>. Wyniki operacji rozpoczętych
    /// w starszej epoce są odrzucane.</summary>
    private readonly Dictionary<string, long> _epoch = new();

    /// <summary>Zwraca aktualny stan połączenia Soulseek, gdy wywołujący go nie podał.</summary>
    public Func<bool?>? SoulseekConnected { get; set; }

    /// <summary>
    /// An unknown or never-forgotten service has epoch 0.
    /// </summary>
    public long Epoch(string service)
    {
        lock (_gate) return _epoch.GetValueOrDefault(service);
    }

    /// <summary>
    /// Guards _epoch and _fileFaults, and makes the epoch check and the write in Report one step
    /// against Forget.
    /// </summary>
    private readonly Lock _gate = new();

    /// <summary>Zapisuje wynik operacji. Gdy podano <paramref name="epoch"/> różną od bieżącej epoki
    /// usługi, wynik jest pomijany. <paramref name="cause"/> — przyczyna porażki.</summary>
    public void Report(
        string service, string operationClass, bool ok, string? error = null, long? epoch = null,
        string? cause = null)
    {
        // Every exception is swallowed, so recording health never fails the caller's operation.
        try
        {
            // Clean runs outside the gate, so the secret provider is not called while the lock is
            // held.
            var cleanError = ok ? null : Clean(error);
            lock (_gate)
            {
                // A null epoch skips the check, and the result is always recorded.
                if (epoch != null && epoch.Value != _epoch.GetValueOrDefault(service))
                    return;   // operacja rozpoczęła się w poprzedniej epoce
                // A cause is kept only on failures. A success overwrites an earlier failure of the
                // same class.
                _last[(service, operationClass)] = new ServiceOperationView(
                    operationClass, ok, _now(), cleanError) { Cause = ok ? null : cause };
            }
        }
        catch
        {
        }
    }

    /// <summary>Rozpoczyna nową epokę usługi i usuwa jej zapisane wyniki.</summary>
    public void Forget(string service)
    {
        lock (_gate)
        {
            // The epoch is raised and the records are removed under the same gate, so a Report
            // checked against the old epoch cannot write between the two steps.
            _epoch[service] = _epoch.GetValueOrDefault(service) + 1;   // atomowo rozpocznij oraz wyrzuć pomiary
            // ToList takes a snapshot of the matching keys before removal.
            foreach (var key in _last.Keys.Where(k => k.service == service).ToList())
                _last.TryRemove(key, out _);
        }
    }

    /// <summary>Usługi, dla których podano jakąkolwiek nową wartość poświadczeń.</summary>
    public static IReadOnlyList<string> ServicesWithNewCredentials(
        string? spotifyClientId, string? spotifyClientSecret,
        string? soulseekUsername, string? soulseekPassword,
        string? discogsToken,
        string? beatportUsername, string? beatportPassword,
        string? cosineClubApiKey)
    {
        // Only services that have credentials appear, in display order. Analysis is never
        // included. Empty or whitespace values do not count as new.
        var changed = new List<string>();
        if (Any(spotifyClientId, spotifyClientSecret)) changed.Add(Spotify);
        if (Any(soulseekUsername, soulseekPassword)) changed.Add(Soulseek);
        if (Any(discogsToken)) changed.Add(Discogs);
        if (Any(beatportUsername, beatportPassword)) changed.Add(Beatport);
        if (Any(cosineClubApiKey)) changed.Add(Cosine);
        return changed;
    }

    /// <summary>Zapisuje porażkę testu połączenia; brak konfiguracji i nieznane usługi są pomijane.</summary>
    public void ReportConnectionTestFailure(string service, Exception ex, long? epoch = null)
    {
        // An unconfigured service or a name outside Services is never recorded.
        if (ex is ServiceNotConfiguredException || !Services.Contains(service)) return;
        // Spotify step exceptions take the per-step path whatever service name was passed.
        if (ex is SpotifyStepException)
        {
            ReportSpotifyFailure(ex, epoch);
            return;
        }
        // Spotify's connection test is stored as the token probe.
        var op = service == Spotify ? SpotifyToken : ConnectionTest;
        Report(service, op, false, ex.GetBaseException().Message, epoch);
    }

    /// <summary>Widok zdrowia usługi. <paramref name="configured"/> — czy usługa ma poświadczenia;
    /// <paramref name="connected"/> — znany stan połączenia (dla Soulseek pobierany, gdy brak).</summary>
    public ServiceHealthView Of(string service, bool configured, bool? connected = null)
    {
        // The connection state is fetched only when the caller gave none. If the delegate throws,
        // it stays null.
        if (service == Soulseek && connected == null)
        {
            try { connected = SoulseekConnected?.Invoke(); } catch { }
        }
        var computed = Compute(service, configured, connected);
        // Connected is filled in only for a configured Soulseek.
        return service == Soulseek && configured ? computed with { Connected = connected } : computed;
    }

    private ServiceHealthView Compute(string service, bool configured, bool? connected)
    {
        var now = _now();
        var classes = _last.Where(kv => kv.Key.service == service).Select(kv => kv.Value)
            .OrderBy(v => v.Class, StringComparer.Ordinal).ToList();
        // Without credentials, stored records are hidden and the class list is empty.
        if (!configured)
            return new ServiceHealthView(service, ServiceHealthState.NoData, null, null, null, []);
        if (connected == false)
            return new ServiceHealthView(service, ServiceHealthState.Error, null, Disconnected, null, classes);
        if (classes.Count == 0)
            return new ServiceHealthView(service, ServiceHealthState.SavedUnchecked, null, null, null, classes);

        // The newest failing class wins. Since each class keeps only its latest result, the state
        // stays Error until that class succeeds again or Forget runs.
        var failure = classes.Where(c => !c.Ok).OrderByDescending(c => c.At).FirstOrDefault();
        if (failure != null)
            return new ServiceHealthView(service, ServiceHealthState.Error, failure.At, failure.Class, failure.Error, classes)
                   { FailedCause = failure.Cause };
        // sonda liczy się tylko, gdy nie ma nowszej operacji właściwej
        var credited = classes.Where(c => !IsProbe(c.Class) || !classes.Any(w => !IsProbe(w.Class) && w.At > c.At)).ToList();
        // The oldest credited success is used. For example, track_metadata at 09:50 and playlist
        // at 10:55, checked at 11:00, gives 70 minutes, so the state is WorkedEarlier with
        // StaleClass track_metadata. A probe older than a non-probe is never credited, so the list
        // is not empty.
        var lastSuccess = credited.MinBy(c => c.At)!;
        // Worked reports the newest credited time. For example, a token probe at 10:00 and
        // track_metadata at 10:30, checked at 11:05, credit only track_metadata: 35 minutes, so
        // Worked at 10:30.
        if (now - lastSuccess.At < FreshnessThreshold)
            return new ServiceHealthView(
                service, ServiceHealthState.Worked,
                credited.Max(c => c.At), null, null, classes);
        return new ServiceHealthView(
            service, ServiceHealthState.WorkedEarlier, lastSuccess.At, null, null, classes)
            { StaleClass = lastSuccess.Class };
    }

    /// <summary>Zapisuje wyniki dostawców metadanych: Ok/NoMatch jako sukces, Error jako porażkę.
    /// <paramref name="epochs"/> — epoki usług z chwili rozpoczęcia zapytania.</summary>
    public void ReportMetadata(
        IReadOnlyDictionary<string, ProviderResult?> providers,
        IReadOnlyDictionary<string, long>? epochs = null)
    {
        foreach (var (key, result) in providers)
        {
            // Only the spotify, discogs and beatport provider keys are tracked. Other keys and
            // null results are ignored.
            var service = key switch { "spotify" => Spotify, "discogs" => Discogs, "beatport" => Beatport, _ => null };
            if (service != null && result != null)
            {
                // A service missing from epochs gets a null epoch and is recorded unconditionally.
                var epoch = epochs != null && epochs.TryGetValue(service, out var e) ? e : (long?)null;
                // Any status other than these three records nothing.
                switch (result.Status)
                {
                    case "Ok" or "NoMatch":
                        Report(service, TrackMetadata, true, null, epoch);
                        break;
                    case "Error":
                        Report(service, TrackMetadata, false, result.Error, epoch);
                        break;
                }
            }
        }
    }

    /// <summary>Bieżące epoki wszystkich usług.</summary>
    public IReadOnlyDictionary<string, long> Epochs()
    {
        // The snapshot covers all six services, with 0 for any that were never forgotten.
        lock (_gate)
            return Services.ToDictionary(s => s, s => _epoch.GetValueOrDefault(s));
    }

    /// <summary>Liczba różnych odrzuconych plików, od której analiza zgłasza błąd.</summary>
    public const int FileFaultLimit = 3;
    /// <summary>
    /// Maps each analysis route to the distinct files rejected since its last successful analysis.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _fileFaults = new();

    /// <summary>Przyczyna: seria odrzuconych plików.</summary>
    public const string CauseFiles = "files";
    /// <summary>Przyczyna: niejednoznaczny wynik analizy.</summary>
    public const string CauseIndistinct = "indistinct";

    /// <summary>Zapisuje wynik analizy dla trasy lokalnej lub chmurowej. Pojedyncze odrzucone pliki nie są
    /// błędem, dopiero <see cref="FileFaultLimit"/> różnych plików bez udanej analizy; udana analiza
    /// czyści licznik. Anulowanie jest pomijane.</summary>
    public void ReportAnalysis(string route, Exception? failure)
    {
        // Unknown routes are ignored. No epoch is passed, so analysis results are never discarded
        // by Forget.
        if (route != AnalysisLocal && route != AnalysisCloud) return;
        if (failure is OperationCanceledException) return;
        lock (_gate)
        {
            if (failure is AnalysisFileException fault)
            {
                if (!_fileFaults.TryGetValue(route, out var files))
                    _fileFaults[route] = files = new HashSet<string>(StringComparer.Ordinal);
                // A null path falls back to the message as the key. The same file rejected twice
                // counts once.
                files.Add(fault.FilePath ?? fault.Message);
                // With a limit of 3, the first two distinct rejected files still record success,
                // and the third records a failure with cause files.
                if (files.Count < FileFaultLimit)
                    Report(Analysis, route, ok: true);
                else
                    Report(Analysis, route, false,
                        $"Różne pliki odrzucone z rzędu: {files.Count}, bez żadnej udanej analizy. Ostatni: {failure.Message}",
                        cause: CauseFiles);
            }
            else
            {
                // Only a success clears the set. Other failures leave the count as it is.
                if (failure == null)
                    _fileFaults.Remove(route);
                Report(Analysis, route, ok: failure == null,
                    error: failure?.GetBaseException().Message,
                    cause: failure is AnalysisIndistinctException ? CauseIndistinct : null);
            }
        }
    }

    /// <summary>Wykonuje wczytanie playlisty Spotify i zapisuje wynik kroków token/playlista/utwory.</summary>
    public async Task<T> TrackSpotifyPlaylistAsync<T>(Func<Task<T>> load)
    {
        // The epoch is captured before loading, so a Forget during the load discards its results.
        var epoch = Epoch(Spotify);
        try
        {
            var result = await load();
            // A completed load proves all three steps, and each step's class is marked successful.
            Report(Spotify, SpotifyToken, true, epoch: epoch);
            Report(Spotify, SpotifyPlaylist, true, epoch: epoch);
            Report(Spotify, SpotifyPlaylistItems, true, epoch: epoch);
            return result;
        }
        catch (Exception ex) when (ReportSpotifyFailure(ex, epoch))
        {
            throw;
        }
    }

    /// <summary>Zapisuje porażkę kroku Spotify (kroki wcześniejsze jako udane). Zawsze zwraca
    /// <c>false</c>, więc może służyć jako filtr wyjątku.</summary>
    public bool ReportSpotifyFailure(Exception ex, long? epoch = null)
    {
        // Other exceptions record nothing.
        if (ex is not SpotifyStepException step) return false;
        switch (step.Step)
        {
            // Each step marks the steps before it as successful.
            case SpotifyStep.Token:
                Report(Spotify, SpotifyToken, false, step.FirstLine, epoch);
                break;
            case SpotifyStep.Playlist:   // token uzyskany
                Report(Spotify, SpotifyToken, true, epoch: epoch);
                Report(Spotify, SpotifyPlaylist, false, step.FirstLine, epoch);
                break;
            case SpotifyStep.PlaylistItems:   // token i playlista uzyskane
                Report(Spotify, SpotifyToken, true, epoch: epoch);
                Report(Spotify, SpotifyPlaylist, true, epoch: epoch);
                Report(Spotify, SpotifyPlaylistItems, false, step.FirstLine, epoch);
                break;
        }
        return false;
    }

    /// <summary>
    /// Returns true when at least one value is not null, empty or whitespace.
    /// </summary>
    internal static bool Any(params string?[] values) => values.Any(v => !string.IsNullOrWhiteSpace(v));
}
