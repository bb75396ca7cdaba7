using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace EvdaVo.HydraTION.Data;

/// <summary>
/// Rodzaj targetu sesji (<see cref="SessionTemplate.TargetKind"/>): cała
/// playlista albo wybrane pozycje.
/// </summary>
public static class SessionTargetKind
{
    public const string Playlist = "playlist";
    public const string Selection = "selection";

    /// <summary>
    /// Lists every valid target kind; a new kind must be added both as a constant and here.
    /// </summary>
    public static readonly string[] All = { Playlist, Selection };
}

/// <summary>
/// Nazwy pól dozwolone w <see cref="DownloadSessionService.ApplyEditAsync"/>.
/// Każda edycja dopisuje wiersz do <see cref="DownloadSessionEdit"/>.
/// </summary>
public static class SessionEditField
{
    public const string Target = "target";
    public const string Filters = "filters";

    /// <summary>
    /// Listed in the ApplyEditAsync error message, so a field added here without a matching branch
    /// there would be named as allowed yet still rejected.
    /// </summary>
    public static readonly string[] All = { Target, Filters };
}

/// <summary>
/// Szablon sesji — pre-set filtrów i specyfikacja targetu.
/// </summary>
public sealed class SessionTemplate
{
    public long Id { get; set; }
    /// <summary>
    /// Required, so a template cannot be created through an object initializer without a name.
    /// </summary>
    public required string Name { get; set; }

    /// <summary>
    /// Rodzaj targetu ("playlist" albo "selection", <see cref="SessionTargetKind"/>).
    /// </summary>
    public string TargetKind { get; set; } = SessionTargetKind.Playlist;

    /// <summary>
    /// JSON opisu targetu, kształt zależny od <see cref="TargetKind"/>.
    /// </summary>
    public string Target { get; set; } = "{}";

    /// <summary>
    /// Pre-set filtrów (JSON).
    /// </summary>
    public string Filters { get; set; } = "{}";

    /// <summary>
    /// Neither timestamp is set by this type; callers fill them.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>
/// Cache zresolwowanego zestawu pozycji, keyed przez hash z
/// <see cref="IndexSnapshotService.ComputeContentHash"/> — ten sam zestaw
/// trafia w ten sam rekord.
/// </summary>
public sealed class ResolvedIndexCacheEntry
{
    /// <summary>SHA-256 hex (lowercase) zestawu wejściowego (klucz).</summary>
    public required string ContentHash { get; set; }

    /// <summary>JSON zserializowanych pozycji.</summary>
    public string Positions { get; set; } = "[]";

    /// <summary>
    /// Set to UtcNow when the entry is first inserted and never refreshed by GetOrCreateAsync, even
    /// when a later session reuses the entry.
    /// </summary>
    public DateTimeOffset ResolvedAt { get; set; }
}

/// <summary>
/// Sesja pobierania. Indeks jest zamrożony przez <see cref="IndexSnapshotHash"/>;
/// edycje mutują tylko <see cref="CurrentTarget"/> i <see cref="CurrentFilters"/>,
/// a sesje pochodne wskazują rodzica przez <see cref="DerivedFromSessionId"/>.
/// </summary>
public sealed class DownloadSession
{
    public long Id { get; set; }
    public long? TemplateId { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    /// <summary>
    /// Filled from BotVersion.Current at creation, so each session records the build that
    /// materialized it.
    /// </summary>
    public string BotVersion { get; set; } = "";
    /// <summary>
    /// Holds the filters as given at creation; later filter edits go to CurrentFilters and leave
    /// this value unchanged.
    /// </summary>
    public string FiltersSnapshot { get; set; } = "{}";
    /// <summary>
    /// Key of the ResolvedIndexCacheEntry holding the frozen positions; edits never rewrite it, so
    /// changing the set of items means deriving a new session.
    /// </summary>
    public required string IndexSnapshotHash { get; set; }

    /// <summary>
    /// Ostatnia edycja targetu (JSON); <c>null</c> = brak edycji targetu.
    /// </summary>
    public string? CurrentTarget { get; set; }

    /// <summary>
    /// Ostatnia edycja filtrów (JSON, ten sam kształt co <see cref="FiltersSnapshot"/>);
    /// <c>null</c> = brak edycji filtrów, używany <see cref="FiltersSnapshot"/>.
    /// </summary>
    public string? CurrentFilters { get; set; }

    /// <summary>
    /// Sesja, z której ta sesja została wyprowadzona; <c>null</c> = sesja pierwotna.
    /// </summary>
    public long? DerivedFromSessionId { get; set; }

    /// <summary>
    /// Katalog sesji na dysku.
    /// </summary>
    public string? SessionDirectory { get; set; }
}

/// <summary>
/// Wiersz dziennika edycji sesji — jeden na wywołanie
/// <see cref="DownloadSessionService.ApplyEditAsync"/>.
/// </summary>
public sealed class DownloadSessionEdit
{
    public long Id { get; set; }
    /// <summary>
    /// One session can have many edit rows; their order comes from Id and EditedAt.
    /// </summary>
    public long SessionId { get; set; }

