namespace EvdaVo.HydraTION.KnownErrors;

/// <summary>
/// Reguła dopasowania wyjątku do wpisu katalogu. Wszystkie podane pola muszą pasować.
/// </summary>
/// <param name="ExceptionType">Pełna nazwa typu wyjątku (lub typu bazowego), opcjonalna.</param>
/// <param name="HResult">Opcjonalny kod HResult wyjątku.</param>
/// <param name="SocketErrorCode">Opcjonalny kod gniazda.</param>
/// <param name="SqliteErrorCode">Opcjonalny kod SQLite.</param>
/// <param name="MessageRegex">Opcjonalne wyrażenie na komunikat (z własnym limitem czasu).</param>
/// <param name="Location">Opcjonalny fragment etykiety miejsca wystąpienia błędu.</param>
public sealed record KnownErrorRule(
    string? ExceptionType = null,
    int? HResult = null,
    string? SocketErrorCode = null,
    int? SqliteErrorCode = null,
    string? MessageRegex = null,
    string? Location = null);

/// <summary>
/// Wpis katalogu znanych błędów.
/// </summary>
/// <param name="Code">Kod wpisu (format HYD-NNN).</param>
/// <param name="Title">Tytuł do baneru UI.</param>
/// <param name="Blocking">Czy błąd blokuje działanie.</param>
/// <param name="BlockedFeatures">Funkcje (wartości ze słownika) blokowane przez ten błąd.</param>
/// <param name="Match">Reguły dopasowania wyjątku.</param>
/// <param name="Knowledge">Procedura postępowania dla tego przypadku.</param>
/// <param name="LastKnownFix">Ostatnia znana poprawka, gdy znana.</param>
/// <param name="FirstSeen">Wersja, w której błąd pojawił się po raz pierwszy.</param>
public sealed record KnownErrorEntry(
    string Code,
    string Title,
    bool Blocking,
    IReadOnlyList<string> BlockedFeatures,
    IReadOnlyList<KnownErrorRule> Match,
    string Knowledge,
    KnownErrorFix? LastKnownFix,
    string FirstSeen);
