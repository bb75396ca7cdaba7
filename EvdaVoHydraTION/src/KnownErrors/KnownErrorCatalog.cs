/*
 * Matches a failure against a catalog of known errors that is loaded from JSON, either the
 * embedded file or any stream. The constructor validates each entry, rejects duplicate codes and
 * compiles each rule's message pattern once. Match walks the exception's inner-exception chain and
 * the elements of any AggregateException. At each level it checks the exception's own catalog code
 * first and then every rule. A blocking entry beats a regular one, and any failure during matching
 * yields null. A depth cap stops the walk, and each stop is counted in a thread-safe total for the
 * whole catalog.
 */
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using EvdaVo.HydraTION.I18n;

namespace EvdaVo.HydraTION.KnownErrors;

/// <summary>Katalog znanych błędów: dopasowuje wyjątek (wraz z łańcuchem przyczyn i agregatami) do wpisu z kodem HYD-000,
/// tytułem i wiedzą. Wpis blokujący ma pierwszeństwo przed zwykłym.</summary>
public sealed class KnownErrorCatalog
{
    /// <summary>Dozwolone funkcje w polu <c>BlockedFeatures</c> wpisu — zamknięty słownik.</summary>
    public static readonly string[] Features = ["pobieranie", "metadane", "eksport", "Cosine", "odtwarzacz", "analiza"];

    /// <summary>Maksymalna głębokość drążenia w łańcuch przyczyn i w zbiory wyjątków (<see cref="AggregateException"/>) — chroni przed zapętleniem na zepsutym łańcuchu.</summary>
    private const int MaxDepth = 16;

    /// <summary>Limit czasu dopasowania wzorca komunikatu (<c>MessageRegex</c>).</summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(100);

    /// <summary>Opcje serializatora katalogu: nazwy pól w camelCase, bez rozróżniania wielkości liter.</summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Katalog pusty — żaden błąd nie jest znany.</summary>
    public static KnownErrorCatalog Empty { get; } = new([]);

    /// <summary>Wszystkie znane błędy, w kolejności z katalogu (kopia tylko do odczytu).</summary>
    public IReadOnlyList<KnownErrorEntry> Entries => [.. _entries.Select(e => e.entry)];

    /// <summary>Wpisy w kolejności z pliku, każdy z regułami i ich skompilowanymi wzorcami.</summary>
    private readonly List<(KnownErrorEntry entry, List<(KnownErrorRule rule, Regex? regex)> rules)> _entries = [];

    /// <summary>Wpisy według kodu HYD-000.</summary>
    private readonly Dictionary<string, KnownErrorEntry> _byCode = new(StringComparer.Ordinal);

    /// <summary>Sprawdź i przygotuj wpisy katalogu: format i niepowtarzalność kodu, tytuł i wiedza, niepuste reguły, słownik funkcji,
    /// pola strukturalne wpisów blokujących, wzorce wyrażeń regularnych (CultureInvariant, NonBacktracking, limit czasu).</summary>
    public KnownErrorCatalog(IEnumerable<KnownErrorEntry> entries)
    {
        // Entries keep the order they have in the source, and that order later decides which of
        // several matching entries wins.
        foreach (KnownErrorEntry entry in entries)
        {
            // Validation runs before registration, so one bad entry aborts the whole constructor
            // and no partial catalog is ever returned.
            Validate(entry);

            // Duplicate codes are compared ordinally and case-sensitively, so "HYD-001" given
            // twice throws, while a differently cased code would already have failed the pattern
            // check in Validate.
            if (!_byCode.TryAdd(entry.Code, entry))
            {
                throw new InvalidOperationException($"Katalog znanych błędów: kod {entry.Code} występuje dwa razy.");
            }

            // A pattern that does not parse, or that uses a construct NonBacktracking cannot
            // handle (such as a backreference or lookaround), throws here and aborts construction.
            // Rules without a pattern keep a null regex and skip the message test.
            List<(KnownErrorRule, Regex?)> rules = [.. entry.Match.Select(rule => (rule, (Regex?)
                (rule.MessageRegex == null ? null : new Regex(rule.MessageRegex, RegexOptions.CultureInvariant | RegexOptions.NonBacktracking, RegexTimeout))))];

            _entries.Add((entry, rules));
        }
    }