    /// <summary>
    /// Nazwa edytowanego pola ("target" / "filters", <see cref="SessionEditField"/>).
    /// </summary>
    public string Field { get; set; } = SessionEditField.Target;

    public DateTimeOffset EditedAt { get; set; }
    /// <summary>
    /// Stored as passed by the caller; no shape is checked.
    /// </summary>
    public string Diff { get; set; } = "{}"; // JSON opisu edycji
}

/// <summary>
/// Wiersz kolejki pobierania w sesji.
/// </summary>
public sealed class QueueEntry
{
    public long Id { get; set; }
    public long SessionId { get; set; }
    /// <summary>
    /// Order of the entry within its session's queue.
    /// </summary>
    public int Position { get; set; }
    public string? SpotifyId { get; set; }
    public required string Title { get; set; }
    public string? Artist { get; set; }
    public int? DurationMs { get; set; }

    /// <summary>
    /// Nazwa playlisty źródłowej (provenance).
    /// </summary>
    public string? SourcePlaylistName { get; set; }

    public string? SourcePlaylistUrl { get; set; }
    /// <summary>
    /// Recorded in UTC, like HeartbeatUtc.
    /// </summary>
    public DateTimeOffset AddedAtUtc { get; set; }

    /// <summary>
    /// Worker, który przejął pozycję; <see cref="HeartbeatUtc"/> = jego ostatni sygnał.
    /// </summary>
    public string? ClaimedBy { get; set; }

    /// <summary>
    /// Null while no worker holds the entry.
    /// </summary>
    public DateTimeOffset? HeartbeatUtc { get; set; }
}

/// <summary>
/// Stany cyklu życia utworu (<see cref="Track.State"/>).
/// </summary>
public static class TrackState
{
    /// <summary>Poprawny target, bez prób pobrania.</summary>
    public const string Candidate = "candidate";

    /// <summary>Aktywny download w toku.</summary>
    public const string Downloading = "downloading";

    /// <summary>Nieudany download odłożony do ponowienia lub ręcznej weryfikacji.</summary>
    public const string Quarantine = "quarantine";

    /// <summary>Odrzucony.</summary>
    public const string Rejected = "rejected";

    /// <summary>Wybrane źródło zaakceptowane.</summary>
    public const string Accepted = "accepted";

    /// <summary>Tagi zapisane.</summary>
    public const string Tagged = "tagged";

    /// <summary>Eksport w toku.</summary>
    public const string Exporting = "exporting";

    /// <summary>
    /// Stan końcowy: utwór wyeksportowany.
    /// </summary>
    public const string Exported = "exported";

    /// <summary>Pełen zbiór poprawnych stanów.</summary>
    public static readonly string[] All =
    {
        Candidate, Downloading, Quarantine, Rejected, Accepted, Tagged, Exporting, Exported,
    };
}

/// <summary>
/// Stany źródła (<see cref="TrackSource.State"/>), niezależne od stanu utworu.
/// </summary>
public static class TrackSourceState
{
    /// <summary>Plik jest na dysku.</summary>
    public const string Materialized = "materialized";

    /// <summary>Kandydat, bez zapisanych prób.</summary>
    public const string Candidate = "candidate";

    /// <summary>Plik zaginął lub nie istniał przy skanie.</summary>
    public const string Stale = "stale";

    /// <summary>
    /// Źródło uznane za niedostępne.
    /// </summary>
    public const string Dead = "dead";

    /// <summary>Pełen zbiór poprawnych stanów.</summary>
    public static readonly string[] All = { Materialized, Candidate, Stale, Dead };
}

/// <summary>
/// Pochodzenie wartości metadanych (<see cref="TrackMetadataField.OriginKind"/>).
/// </summary>
public static class MetadataOriginKind
{
    /// <summary>Wartość od providera metadanych.</summary>
    public const string Provider = "provider";

    /// <summary>Wartość z analizy.</summary>
    public const string Analysis = "analysis";

    /// <summary>Wartość wpisana ręcznie.</summary>
    public const string Manual = "manual";

    /// <summary>Pełen zbiór poprawnych rodzajów pochodzenia.</summary>
    public static readonly string[] All = { Provider, Analysis, Manual };
}

/// <summary>
/// Utwór — jednostka, którą selekcja może pobierać, tagować i eksportować.
/// Stan w <see cref="State"/> (<see cref="TrackState"/>).
/// </summary>
public sealed class Track
{
    public long Id { get; set; }
    public string? SpotifyId { get; set; }
    public required string Title { get; set; }
    public string? Artist { get; set; }
    public int? DurationMs { get; set; }
    /// <summary>
    /// Stored as plain text; only values from TrackState.All are meant to appear here.
    /// </summary>
    public string State { get; set; } = TrackState.Candidate;
    public string? ManagerTrackId { get; set; }
    public DateTimeOffset? ExportedAt { get; set; }
    /// <summary>
    /// Raw bytes, unlike the lowercase hex string used by the session cache key.
    /// </summary>
    public byte[]? ContentHash { get; set; }

