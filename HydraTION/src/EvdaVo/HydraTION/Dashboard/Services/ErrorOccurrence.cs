namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>
/// Jeden zarejestrowany wyjątek: kiedy, gdzie, jego typ, stos, stan systemu i opis znanego błędu.
/// </summary>
public sealed record ErrorOccurrence(string Id, string Kind, DateTimeOffset AtUtc, string Location,
    string ExceptionType, string Message, string StackTrace, string Source, int HResult,
    IReadOnlyList<string> InnerExceptions, SystemSample System, IReadOnlyList<string> LastLog,
    int Count = 1, string? UserKind = null, string? UserDescription = null, string? Feature = null,
    bool Modal = true, string? Code = null, string? Title = null, string? Knowledge = null,
    string? FixText = null, string? FixRef = null, IReadOnlyList<string>? BlockedFeatures = null,
    IReadOnlyList<InnerExceptionDetail>? InnerDetails = null, string? DedupKey = null, string? Intro = null,
    IReadOnlyList<string>? Actions = null, int? ResumeFailures = null);

/// <summary>Szczegóły jednego wyjątku wewnętrznego.</summary>
public sealed record InnerExceptionDetail(string? Type, string? Message, string? TargetSite, string? StackTrace);