    /// <summary>Wczytaj katalog osadzony w zestawie.</summary>
    public static KnownErrorCatalog LoadEmbedded()
    {
        using Stream stream = OpenEmbedded();
        // A missing resource throws from OpenEmbedded and is not caught here; LoadOrEmpty is the
        // variant that falls back to an empty catalog.
        return Parse(stream);
    }

    /// <summary>Strumień osadzonego pliku known-errors.json.</summary>
    public static Stream OpenEmbedded() =>
        Assembly.GetExecutingAssembly().GetManifestResourceStream($"{typeof(KnownErrorCatalog).Namespace}.known-errors.json")
            ?? throw new InvalidOperationException("Brak osadzonego katalogu known-errors.json.");

    /// <summary>Wczytaj katalog ze strumienia; przy błędzie zwróć katalog pusty, a błąd przekaż w <paramref name="error"/>.</summary>
    public static KnownErrorCatalog LoadOrEmpty(Func<Stream> open, out Exception? error)
    {
        // Opening, deserialization, validation and regex compilation are all covered, so any of
        // them yields Empty together with the cause.
        try
        {
            using Stream stream = open();
            // Set before Parse because an out parameter must be assigned on every path; if Parse
            // throws, the catch below overwrites it.
            error = null;
            return Parse(stream);
        }
        catch (Exception exception)
        {
            error = exception;
            return Empty;
        }
    }

    /// <summary>Czytaj dowolny katalog ze strumienia (o wzorcu camelCase, jak plik wbudowany).</summary>
    public static KnownErrorCatalog Parse(Stream json)
    {
        // A JSON literal null deserializes to null and becomes an empty catalog instead of an
        // error.
        return new(JsonSerializer.Deserialize<List<KnownErrorEntry>>(json, Json) ?? []);
    }

    /// <summary>Pierwszy znany błąd pasujący do tego wyjątku i lokalizacji, szukany wzdłuż łańcucha przyczyn i wewnątrz zbiorów wyjątków.
    /// Wpis blokujący ma pierwszeństwo. Błąd podczas samego dopasowania daje <c>null</c>.</summary>
    public KnownErrorEntry? Match(Exception exception, string location)
    {
        return Match(exception, location, out _);
    }

    /// <summary>Wersja <see cref="Match(Exception,string)"/> zgłaszająca przekroczenie progu <see cref="MaxDepth"/>.</summary>
    public KnownErrorEntry? Match(Exception exception, string location, out bool depthLimitReached)
    {
        // The depth flag is created per call, so concurrent calls do not share it; only the hit
        // counter is shared, and it uses Interlocked.
        DepthLimit limit = new();

        try
        {
            // The walk starts at depth 0, so for example the chain A → B → C examines A at 0, B at
            // 1 and C at 2.
            return MatchTree(exception, location, 0, limit);
        }
        catch
        {
            // The catch swallows every failure, including unexpected ones in the walk itself, so
            // callers never see an exception from matching.
            return null; // katalog nie może zaszkodzić monitorowi
        }
        finally
        {
            // Assigned in finally so the flag is reported even when the walk threw and null is
            // returned.
            depthLimitReached = limit.Reached;
        }
    }

    /// <summary>Ile razy w tym katalogu przekroczono próg <see cref="MaxDepth"/>.</summary>
    public long DepthLimitHits => Interlocked.Read(ref _depthLimitHits);
    /// <summary>
    /// Accumulates across all Match calls on this instance. One call can add several hits, one for
    /// each aggregate branch that reaches the cap.
    /// </summary>
    private long _depthLimitHits;

