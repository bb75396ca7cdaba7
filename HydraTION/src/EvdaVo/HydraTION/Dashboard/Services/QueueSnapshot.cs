using System.Text.Json.Serialization;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>Lustro migawki kolejki dla HTTP — stan procesu zostaje w bibliotece, do przeglądarki leci JSON.</summary>
public sealed record QueueSnapshot(
    string Status,
    int Parallelism,
    bool AutoMetadata,
    int Pending,
    int Active,
    int Done,
    int MetadataPhase,
    IReadOnlyList<QueueItemSnapshot> Items,
    // Pełny rejestr zostaje w DTO, ale nie jest serializowany do przeglądarki.
    [property: JsonIgnore] IReadOnlyList<string> Log,
    string? Error,
    // Monotoniczny licznik wszystkich wpisów w rejestrze.
    long LogTotalAppended,
    QueuePauseState? Pause = null,
    IReadOnlyDictionary<long, string>? LogOccurrences = null,
    IReadOnlyList<ConsoleEntry>? LogEntries = null)
{
}
