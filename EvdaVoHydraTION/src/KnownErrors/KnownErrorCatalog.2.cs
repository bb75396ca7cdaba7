/*
 * Maps an exception and its InnerException chain to a known-error entry. Parse turns a JSON
 * stream, usually the embedded resource, into a catalog. The constructor validates each entry,
 * rejects duplicate codes and compiles message regexes once. Match walks the chain and resolves
 * each level either by an explicit code or by the compiled rules. It returns the first blocking
 * hit, or else the outermost non-blocking one.
 */
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace EvdaVo.HydraTION.KnownErrors;

/// <summary>
/// Katalog znanych błędów. Przypisuje wyjątek (wraz z łańcuchem InnerException) do wpisu katalogu:
/// KnownErrorException daje pewny kod; pozostałe wyjątki dopasowują reguły (typ, HResult,
/// SocketErrorCode, kod SQLite, lokalizacja, regex na komunikacie). Wpisy blokujące mają pierwszeństwo.
/// </summary>
public sealed class KnownErrorCatalog
{
    /// <summary>
    /// Validate checks every BlockedFeatures value against this list, using an exact,
    /// case-sensitive comparison.
    /// </summary>
    public static readonly string[] Features =
    {
        "pobieranie", "metadane", "eksport", "Cosine", "odtwarzacz", "analiza",
    };

    /// <summary>
    /// Time limit for each message-regex match; Matches treats reaching it as the rule not
    /// matching.
    /// </summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(100);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Entries in load order, each paired with its rules; a rule's regex is precompiled, or null
    /// when the rule has no MessageRegex.
    /// </summary>
    private readonly List<(KnownErrorEntry Entry, List<(KnownErrorRule Rule, Regex? Regex)> Compiled)> _entries = [];
    /// <summary>
    /// Ordinal code index, used to reject duplicate codes and to resolve KnownErrorException codes
    /// directly.
    /// </summary>
    private readonly Dictionary<string, KnownErrorEntry> _byCode = new(StringComparer.Ordinal);

    /// <summary>Pusty katalog (bez wpisów).</summary>
    public static KnownErrorCatalog Empty { get; } =
        new KnownErrorCatalog(Array.Empty<KnownErrorEntry>());

    /// <summary>Wpisy katalogu w kolejności wczytania.</summary>
    public IReadOnlyList<KnownErrorEntry> Entries => [.. _entries.Select(e => e.Entry)];

    public KnownErrorCatalog(IEnumerable<KnownErrorEntry> entries)
    {
        foreach (var entry in entries)
        {
            // Validation runs before the entry is indexed, so an invalid entry throws and no
            // catalog is produced.
            Validate(entry);
            if (!_byCode.TryAdd(entry.Code, entry))
                throw new InvalidOperationException(
                    $"Katalog znanych błędów: kod {entry.Code} występuje dwa razy.");

            // A malformed pattern makes the Regex constructor throw here, failing the whole load
            // rather than failing later during matching.
            var rules = entry.Match
                .Select(r => (Rule: r, Regex: r.MessageRegex is null
                    ? null
                    : new Regex(r.MessageRegex,
                        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking, RegexTimeout)))
                .ToList();
            _entries.Add((entry, rules));
        }
    }

    /// <summary>Ładuje osadzony w zestawie known-errors.json. Wadliwy zasób → wyjątek wykonania.</summary>
    public static KnownErrorCatalog LoadEmbedded()
    {
        using var stream = OpenEmbedded();
        return Parse(stream);
    }