    /// <summary>
    /// Drąży łańcuch przyczyn. Wpis blokujący zwracany jest od razu; w przeciwnym razie zostaje pierwszy znaleziony.
    /// Na agregacie drążenie przechodzi do jego elementów: blokujący wynik elementów wygrywa, a zwykły liczy się tylko wtedy,
    /// gdy wyżej nic nie znaleziono.
    /// </summary>
    private KnownErrorEntry? MatchTree(Exception exception, string location, int depth, DepthLimit limit)
    {
        KnownErrorEntry? keep = null;

        for (Exception? current = exception; current != null;)
        {
            // Levels at depths 0 through 15 are examined. A 17th level stops the walk, and the
            // best regular match found so far is kept.
            if (depth >= MaxDepth)
            {
                Interlocked.Increment(ref _depthLimitHits);
                limit.Reached = true;
                break;
            }

            KnownErrorEntry? found = MatchLevel(current, location);

            if (found?.Blocking == true)
            {
                return found;
            }

            // Only the outermost regular match is kept; deeper regular matches are ignored, though
            // a deeper blocking one still returns early.
            keep ??= found;

            // The walk does not continue into the aggregate's InnerException separately, because
            // that exception is one of the elements examined below.
            if (current is AggregateException aggregate)
            {
                KnownErrorEntry? fromElements = MatchElements(aggregate, location, depth + 1, limit);

                // Example: the aggregate itself matched regular HYD-010, and its elements all gave
                // regular HYD-020, so HYD-010 is returned. If one element gave a blocking entry,
                // that entry is returned instead.
                return fromElements?.Blocking == true ? fromElements : keep ?? fromElements;
            }

            current = current.InnerException;
            depth++;
        }

        return keep;
    }

    /// <summary>Dopasowanie elementów agregatu: wpis blokujący wygrywa; poza tym wynik jest tylko wtedy,
    /// gdy wszystkie elementy dały wpis o tym samym kodzie.</summary>
    private KnownErrorEntry? MatchElements(AggregateException aggregate, string location, int depth, DepthLimit limit)
    {
        // An aggregate with no elements contributes nothing, so the caller falls back to what it
        // already kept.
        if (aggregate.InnerExceptions.Count == 0)
        {
            return null;
        }

        KnownErrorEntry? first = null;
        bool consistent = true;

        // Every element starts at the same depth, one below the aggregate, so siblings do not use
        // up each other's depth.
        foreach (Exception element in aggregate.InnerExceptions)
        {
            KnownErrorEntry? found = MatchTree(element, location, depth, limit);

            if (found?.Blocking == true)
            {
                // A blocking element ends the loop at once, even if earlier elements already broke
                // consistency.
                return found;
            }

            // Example: elements giving HYD-001 and HYD-001 yield HYD-001, while HYD-001 and an
            // element with no match, or HYD-001 and HYD-002, yield null.
            if (found == null || first != null && first.Code != found.Code)
            {
                consistent = false;
            }

            first ??= found;
        }

        return consistent ? first : null;
    }

    /// <summary>Dopasowanie jednego poziomu: wyjątek z kodem z katalogu rozstrzyga sam; w przeciwnym razie pierwszy pasujący wpis blokujący,
    /// a gdy takiego brak — pierwszy pasujący.</summary>
    private KnownErrorEntry? MatchLevel(Exception e, string location)
    {
        // A code carried by the exception wins without evaluating any rule. A code that is absent
        // from the catalog falls through to normal rule matching.
        if (e is KnownErrorException coded && _byCode.TryGetValue(coded.Code, out KnownErrorEntry? byOwnCode))
        {
            return byOwnCode;
        }

        // Every entry is tested, not just up to the first hit, because a later blocking entry must
        // be able to beat an earlier regular one.
        List<KnownErrorEntry> hits = [.. _entries
            .Where(x => x.rules.Any(r => SafeMatches(r.rule, r.regex, e, location)))
            .Select(x => x.entry)];

        // Among several hits, the first blocking entry in source order wins; otherwise the first
        // entry in source order wins.
        return hits.FirstOrDefault(h => h.Blocking) ?? hits.FirstOrDefault();
    }

