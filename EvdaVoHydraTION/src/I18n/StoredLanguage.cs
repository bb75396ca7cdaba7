/*
 * Reads the saved interface language from the settings file. It turns that into the pack served
 * for an installation that already has a database, going through LanguageResolver and the built-in
 * pack registry. Read returns null on file and JSON errors, so a bad settings file does not throw
 * out of startup.
 */
using System.Text.Json;

namespace EvdaVo.HydraTION.I18n;

/// <summary>
/// Odczyt zapisanego języka wyłącznie z `settings.json`; błędy odczytu i uszkodzony plik dają `null`, nie wyjątek.
/// </summary>
public static class StoredLanguage
{
      /// <summary>Zapisany język z `settings.json`; przy braku pliku, wartości lub uszkodzonym pliku `null`.</summary>
      public static string? Read(string repoRoot)
      {
            try
            {
                  using var document = JsonDocument.Parse(File.ReadAllText(EvdaVo.HydraTION.Models.AppSettings.PathFor(repoRoot)));
                  if (document.RootElement.ValueKind != JsonValueKind.Object) return null;
                  // The property name is matched ignoring case and the first match wins. A
                  // non-string value there gives null instead of moving on to a later match.
                  foreach (var property in document.RootElement.EnumerateObject())
                        if (property.Name.Equals("language", StringComparison.OrdinalIgnoreCase))
                              return property.Value.ValueKind == JsonValueKind.String
                              ? property.Value.GetString() : null;
                  return null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
      }

      /// <summary>
      /// Paczka dla istniejącej instalacji (z bazą): język wybrany przez `LanguageResolver` z zapisu w `settings.json`.
      /// </summary>
      public static I18nPack PackForExistingInstall(string repoRoot, Action<string>? warn)
      {
            // Passing true for the database means Decide either keeps a supported stored language
            // or picks Polish, so the system tag never decides here.
            var decision = LanguageResolver.Decide(
                  Read(repoRoot),
                  File.Exists(EvdaVo.HydraTION.Models.AppSettings.PathFor(repoRoot)),
                  true,
                  Environment.GetEnvironmentVariable(LanguageResolver.SystemLanguageEnv));
            return I18nPacks.Served((decision.Language ?? "pl")!, warn);
      }
}
