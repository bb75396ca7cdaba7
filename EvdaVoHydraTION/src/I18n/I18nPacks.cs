/*
 * Exposes the process-wide set of built-in packs. The static facade forwards every call to one
 * I18nPackSet that reads `{lang}.json` resources from this assembly. I18nPackSet loads packs
 * lazily, caches them and checks them against the Polish master. Served is the path to the
 * browser: it takes the pack chosen by ActiveOrDefault and falls back to Polish unless that
 * language is marked ready and passes validation. Both caches live as long as the set, so each
 * pack is parsed and validated at most once per language.
 */
namespace EvdaVo.HydraTION.I18n;

/// <summary>
/// Rejestr obsługiwanych języków programu i ich paczek osadzonych w zasobach zestawu.
/// </summary>
public static class I18nPacks
{
      public const string Default = "pl";

      public const bool EnglishReady = true;

      /// <summary>Obsługiwane języki.</summary>
      public static readonly IReadOnlyList<string> Supported = ["pl", "en"];

      public static bool IsSupported(string language)
      {
            // Null is rejected, and so is any tag not spelled exactly as in Supported, such as
            // "PL" or "pl-PL", because the comparison is ordinal.
            return language is not null && Supported.Contains(language, StringComparer.Ordinal);
      }

      /// <summary>Osadzona paczka dostępnego języka.</summary>
      public static I18nPack Get(string language)
      {
            return Embedded.Get(language);
      }

      public static I18nPack ActiveOrDefault(string language, Action<string>? warn)
      {
            return Embedded.ActiveOrDefault(language, warn);
      }

      /// <summary>
      /// Paczka, jaką należy wysłać do przeglądarki dla aktywnego `language`: jeżeli język nie jest gotowy albo jego
      /// paczka nie jest kompletna, zwracana jest polska paczka główna.
      /// </summary>
      public static I18nPack Served(string language, Action<string>? warn)
      {
            return Embedded.Served(language, warn);
      }

      /// <summary>
      /// Only pl and en are counted as ready for the browser.
      /// </summary>
      private static readonly I18nPackSet Embedded = new(
            lang => typeof(I18nPacks).Assembly.GetManifestResourceStream($"EvdaVo.HydraTION.I18n.{lang}.json"),
            lang => lang == "pl" || lang == "en");
}

/// <summary>
/// Zbiór paczek wczytywanych leniwie per język z podanego źródła; wczytane paczki i wyniki kontroli
/// kompletności są zapamiętywane.
/// </summary>
public sealed partial class I18nPackSet
{
      private Func<string, Stream?> _open;

      private readonly System.Collections.Concurrent.ConcurrentDictionary<string, I18nPack> _loaded =
            new(StringComparer.Ordinal);

      private readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> _complete =
            new(StringComparer.Ordinal);

      private readonly Func<string, bool> _ready;

      public I18nPackSet(Func<string, Stream?> open, Func<string, bool>? ready = null)
      {
            _open = open;
            _ready = ready ?? (static language => true);
      }

      /// <summary>Paczka języka z tego źródła; `null`, gdy język jest nieobsługiwany.</summary>
      public I18nPack? Get(string language)
      {
            // Checking support first keeps unsupported tags out of the cache and away from the
            // stream opener.
            if (!I18nPacks.IsSupported(language)) return null;
            // Concurrent first calls may run the loader more than once, but only one parsed pack
            // is stored and every caller gets that one.
            return _loaded.GetOrAdd(language, lang =>
            {
                  // A missing resource throws without caching anything, so the next call tries to
                  // open it again.
                  using var stream = _open(lang)
                        ?? throw new InvalidOperationException($"Brak osadzonej paczki językowej „{lang}”.");
                  using var reader = new StreamReader(stream);
                  return I18nPack.Parse(lang, reader.ReadToEnd());
            });
      }

      /// <summary>
      /// Czy paczka przechodzi walidację względem polskiej paczki głównej; polska paczka jest zawsze kompletna.
      /// </summary>
      public bool IsComplete(I18nPack pack)
      {
            // Polish is the master and is never checked against itself. Other languages are
            // checked once against this set's Polish pack, and the result is kept per language.
            return pack.Language == "pl"
                  || _complete.GetOrAdd(pack.Language, _ => I18nValidator.Check(Get("pl")!, pack).Count == 0);
      }

      /// <summary>Paczka, jaką należy faktycznie wysłać do przeglądarki.</summary>
      public I18nPack Served(string language, Action<string>? warn)
      {
            var selected = ActiveOrDefault(language, warn);
            // Falls back to the Polish pack when the chosen language is not ready or validation
            // reported any problem, such as an English pack missing one key.
            return _ready(selected.Language) && IsComplete(selected) ? selected : Get("pl")!;
      }
}