    /// <summary>Dopasowanie reguły, w którym każdy wyjątek oznacza brak dopasowania.</summary>
    private static bool SafeMatches(KnownErrorRule rule, Regex? regex, Exception e, string location)
    {
        try
        {
            // A failing rule evaluation counts as no match for that rule only, so the remaining
            // rules and entries are still tried.
            return Matches(rule, regex, e, location);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Reguła pasuje, gdy zgadzają się wszystkie jej określone pola: typ wyjątku (także bazowy), HResult,
    /// kod gniazda, kod SQLite, fragment lokalizacji i wzorzec komunikatu.</summary>
    private static bool Matches(KnownErrorRule rule, Regex? regex, Exception e, string location)
    {
        // Compared by full name along the base-type chain, so a rule naming System.IO.IOException
        // also matches a FileNotFoundException.
        if (rule.ExceptionType != null && !IsOfType(e.GetType(), rule.ExceptionType))
        {
            return false;
        }

        if (rule.HResult.HasValue)
        {
            int hresult = rule.HResult.Value;
            
            if (e.HResult != hresult)
            {
                return false;
            }
        }

        // The code is compared by its enum name as text, so the catalog must spell it exactly as
        // SocketError does, for example "ConnectionRefused".
        if (rule.SocketErrorCode != null && (e is not SocketException socket || socket.SocketErrorCode.ToString() != rule.SocketErrorCode))
        {
            return false;
        }

        if (rule.SqliteErrorCode.HasValue)
        {
            int sqlite = rule.SqliteErrorCode.Value;
            
            if (e is not SqliteException sqliteException || sqliteException.SqliteErrorCode != sqlite)
            {
                return false;
            }
        }

        // The location test is an ordinal, case-sensitive substring test, so a rule fragment
        // "Import" does not match the location "import/run".
        if (rule.Location != null && !location.Contains(rule.Location, StringComparison.Ordinal))
        {
            return false;
        }

        if (regex != null)
        {
            try
            {
                // The pattern may match anywhere in the message unless the pattern itself anchors
                // it.
                if (!regex.IsMatch(e.Message))
                {
                    return false;
                }
            }
            catch (RegexMatchTimeoutException)
            {
                return false; // przekroczony limit czasu: reguła nie pasuje
            }
        }

        return true;
    }

    /// <summary>Sprawdź, czy typ wyjątku lub któryś z jego typów bazowych ma podaną pełną nazwę.</summary>
    private static bool IsOfType(Type type, string fullName)
    {
        // Walks up to Object, so a rule naming System.Exception matches every exception.
        for (Type? current = type; current != null; current = current.BaseType)
        {
            if (current.FullName == fullName)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Poprawność wpisu katalogu: niepoprawny kod, brak tytułu lub wiedzy, pusta reguła, nieznana funkcja
    /// albo wpis blokujący bez pól strukturalnych kończą się wyjątkiem.</summary>
    private static void Validate(KnownErrorEntry e)
    {
        // A null code is tested as an empty string, so it fails the pattern and reports the same
        // error as a malformed code.
        if (!Regex.IsMatch(e.Code ?? "", "^HYD-\\d{3}$"))
        {
            throw new InvalidOperationException($"Katalog znanych błędów: niepoprawny kod „{e.Code}” (wzór HYD-000).");
        }

        if (string.IsNullOrWhiteSpace(e.Title) || string.IsNullOrWhiteSpace(e.Knowledge))
        {
            throw new InvalidOperationException($"Katalog znanych błędów: {e.Code} bez tytułu albo wiedzy.");
        }

        // A non-blocking entry may have an empty rule list. It then matches only through an
        // exception that carries its code.
        if (e.Match == null || e.Match.Any(r => r == new KnownErrorRule(null, null, null, null, null, null))) // reguła musi określać co najmniej jedno pole
        {
            throw new InvalidOperationException($"Katalog znanych błędów: {e.Code} z pustą regułą dopasowania.");
        }

        // Feature names are compared exactly against Features, so casing and spelling must match
        // one of its listed values.
        if (e.BlockedFeatures.FirstOrDefault(f => Array.IndexOf(Features, f) < 0) is { } unknownFeature)
        {
            throw new InvalidOperationException(
                $"Katalog znanych błędów: {e.Code} — funkcja „{unknownFeature}” spoza słownika.");
        }

        if (e.Blocking)
        {
            // A blocking entry needs every rule to test at least one of HResult, socket code or
            // SQLite code; matching on only type, location or message is rejected.
            if (e.Match.Count == 0 || e.Match.Any(r => r.HResult == null && r.SocketErrorCode == null && r.SqliteErrorCode == null))
            {
                throw new InvalidOperationException(
                    $"Katalog znanych błędów: {e.Code} jest blokujący, ale nie ma reguł albo ma regułę bez pola strukturalnego (HResult, kod gniazda, kod SQLite).");
            }
        }
    }

    /// <summary>Znacznik przekroczenia progu <see cref="MaxDepth"/> podczas jednego dopasowania.</summary>
    private sealed class DepthLimit
    {
        /// <summary>
        /// A plain field is enough because each instance lives within a single Match call.
        /// </summary>
        public bool Reached;
    }
}
