using System.Collections.Generic;

namespace EvdaVo.HydraTION.KnownErrors;

/// <summary>Zuletzt bekannte Lösung mit Text und Bezug.</summary>
public sealed record KnownErrorFix(string Text, string Ref);

/// <summary>Erkennungsregel; mehrere Felder in einer Regel verknüpft.</summary>
public sealed record KnownErrorRule(
    string? ExceptionType = null,
    int? HResult = null,
    string? SocketErrorCode = null,
    int? SqliteErrorCode = null,
    string? MessageRegex = null,
    string? Location = null);

/// <summary>Bekannter Fehler mit seinen Erkennungsregeln.</summary>
public sealed record KnownErrorEntry(
    string Code,
    string Title,
    bool Blocking,
    IReadOnlyList<string> BlockedFeatures,
    IReadOnlyList<KnownErrorRule> Match,
    string Knowledge,
    KnownErrorFix LastKnownFix,
    string FirstSeen,
    string? Intro = null,
    IReadOnlyList<string>? Actions = null);
