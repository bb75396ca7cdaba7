/*
 * Runs audio analysis for one file, either with a local command-line analyser or by posting the
 * file to a cloud endpoint, and returns the analyser's JSON contract as a JsonDocument.
 * AnalyzeAsync reads the settings on every call and resolves a local command through
 * ResolveLocalCommand. It prefers the local route when the mode allows it and a command exists,
 * and otherwise uses the cloud route. Both routes pass through TrackedAsync, which reports the
 * outcome to RouteResult without changing the exception. Local results can carry decoder details
 * under DecodeKey, and failures are split into AnalysisFileException, meaning the input file is at
 * fault, and other exceptions. MapToFragment and ExpandKey turn a finished contract into a
 * metadata fragment.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;
using static EvdaVo.HydraTION.I18n.DomainError;

namespace EvdaVo.HydraTION.Metadata;

/// <summary>
/// Dostawca analizy audio. Dwa tryby: <c>local</c> — analizator uruchamiany poleceniem z ustawień
/// albo wykrytym <c>python -m analyzer</c> (katalog `to-cloud-services` jako <i>cwd</i>), z kontraktem
/// JSON na stdout (exit 0 ok / 2 odmowa); <c>cloud</c> — <c>POST /v1/analyze</c> do podanego adresu
/// z opcjonalnym tokenem Bearer, ten sam kontrakt. Wynik lokalny po dekoderze niesie informację
/// o dekodowaniu (<c>decoder</c>, <c>format</c>, <c>fingerprint</c>, klasyfikacja awarii).
/// </summary>
public sealed class MeldalixAnalyzer(string analysisRoot, Func<AnalyzerSettings> settings,
    Func<string?> cloudToken, Func<ProcessStartInfo, CancellationToken, Task<ExternalProcessResult>>? runner = null,
    AnalysisDecoder? decoder = null, Func<string, bool>? toolsReady = null)
{
    /// <summary>Klucz informacji o dekodowaniu doklejanej do JSON-kontraktu.</summary>
    public const string DecodeKey = "hydration_decode";

    /// <summary>
    /// The same contract name is written literally into the empty contract that is returned for
    /// truncated recordings.
    /// </summary>
    public const string ContractName = "meldalix.analysis";
    /// <summary>
    /// Base directory for local analysis; the analyser process always runs in its to-cloud-services
    /// subfolder.
    /// </summary>
    private readonly string? _analysisRoot = analysisRoot;
    /// <summary>
    /// Settings are read through a delegate on each call, so a changed mode, CLI or cloud URL takes
    /// effect on the next analysis without building a new instance.
    /// </summary>
    private readonly Func<AnalyzerSettings> _settings = settings;
    private readonly Func<string?> _cloudToken = cloudToken;
    private readonly AnalysisDecoder? _decoder = decoder;
    /// <summary>
    /// Without an injected probe, Windows checks for analysis tools with
    /// AnalysisProcess.HasWindowsAnalysisTools and other systems accept any interpreter; a false
    /// result makes ResolveLocalCommand report no local command.
    /// </summary>
    private readonly Func<string, bool> _toolsReady = toolsReady
        ?? (OperatingSystem.IsWindows() ? AnalysisProcess.HasWindowsAnalysisTools : _ => true);
    /// <summary>
    /// The default runner uses ExternalProcess.RunAsync; an injected runner replaces the process
    /// launch entirely.
    /// </summary>
    private readonly Func<ProcessStartInfo, CancellationToken, Task<ExternalProcessResult>> _runner
        = runner ?? ((psi, ct) => ExternalProcess.RunAsync(psi, ct));

    /// <summary>Współdzielony klient chmury: keep-alive zamiast nowego gniazda przy każdym
    /// wywołaniu; najwyżej 2 połączenia na serwer, timeout 5 min.</summary>
    private static readonly HttpClient Cloud = new(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        MaxConnectionsPerServer = 2,
    }) { Timeout = TimeSpan.FromMinutes(5) };

    public string Name => "meldalix-analyzer";

    /// <summary>Stan dostawcy dla UI: tryb, czy lokalne polecenie jest dostępne (ustawienie wprost
    /// albo autodetekcja katalogu to-cloud-services), adres chmury. <paramref name="note"/> zastępuje
    /// opis wykrycia.</summary>
    public AnalyzerAvailability Availability(string? note = null)
    {
        var s = _settings();
        // Availability resolves the command the same way AnalyzeAsync does, so it shows the
        // command the next analysis would use; cloud availability only checks that the URL is
        // non-blank.
        var (command, detail) = ResolveLocalCommand(s);
        return new AnalyzerAvailability(
            s.Mode, command is not null, command,
            !string.IsNullOrWhiteSpace(s.CloudUrl), s.CloudUrl, note ?? detail);
    }

    /// <summary>
    /// Powiadomienie o wyniku trasy („local”/„cloud”): <c>null</c> przy sukcesie, wyjątek przy błędzie.
    /// Błąd obserwatora nie przerywa analizy.
    /// </summary>
    public Action<string, Exception?>? RouteResult { get; set; }

    /// <summary>Wykonuje analizę i zgłasza jej wynik do <see cref="RouteResult"/>; wyjątek leci dalej bez zmian.</summary>
    private async Task<JsonDocument> TrackedAsync(string route, Func<Task<JsonDocument>> run)
    {
        // The observer is notified only after run has produced its result, so a success notice
        // never comes before an actual result.
        try { var result = await run(); NotifyRoute(route, null); return result; }
        catch (Exception ex) when (NotifyRoute(route, ex)) { throw; }   // filtr tylko powiadamia, wyjątek leci dalej
    }

    /// <summary>
    /// This is called as a plain method on success and as an exception filter on failure. A filter
    /// runs before the stack unwinds, so the observer sees the exception while the original throw
    /// is still intact.
    /// </summary>
    private bool NotifyRoute(string route, Exception? ex)
    {
        try { RouteResult?.Invoke(route, ex); } catch (Exception) { /* obserwator nie przerywa analizy */ }
        return false;                                                   // zawsze false: filtr nie łapie wyjątku
    }

    /// <summary>Analizuje plik; <paramref name="peaks"/> prosi o wektor peaków. Najpierw lokalnie
    /// (tryb auto/local), potem w chmurze (tryb auto/cloud).</summary>
    public async Task<JsonDocument> AnalyzeAsync(string filePath, CancellationToken ct, int? peaks = null)
    {
        // The file check comes before the settings are read, so a missing file is reported even
        // when analysis is turned off.
        if (!File.Exists(filePath)) throw Of<InvalidOperationException>(m => new InvalidOperationException(m), "msg.err.analysis_file_gone", ("file", Path.GetFileName(filePath)));
        var s = _settings();
        if (s.Mode == "off") throw Of<InvalidOperationException>(m => new InvalidOperationException(m), "msg.err.analysis_disabled");
        var (command, _) = ResolveLocalCommand(s);
        // Mode "auto" enables both routes with local first. For example, auto with no local
        // command but a CloudUrl goes to the cloud, while "local" with no command falls through to
        // the not-found error. Any mode other than the four checked enables neither route.
        var local = s.Mode is "auto" or "local";
        var cloud = s.Mode is "auto" or "cloud";
        if (local && command is not null)
            return await TrackedAsync("local", () => AnalyzeLocalAsync(command, filePath, peaks, ct));
        if (cloud && !string.IsNullOrWhiteSpace(s.CloudUrl))
            return await TrackedAsync("cloud", () => AnalyzeCloudAsync(s.CloudUrl!, filePath, peaks, ct));
        // Only cloud mode gets the missing-address message; auto and local without a usable route
        // get the generic not-found message.
        throw Of<InvalidOperationException>(m => new InvalidOperationException(m), s.Mode == "cloud" ? "msg.err.analysis_cloud_no_address" : "msg.err.analysis_not_found");
    }

    private async Task<JsonDocument> AnalyzeLocalAsync(string command, string filePath, int? peaks, CancellationToken ct)
    {
        // proces analizatora działa w katalogu to-cloud-services
        var analysisDir = Path.Combine(_analysisRoot!, "to-cloud-services");
        // A command such as "C:\My Py\python.exe" in double quotes followed by -m analyzer splits
        // into three arguments, the first being the executable.
        var args = SplitCommand(command);
        if (args.Length == 0) throw Of<InvalidOperationException>(m => new InvalidOperationException(m), "msg.err.analysis_empty_command");
        var psi = new ProcessStartInfo(args[0]) { WorkingDirectory = analysisDir };
        AnalysisProcess.RunPythonFromResources(psi);
        // The command's own arguments come first and the fixed analyze, file, --json tail follows,
        // so a configured CLI must accept these trailing arguments.
        foreach (var extra in args.Skip(1)) psi.ArgumentList.Add(extra);
        psi.ArgumentList.Add("analyze");
        psi.ArgumentList.Add(filePath);
        psi.ArgumentList.Add("--json");
        // The decoder runs before the process starts. Its result is disposed in the finally block
        // on every path, including the truncated early return and thrown failures.
        var decoded = _decoder is null ? null : await _decoder.PrepareAsync(filePath, ct);
        try
        {
            // nagranie skrócone przez dekoder — bez uruchamiania analizatora, pusty kontrakt
            // z informacją o dekodowaniu
            if (decoded?.Truncated == true)
                return WithDecodeInfo(JsonDocument.Parse("""{"contract":"meldalix.analysis","version":1,"waveform_peaks":[],"warnings":[]}"""), decoded, filePath);
            // When the decoder produced a WAV file, the analyser receives that path in addition to
            // the original file.
            if (decoded?.WavPath is { } wav)
            {
                psi.ArgumentList.Add("--decoded-wav");
                psi.ArgumentList.Add(wav);
            }
            // Invariant formatting keeps the peak count free of locale-specific characters.
            if (peaks is { } n) { psi.ArgumentList.Add("--peaks"); psi.ArgumentList.Add(n.ToString(CultureInfo.InvariantCulture)); }
            var r = await _runner(psi, ct);
            var json = ExtractJson(r.Stdout);
            // Exit codes 0 and 2 both count as an answer, and 2 is expected to carry an "error"
            // property. Any other code, or stdout with no JSON line, is a failure whose detail is
            // the last stderr line, or the last stdout line when stderr has none.
            if ((r.ExitCode != 0 && r.ExitCode != 2) || json is null)
                throw LocalFailed(r.ExitCode, LastLine(r.Stderr) ?? LastLine(r.Stdout), decoded?.PermanentFailure, filePath);
            var doc = ParseContract(json, cloud: false);
            // A refusal is detected by the "error" property whatever the exit code. The document
            // is disposed before throwing because the caller never receives it.
            if (doc.RootElement.TryGetProperty("error", out var error))
            {
                var detail = error.GetString();
                doc.Dispose();
                throw Of<AnalysisFileException>(m => new AnalysisFileException(m, filePath), "msg.err.analysis_local_refused", ("detail", detail));
            }
            return decoded is null ? doc : WithDecodeInfo(doc, decoded, filePath);
        }
        finally { decoded?.Dispose(); }
    }

    /// <summary>Dokleja do JSON-kontraktu informację o dekodowaniu: dekoder, klasyfikację awarii
    /// (<c>permanentFailure</c>/<c>transientFailure</c>/<c>retryAfterSeconds</c>), format pliku i odcisk dekodera.</summary>
    private JsonDocument WithDecodeInfo(JsonDocument doc, DecodedAudio decoded, string filePath)
    {
        // The input document is always disposed. Its raw text is re-parsed into a mutable node
        // tree, the decode object is added, and the tree is serialised and parsed again; an
        // existing property with the same key is overwritten.
        using (doc)
        {
            var root = JsonNode.Parse(doc.RootElement.GetRawText())!.AsObject();
            root[DecodeKey] = new JsonObject
            {
                ["decoder"] = decoded.Decoder,
                ["permanentFailure"] = decoded.PermanentFailure,
                ["transientFailure"] = decoded.TransientFailure,
                ["retryAfterSeconds"] = decoded.RetryAfter is { } ra ? (JsonNode)(int)ra.TotalSeconds : null,
                ["format"] = Path.GetExtension(filePath).TrimStart('.').ToLowerInvariant(),
                ["fingerprint"] = _decoder!.Fingerprint(),
            };
            return JsonDocument.Parse(root.ToJsonString());
        }
    }

    /// <summary>
    /// Only JSON syntax is checked here; the route only decides which unreadable-output message is
    /// used.
    /// </summary>
    private static JsonDocument ParseContract(string json, bool cloud)
    {
        try { return JsonDocument.Parse(json); }
        catch (JsonException ex) { throw Of<InvalidOperationException>(m => new InvalidOperationException(m), cloud ? "msg.err.analysis_unreadable_output_cloud" : "msg.err.analysis_unreadable_output_local", ("detail", ex.Message)); }
    }

    private async Task<JsonDocument> AnalyzeCloudAsync(string cloudUrl, string filePath, int? peaks, CancellationToken ct)
    {
        var token = _cloudToken();
        // The whole file is read into memory and sent as a raw octet-stream body.
        var body = await File.ReadAllBytesAsync(filePath, ct);
        using var content = new ByteArrayContent(body);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // Trailing slashes are trimmed so the path never contains a double slash. For example, a
        // file named "a b.mp3" with peaks 200 adds "?filename=a%20b.mp3&peaks=200".
        var url = cloudUrl.TrimEnd('/') + "/v1/analyze?filename=" + Uri.EscapeDataString(Path.GetFileName(filePath))
                  + (peaks is { } n ? "&peaks=" + n.ToString(CultureInfo.InvariantCulture) : "");
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
        // The Authorization header is sent only for a non-blank token; otherwise the request goes
        // out without credentials.
        if (!string.IsNullOrWhiteSpace(token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await Cloud.SendAsync(request, ct);
        // The body is read before the status check so that an error response's text can go into
        // the message.
        var text = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            // The detail is capped at 200 characters, and an ellipsis marks the cut.
            var detail = Trim(text);
            // Both branches use the same message key and differ only in exception type. For
            // example, 413 or 422 becomes a file fault, while 401, 429 or any 5xx becomes a
            // general InvalidOperationException.
            throw IsCloudFileRejection((int)response.StatusCode)
                ? (Exception)Of<AnalysisFileException>(m => new AnalysisFileException(m, filePath), "msg.err.analysis_cloud_http", ("status", (int)response.StatusCode), ("detail", detail))
                : Of<InvalidOperationException>(m => new InvalidOperationException(m), "msg.err.analysis_cloud_http", ("status", (int)response.StatusCode), ("detail", detail));
        }
        return ParseContract(text, cloud: true);
    }

    /// <summary>Odpowiedzi 4xx chmury, które dotyczą samego pliku — bez błędów autoryzacji, braku
    /// zasobu lub metody, limitu czasu i limitu żądań.</summary>
    internal static bool IsCloudFileRejection(int status) =>
        status is >= 400 and < 500 && status is not (401 or 403 or 404 or 405 or 408 or 410 or 429);

    /// <summary>JSON-kontrakt analizatora → fragment metadanych: BPM, tonacja, pewność (tonacji,
    /// gdy podana, inaczej BPM) oraz opis pochodzenia z wersją i warstwami analizatora, zapisem
    /// Camelot, źródłem tonacji i podpowiedzią gatunku.</summary>
    public static MetadataFragment MapToFragment(JsonElement root)
    {
        // BPM and key share one confidence value: BPM confidence is set first and key confidence
        // replaces it when present. Values are clamped to 0–1 and rounded to 2 places, so a key
        // confidence of 1.3 becomes 1.0, and a BPM of 127.96 rounds to 128.0.
        double? bpm = null, confidence = null;
        if (root.TryGetProperty("bpm", out var b) && b.ValueKind == JsonValueKind.Object && b.TryGetProperty("value", out var v) && v.ValueKind == JsonValueKind.Number)
        {
            bpm = Math.Round(v.GetDouble(), 1);
            if (b.TryGetProperty("confidence", out var c) && c.ValueKind == JsonValueKind.Number)
                confidence = Math.Round(Math.Clamp(c.GetDouble(), 0d, 1d), 2);
        }
        string? key = null, camelot = null, keySource = null;
        if (root.TryGetProperty("key", out var k) && k.ValueKind == JsonValueKind.Object)
        {
            if (k.TryGetProperty("key", out var kv) && kv.ValueKind == JsonValueKind.String) key = ExpandKey(kv.GetString());
            if (k.TryGetProperty("camelot", out var cv) && cv.ValueKind == JsonValueKind.String) camelot = cv.GetString();
            if (k.TryGetProperty("confidence", out var kc) && kc.ValueKind == JsonValueKind.Number)
                confidence = Math.Round(Math.Clamp(kc.GetDouble(), 0d, 1d), 2);
            if (k.TryGetProperty("source", out var ks) && ks.ValueKind == JsonValueKind.String) keySource = ks.GetString();
        }
        // A missing version or tier list leaves an empty slot in the provenance text rather than
        // dropping it.
        var version = root.TryGetProperty("analyzer", out var an) && an.TryGetProperty("version", out var av) ? av.GetString() : null;
        // Tiers are joined with plus signs, so ["dsp","ml"] becomes "dsp+ml".
        var tiers = root.TryGetProperty("analyzer", out var at) && at.TryGetProperty("tiers", out var t) && t.ValueKind == JsonValueKind.Array
            ? string.Join("+", t.EnumerateArray().Select(x => x.GetString())) : null;
        var hintGenre = root.TryGetProperty("genre_hint", out var gh) && gh.ValueKind == JsonValueKind.Object && gh.TryGetProperty("genre", out var hg) ? hg.GetString() : null;
        // With version 1.2, tiers a+b, Camelot 8A, source model and genre hint house, the text
        // reads "meldalix-analyzer 1.2 (a+b), 8A [model], hint gatunku: house".
        var provenance = $"meldalix-analyzer {version} ({tiers})";
        if (camelot is not null) provenance += ", " + camelot;
        if (keySource is not null) provenance += " [" + keySource + "]";
        if (hintGenre is not null) provenance += ", hint gatunku: " + hintGenre;
        // Camelot notation, key source and genre hint reach the fragment only through the
        // provenance text.
        return new MetadataFragment(
            Bpm: bpm, Key: key, Confidence: confidence, Match: provenance);
    }

    /// <returns>Tonacja w zapisie angielskim („A#m” → „A# minor”, „C” → „C major”) albo <c>null</c>
    /// dla pustego tokenu.</returns>
    public static string? ExpandKey(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        var k = key.Trim();
        // Only a lowercase trailing m marks minor, and only when another character precedes it. So
        // "Am" gives "A minor", "F#" gives "F# major", "AM" gives "AM major" and "m" alone gives
        // "m major".
        var minor = k.Length > 1 && k.EndsWith('m');
        var tonic = minor ? k[..^1] : k;
        return tonic.Length == 0 ? null : minor ? tonic + " minor" : tonic + " major";
    }

    /// <summary>JSON od ostatniej linii stdoutu zaczynającej się od „{” do końca — proces może
    /// wypisać coś przed JSON-em.</summary>
    private static string? ExtractJson(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var lines = text.Split('\n');
        // The scan goes backwards and takes the last line that starts with a brace, together with
        // everything after it. For example, "loading\n{"a":1}\r\n" yields {"a":1}, and the final
        // Trim removes the carriage return.
        for (var i = lines.Length - 1; i >= 0; i--)
            if (lines[i].Trim().StartsWith('{')) return string.Join('\n', lines[i..]).Trim();
        return null;
    }

    /// <summary>Wyjątek domenowy dla nieudanego uruchomienia lokalnego; <paramref name="inputFault"/> —
    /// przyczyna po stronie pliku wejściowego (wtedy <see cref="AnalysisFileException"/> dla
    /// <paramref name="filePath"/>), bez niej <see cref="AnalysisIndistinctException"/>.</summary>
    internal static Exception LocalFailed(int exitCode, string? tail, string? inputFault, string? filePath)
    {
        var file = inputFault is null ? "" : "_file";
        // Keys are built from suffixes. No input fault and no tail gives
        // analysis_local_failed_no_output, and an input fault with a tail gives
        // analysis_local_failed_file.
        var key = "msg.err.analysis_local_failed" + file + (tail is null ? "_no_output" : "");
        var args = new List<(string, object?)> { ("exit_code", exitCode) };
        if (tail is not null) args.Add(("detail", tail));
        // The file argument carries the fault text from the decoder, while the path goes to the
        // exception itself.
        if (inputFault is not null) args.Add(("file", inputFault));
        return inputFault is null
            ? Of<AnalysisIndistinctException>(m => new AnalysisIndistinctException(m), key, args.ToArray())
            : Of<AnalysisFileException>(m => new AnalysisFileException(m, filePath), key, args.ToArray());
    }

    /// <summary>
    /// Returns the last non-empty line, trimmed, or null when the text is null or has no non-empty
    /// line.
    /// </summary>
    private static string? LastLine(string? text) =>
        text?.Split('\n', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?.Trim();

    private static string Trim(string text) => text.Length <= 200 ? text.Trim() : text[..200].Trim() + "…";

    /// <summary>Dzieli polecenie analizy na argumenty z obsługą cudzysłowów podwójnych — ścieżki
    /// ze spacjami.</summary>
    internal static string[] SplitCommand(string command)
    {
        var args = new List<string>();
        var current = new StringBuilder();
        var quoted = false;
        foreach (var c in command)
        {
            // Double quotes toggle quoting and are dropped from the output. Only spaces separate
            // arguments, so tabs stay inside an argument, and an unclosed quote runs to the end.
            if (c == '"') { quoted = !quoted; continue; }
            if (c == ' ' && !quoted)
            {
                // Runs of spaces produce no empty arguments; an empty or all-space command gives
                // an empty array, which AnalyzeLocalAsync rejects.
                if (current.Length > 0) { args.Add(current.ToString()); current.Clear(); }
                continue;
            }
            current.Append(c);
        }
        if (current.Length > 0) args.Add(current.ToString());
        return args.ToArray();
    }

    private (string? Command, string? Detail) ResolveLocalCommand(AnalyzerSettings s)
    {
        // Resolution order is off mode, then the explicit CLI, then the analysis directory, then
        // the venv interpreter, then a python found on PATH.
        if (s.Mode == "off") return (null, "tryb „off”");
        // w trybie cloud brak lokalnego narzędzia nie jest błędem
        var cloudMode = s.Mode == "cloud";
        // An explicit CLI always wins and is neither checked for existence nor passed to the tools
        // probe.
        if (!string.IsNullOrWhiteSpace(s.Cli)) return (s.Cli.Trim(), null);
        var analysisDir = Path.Combine(_analysisRoot!, "to-cloud-services");
        // In cloud mode a missing directory gives no detail text, so the UI shows no local error.
        if (!Directory.Exists(analysisDir)) return (null, cloudMode ? null : $"brak katalogu to-cloud-services w {_analysisRoot}");
        var venvPython = LocalAnalysisMetadataProvider.VenvPython(LocalAnalysisMetadataProvider.HomeDirectory);
        if (File.Exists(venvPython))
        {
            // When tools are not ready, both the command and the detail are null, so no reason is
            // shown unless the caller passes a note.
            if (!_toolsReady(venvPython)) return (null, null);
            // Quote wraps interpreter paths that contain spaces so that SplitCommand keeps them as
            // one argument.
            return (Quote(venvPython) + " -m analyzer", $"autodetekcja: venv analizy ({venvPython}), cwd: to-cloud-services");
        }
        var python = FindPython();
        if (python is null) return (null, "to-cloud-services jest, ale nie znalazłem pythona w PATH");
        if (!_toolsReady(python)) return (null, null);
        return (Quote(python) + " -m analyzer", $"autodetekcja: {python} -m analyzer (cwd: to-cloud-services)");
    }

    private static string Quote(string path) => path.Contains(' ') ? $"\"{path}\"" : path;

    private static string? FindPython()
    {
        // The name loop is outermost, so a preferred name found anywhere on PATH beats the other
        // name in an earlier directory. Windows tries python before python3 and .exe before .cmd,
        // while other systems try python3 first.
        foreach (var p in OperatingSystem.IsWindows() ? (string[])["python", "python3"] : ["python3", "python"])
            foreach (var dir in (AnalysisProcess.ToolPath(Environment.GetEnvironmentVariable("PATH"), OperatingSystem.IsMacOS()) ?? "")
                                .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
                foreach (var ext in OperatingSystem.IsWindows() ? (string[])[p + ".exe", p + ".cmd"] : [p])
                    try
                    {
                        // Surrounding quotes are stripped from PATH entries, and
                        // command-line-tools and Windows Store stubs are skipped rather than
                        // returned.
                        var candidate = Path.Combine(dir.Trim('"'), ext);
                        if (File.Exists(candidate) && !AnalysisProcess.IsCommandLineToolsStub(candidate)
                            && !AnalysisProcess.IsWindowsStoreStub(candidate)) return candidate;
                    }
                    catch (ArgumentException) { /* niepoprawna ścieżka w PATH — dalej */ }
        // A null here makes ResolveLocalCommand report that python was not found on PATH.
        return null;
    }
}
