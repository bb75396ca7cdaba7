/*
 * Keeps, per session name and track base name, which slot a downloaded file fills and where its
 * review stands, with the file's relative path and the attempt that produced it. Slot and
 * ReviewState are text limited to the constants of TrackSlot and TrackReviewState. The All lists
 * of both classes are read-only.
 */
namespace EvdaVo.HydraTION.Data;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

public sealed class SessionTrackState
{
    public required string SessionName { get; set; }
    public required string TrackBaseName { get; set; }

    /// <summary>Jedno z <see cref="TrackSlot"/>.</summary>
    public required string Slot { get; set; }

    /// <summary>Jedno z <see cref="TrackReviewState"/>.</summary>
    public required string ReviewState { get; set; }

    public DateTimeOffset? DecidedAt { get; set; }

    /// <summary>Ścieżka względna pliku slotu.</summary>
    public string? RelativePath { get; set; }

    /// <summary>Próba downloadu, która wytworzyła plik slotu; null, gdy nieznana.</summary>
    public string? AttemptId { get; set; }

    /// <summary>
    /// StateChangedAt is not nullable, unlike DecidedAt, so every row needs it set.
    /// </summary>
    public DateTimeOffset StateChangedAt { get; set; }
}

/// <summary>
/// Dopuszczone wartości <see cref="SessionTrackState.Slot"/>.
/// </summary>
public static class TrackSlot
{
    public const string Primary = "primary";
    public const string Alternative = "alternative";

    public static readonly IReadOnlyList<string> All = new[] { Primary, Alternative };
}

public static class TrackReviewState
{
    public const string Pending = "pending";
    public const string Accepted = "accepted";
    public const string Rejected = "rejected";
    public const string KeptBad = "kept_bad";

    public static readonly IReadOnlyList<string> All = new[]
    {
        Pending,
        Accepted,
        Rejected,
        KeptBad,
    };
}