    /// <summary>
    /// Zaakceptowane źródło (<see cref="TrackSource.Id"/>).
    /// </summary>
    public long? AcceptedSourceId { get; set; }
}

/// <summary>
/// Profil stylu DJ-skiego utworu.
/// </summary>
public sealed class TrackDjStyleProfile
{
    /// <summary>
    /// No key is declared in this type; how rows per track are keyed and which IsDefault wins is
    /// set up outside this type.
    /// </summary>
    public long TrackId { get; set; }
    public required string Style { get; set; }
    public int? Strength { get; set; }
    public int? Energy { get; set; }
    public int? Rate { get; set; }
    public string? SetTime { get; set; }
    public bool IsDefault { get; set; }
}

/// <summary>
/// Źródło kandydujące dla utworu (<see cref="Track"/>) wraz z historią prób
/// pobrania (<see cref="Attempts"/>, <see cref="LastAttemptAt"/>) i ścieżką
/// pliku (<see cref="FilePath"/>). Jeden utwór może mieć wiele źródeł.
/// </summary>
public sealed class TrackSource
{
    public long Id { get; set; }
    public long TrackId { get; set; }
    /// <summary>
    /// Defaults to "soulseek" when the caller sets no kind.
    /// </summary>
    public string Kind { get; set; } = "soulseek";
    /// <summary>
    /// Locator is JSON whose meaning depends on Kind.
    /// </summary>
    public string Locator { get; set; } = "{}";
    public long? ExpectedBytes { get; set; }
    public int? ExpectedDurationMs { get; set; }
    /// <summary>
    /// Attempts and Successes are counters; the ordered history lives in TrackSourceAttempt rows.
    /// </summary>
    public int Attempts { get; set; }
    public int Successes { get; set; }
    public DateTimeOffset? LastAttemptAt { get; set; }
    public DateTimeOffset? LastSuccessAt { get; set; }
    public string? LastOutcome { get; set; }
    /// <summary>
    /// ExtinguishedAt and LastExtinguishedAt are kept as two separate values, so clearing one does
    /// not lose the other.
    /// </summary>
    public DateTimeOffset? ExtinguishedAt { get; set; }
    public DateTimeOffset? LastExtinguishedAt { get; set; }
    public string? FilePath { get; set; }
    /// <summary>
    /// Independent of Track.State; a source can be stale or dead while its track is accepted.
    /// </summary>
    public string State { get; set; } = TrackSourceState.Candidate;
    /// <summary>
    /// Null when the source is not tied to any session.
    /// </summary>
    public long? SessionId { get; set; }
}

/// <summary>
/// Pojedyncza próba pobrania źródła; w odróżnieniu od licznika
/// <see cref="TrackSource.Attempts"/> zachowuje kolejność prób (<see cref="Id"/>).
/// </summary>
public sealed class TrackSourceAttempt
{
    public long Id { get; set; }
    public long SourceId { get; set; }
    public DateTimeOffset AttemptedAt { get; set; }
    /// <summary>
    /// Free text; empty when no outcome was recorded.
    /// </summary>
    public string Outcome { get; set; } = "";
}

/// <summary>
/// Obserwacja metadanych utworu od providera — identyfikator po stronie
/// providera w <see cref="ProviderRef"/>, surowe dane w <see cref="Payload"/>.
/// </summary>
public sealed class MetadataObservation
{
    public long Id { get; set; }
    public long TrackId { get; set; }
    public string Provider { get; set; } = "";
    public string? ProviderRef { get; set; }
    public string Payload { get; set; } = "{}";
    public DateTimeOffset ObservedAt { get; set; }
    /// <summary>
    /// Null when the provider gave no confidence.
    /// </summary>
    public double? Confidence { get; set; }
}

/// <summary>
/// Zatwierdzona wartość pola metadanych utworu; pochodzenie w
/// <see cref="OriginId"/> + <see cref="OriginKind"/>.
/// </summary>
public sealed class TrackMetadataField
{
    public long TrackId { get; set; }
    /// <summary>
    /// Values are stored as strings whatever the field type.
    /// </summary>
    public string Field { get; set; } = "";
    public string Value { get; set; } = "";
    /// <summary>
    /// With OriginKind Provider this can point at a MetadataObservation; null when the value has no
    /// recorded source row.
    /// </summary>
    public long? OriginId { get; set; }
    public string OriginKind { get; set; } = MetadataOriginKind.Provider;
    public DateTimeOffset ApprovedAt { get; set; }
    /// <summary>
    /// Null until the approved value has been written out.
    /// </summary>
    public DateTimeOffset? WrittenAt { get; set; }
}