    /// <summary>Otwiera osadzony zasób katalogu.</summary>
    public static Stream OpenEmbedded()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // A null result, meaning no resource under this exact manifest name, is turned into an
        // exception.
        return assembly.GetManifestResourceStream("EvdaVo.HydraTION.KnownErrors.known-errors.json")
            ?? throw new InvalidOperationException("Brak osadzonego katalogu known-errors.json.");
    }

    /// <summary>Ładuje katalog ze źródła albo zwraca Empty (błąd odczytu podany wyjściowo).</summary>
    public static KnownErrorCatalog LoadOrEmpty(Func<Stream> open, out Exception? error)
    {
        try
        {
            // Any failure here is caught below and reported through error alongside the Empty
            // catalog. That covers opening the stream, JSON parsing and validation in the
            // constructor.
            using var stream = open();
            error = null;
            return Parse(stream);
        }
        catch (Exception ex)
        {
            error = ex;
            return Empty;
        }
    }

    /// <summary>Parsuje katalog z JSON. Wadliwy dokument → wyjątek wykonania.</summary>
    public static KnownErrorCatalog Parse(Stream json)
    {
        // A document that is literally null deserializes to null and yields an empty catalog; Web
        // defaults match property names case-insensitively.
        var entries = JsonSerializer.Deserialize<List<KnownErrorEntry>>(json, Json)
            ?? new List<KnownErrorEntry>();
        return new KnownErrorCatalog(entries);
    }

    /// <summary>Wpis katalogu, do którego pasuje wyjątek lub null, gdy żaden wpis się nie dopasowuje.</summary>
    public KnownErrorEntry? Match(Exception exception, string location)
    {
        // Holds the first non-blocking match, which belongs to the outermost exception that
        // matched anything.
        KnownErrorEntry? soft = null;
        try
        {
            for (Exception? e = exception; e is not null; e = e.InnerException)
            {
                KnownErrorEntry? best;
                // An explicit code wins only when the catalog knows it; an unknown code falls
                // through to rule matching like any other exception.
                if (e is KnownErrorException cad && _byCode.TryGetValue(cad.Code, out var code))
                {
                    best = code;
                }
                else
                {
                    // An entry matches when any one of its rules matches; within a rule, every
                    // field that is set must hold.
                    var matches = _entries
                        .Where(x => x.Compiled.Any(r => Matches(r.Rule, r.Regex, e, location)))
                        .Select(x => x.Entry)
                        .ToList();
                    // Among the entries matching this level, the first blocking one in load order
                    // beats earlier non-blocking ones.
                    best = matches.FirstOrDefault(x => x.Blocking) ?? matches.FirstOrDefault();
                }

                if (best is null) continue;
                // Example: the outer exception matches non-blocking HYD-001 and its inner
                // exception matches blocking HYD-002, so the loop returns HYD-002 at the inner
                // level.
                if (best.Blocking) return best;
                soft ??= best;
            }
        }
        catch
        {
            // Dopasowanie nigdy nie przerywa obsługi błędu.
        }

        // If anything throws during the walk, the catch keeps the error from propagating and the
        // non-blocking match found so far is returned.
        return soft;
    }

    private static bool Matches(KnownErrorRule rule, Regex? regex, Exception e, string location)
    {
        if (rule.ExceptionType is not null && !IsOfType(e.GetType(), rule.ExceptionType))
            return false;
        if (rule.HResult is { } hr && e.HResult != hr)
            return false;
        if (rule.SocketErrorCode is not null)
        {
            // The socket code is compared by its SocketError enum name, for example
            // ConnectionRefused, not by its number.
            if (e is not SocketException s || s.SocketErrorCode.ToString() != rule.SocketErrorCode)
                return false;
        }
        if (rule.SqliteErrorCode is { } se && (e is not SqliteException sq || sq.SqliteErrorCode != se))
            return false;
        // Location is an ordinal substring test against the label the caller passed.
        if (rule.Location is not null && !location.Contains(rule.Location, StringComparison.Ordinal))
            return false;
        if (regex is not null)
        {
            try
            {
                if (!regex.IsMatch(e.Message)) return false;
            }
            catch (RegexMatchTimeoutException)
            {
                return false; // przekroczony limit czasu — reguła nie pasuje
            }
        }
        return true;
    }

    private static bool IsOfType(Type type, string fullName)
    {
        // Walks the base-class chain, so a rule naming a base type also matches derived
        // exceptions; interfaces are not checked.
        for (var t = type; t is not null; t = t.BaseType)
        {
            if (t.FullName == fullName)
                return true;
        }
        return false;
    }

    private static void Validate(KnownErrorEntry entry)
    {
        // A null code is tested as an empty string, so it fails the pattern instead of throwing.
        if (!Regex.IsMatch(entry.Code ?? "", @"^HYD-\d{3}$"))
            throw new InvalidOperationException(
                $"Katalog znanych błędów: niepoprawny kod „{entry.Code}” (wzór HYD-000).");
        if (string.IsNullOrWhiteSpace(entry.Title) || string.IsNullOrWhiteSpace(entry.Knowledge))
            throw new InvalidOperationException(
                $"Katalog znanych błędów: {entry.Code} bez tytułu albo wiedzy.");
        // Record equality with a default rule rejects a rule whose fields are all null, since
        // Matches would accept every exception for it.
        if (entry.Match is null || entry.Match.Any(r => r == new KnownErrorRule()))
            throw new InvalidOperationException(
                $"Katalog znanych błędów: {entry.Code} z pustą regułą dopasowania.");
        var bad = entry.BlockedFeatures.FirstOrDefault(f => !Features.Contains(f));
        if (bad is not null)
            throw new InvalidOperationException(
                $"Katalog znanych błędów: {entry.Code} — funkcja „{bad}” spoza słownika.");
        // Wpis blokujący musi mieć reguły, a każda z nich pole strukturalne (HResult / SocketErrorCode / SqliteErrorCode).
        if (entry.Blocking && (entry.Match.Count == 0 || entry.Match.Any(r =>
                r.HResult is null && r.SocketErrorCode is null && r.SqliteErrorCode is null)))
            throw new InvalidOperationException(
                $"Katalog znanych błędów: {entry.Code} jest blokujący, ale nie ma reguł albo ma regułę bez pola strukturalnego (HResult, kod gniazda, kod SQLite).");
    }
}
