/*
 * Chooses the interface language at startup from three sources in fixed priority: a stored
 * supported language, signs of an earlier installation, and the system culture tag. The Decision
 * carries the language and whether the caller should persist it. It also says whether the profile
 * is fresh with no language detected.
 */
namespace EvdaVo.HydraTION.I18n;

/// <summary>
/// Wybór języka przy starcie: zapisany obsługiwany język wygrywa; istniejąca instalacja bez zapisu dostaje
/// polski; świeży profil — język systemu.
/// </summary>
public static class LanguageResolver
{
      /// <summary>
      /// Zmienna środowiskowa z tagiem języka systemu.
      /// </summary>
      public const string SystemLanguageEnv = "HYDRATION_SYSTEM_LANGUAGE";

      /// <summary>Mapuje kod kultury systemu (np. „pl-PL”) na język: „pl…” → polski, każdy inny → angielski; `null` dla pustego.</summary>
      public static string? FromSystemTag(string? tag)
      {
            if (string.IsNullOrWhiteSpace(tag)) return null;
            // Only the prefix is checked, after trimming and ignoring case: "pl-PL" and "PL" give
            // pl, while "de-DE" or "en-US" give en.
            return tag.Trim().StartsWith("pl", StringComparison.OrdinalIgnoreCase) ? "pl" : "en";
      }

      /// <summary>
      /// Decyzja przy starcie: zapisany obsługiwany język wygrywa i nie jest ponownie zapisywany; gdy istnieje plik
      /// ustawień lub baza – polski do zapisu; świeży profil – język systemu do zapisu, a bez tagu systemu
      /// decyzja bez języka.
      /// </summary>
      public static Decision Decide(string? stored, bool settingsFileExisted, bool databaseExisted, string? systemTag)
      {
            // IsSupported treats null as unsupported, so a missing stored value falls through to
            // the next rule.
            if (I18nPacks.IsSupported(stored!))
                  return new Decision(stored!, false, false);

            if (settingsFileExisted || databaseExisted)
                  return new Decision("pl", false, true);

            var detected = FromSystemTag(systemTag);
            // A fresh profile without a usable tag gets no language and Fresh set, which leaves
            // the choice to the caller.
            return detected is null
                  ? new Decision(null, true, false)
                  : new Decision(detected, false, true);
      }

      public sealed record Decision(string? Language, bool Fresh, bool Persist);
}
