/*
 * The choice of the active pack for I18nPackSet. A supported language gets its own pack; any other
 * tag is reported through the optional warning callback and gets the default (Polish) pack.
 */
namespace EvdaVo.HydraTION.I18n;

public sealed partial class I18nPackSet
{
      /// <summary>
      /// Paczka aktywnego języka; dla języka nieobsługiwanego — ostrzeżenie i paczka domyślna.
      /// </summary>
      public I18nPack ActiveOrDefault(string language, Action<string>? warn)
      {
            // Get returns null only for a language outside Supported, so the default pack is used
            // exactly then.
            if (Get(language) is { } pack) return pack;
            warn?.Invoke($"Nieobsługiwany język „{language}” — używam „{I18nPacks.Default}”.");
            return Get(I18nPacks.Default)!;
      }
}
