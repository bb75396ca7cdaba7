/*
 * Records single attempts against a TrackSource and lists the text values for an attempt's kind
 * and origin. CountsForRanking ranks every kind except WishlistEval, including null and unknown
 * strings. Alias builds the origin from the alias id, so id 7 gives "alias:7".
 */
namespace EvdaVo.HydraTION.Data;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

public sealed class TrackSourceAttempt
{
    public long Id { get; set; }
    /// <summary>
    /// SourceId refers to TrackSource.Id.
    /// </summary>
    public long SourceId { get; set; }
    public DateTimeOffset AttemptedAt { get; set; }

    /// <summary>
    /// Outcome starts as an empty string. Kind and Origin may stay null, and a null Kind still
    /// counts for ranking.
    /// </summary>
    public string Outcome { get; set; } = "";

    public string? Kind { get; set; }
    public string? Origin { get; set; }
}

/// <summary>Dopuszczone typy prób w <see cref="TrackSourceAttempt.Kind"/>.</summary>
public static class AttemptKind
{
    public const string NoMatch = "no_match";
    public const string TransferFailed = "transfer_failed";
    public const string Downloaded = "downloaded";

    /// <summary>Zapis z obserwacji dostawcy w wishliście.</summary>
    public const string WishlistEval = "wishlist_eval";

    /// <summary>
    /// Czy wiersz <paramref name="kind"/> wchodzi do rankingu. Wiersze obserwacji
    /// wishlisty go nie sterują.
    /// </summary>
    public static bool CountsForRanking(string? kind) => kind != WishlistEval;
}

/// <summary>Dopuszczone wartości <see cref="TrackSourceAttempt.Origin"/>.</summary>
public static class AttemptOrigin
{
    /// <summary>
    /// Queue and Manual are fixed origins, while alias origins are built per alias id.
    /// </summary>
    public const string Queue = "queue";
    public const string Manual = "manual";

    /// <summary>
    /// Pochodzenie próby wykonanej wariantem (aliasem) o danym id.
    /// </summary>
    public static string Alias(long aliasId) => $"alias:{aliasId}";

    /// <summary>
    /// Pochodzenie obserwacji dostawcy w wishliście. Wiersz ma
    /// <see cref="AttemptKind.WishlistEval"/>.
    /// </summary>
    public const string Wishlist = "wishlist";
}
