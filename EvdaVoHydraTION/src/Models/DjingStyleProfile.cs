/*
 * Holds a style profile and derives two things from it: a matching key, and a copy with
 * out-of-range levels cleared for export. WithinScales returns a new record and leaves the
 * original unchanged.
 */
namespace EvdaVo.HydraTION.Models;

/// <summary>
/// Profil stylu: nazwa, siła, energia, tempo oraz czas seta.
/// StyleId/SetTimeId to identyfikatory; bez StyleId dopasowanie odbywa się po nazwie.
/// </summary>
public sealed record DjingStyleProfile(
    string Style,
    int? Strength = null,
    int? Energy = null,
    int? Rate = null,
    string? SetTime = null,
    bool IsDefault = false,
    string? StyleId = null,
    string? SetTimeId = null)
{
    /// <summary>
    /// An empty or whitespace StyleId falls back to the name, and the distinct prefixes keep
    /// id-based and name-based keys apart.
    /// </summary>
    public string IdentityKey() =>
        string.IsNullOrWhiteSpace(StyleId)
            ? $"name:{DefinitionIndex.NameKey(Style)}"
            : $"id:{StyleId}";

    /// <summary>Odcina poza-skalowe wartości; skala DjingAPI: siła/energia 1–3, tempo 1–5.</summary>
    public DjingStyleProfile WithinScales(ICollection<string>? skipped = null)
    {
        int? Ok(int? value, int max, string field)
        {
            // Null counts as valid and is kept. For example, Rate 7 with max 5 fails this check
            // and becomes null.
            if (value is null || value is >= 1 and int n && n <= max)
            {
                return value;
            }

            // Adds one note per dropped field. With no collection passed, values are dropped
            // silently.
            skipped?.Add($"{Style}: {field}={value} poza skalą 1–{max}, pominięte w eksporcie");
            return null;
        }

        return this with
        {
            Strength = Ok(Strength, 3, "strength"),
            Energy = Ok(Energy, 3, "energy"),
            Rate = Ok(Rate, 5, "rate")
        };
    }
}
