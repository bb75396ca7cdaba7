/*
 * Maps a language and an integer to a plural category, and lists the categories each language's
 * plural messages must define. The validator uses the list and the translator uses the category,
 * so both must stay in step for pl and en.
 */
namespace EvdaVo.HydraTION.I18n;

/// <summary>
/// Odmiana liczebnikowa per język: kategorie `one`/`few`/`many`/`other` (CLDR) dla liczb całkowitych.
/// </summary>
public static class PluralRules
{
      /// <summary>Kategorie wymagane dla języka.</summary>
      public static IReadOnlyList<string> Categories(string language)
      {
            return language switch
            {
                  "pl" => ["one", "few", "many"],
                  "en" => ["one", "other"],
                  _ => throw new ArgumentException($"Nieznany język „{language}”.", nameof(language)),
            };
      }

      /// <summary>Kategoria CLDR dla liczby całkowitej (liczona z wartości bezwzględnej).</summary>
      public static string Category(string language, long n)
      {
            var v = Math.Abs(n);
            switch (language)
            {
                  case "pl":
                        if (v == 1) return "one";
                        var tail = v % 100;
                        var last = v % 10;
                        // Polish few needs a last digit of 2 to 4 outside 12–14. So 22 gives few,
                        // while 12, 25 and 0 give many.
                        return last is >= 2 and <= 4 && tail is < 12 or > 14 ? "few" : "many";
                  case "en":
                        return v == 1 ? "one" : "other";
                  default:
                        throw new ArgumentException($"Nieznany język „{language}”.", nameof(language));
            }
      }
}
