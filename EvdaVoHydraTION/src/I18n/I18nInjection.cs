/*
 * Places a pack into an HTML template. Body wraps the pack's language, version and untouched raw
 * text into one JSON object. Payload escapes that object for a script block, and Apply puts the
 * result in place of every template token. The output stays valid JSON: each replacement is a
 * legal escape inside a string, and the escaped characters cannot appear outside strings in valid
 * JSON.
 */
using System.Text;
using System.Text.Json;

namespace EvdaVo.HydraTION.I18n;

/// <summary>
/// Bezpieczne wstrzykiwanie paczki do szablonu strony: tekst wiadomości jest nieufny, więc `<` oraz separatory
/// U+2028/U+2029 są kodowane przed umieszczeniem w skrypcie.
/// </summary>
public static class I18nInjection
{
      /// <summary>Token w szablonie, w miejsce którego trafia paczka.</summary>
      public const string Placeholder = "__I18N_PACK__";

      /// <summary>
      /// Koduje `<`, U+2028 i U+2029 jako sekwencje `\u…`, aby JSON był bezpieczny wewnątrz bloku skryptu.
      /// </summary>
      public static string EscapeForScript(string json)
      {
            var sb = new StringBuilder(json.Length + 16);
            foreach (var c in json)
            {
                  switch (c)
                  {
                        case '<': sb.Append("\\u003c"); break;        // bez `</script>` i `<!--`
                        case '\u2028': sb.Append("\\u2028"); break;   // LS/PS
                        case '\u2029': sb.Append("\\u2029"); break;
                        default: sb.Append(c); break;
                  }
            }
            return sb.ToString();
      }

      /// <summary>
      /// Obiekt paczki: język, wersja (hash) i oryginalny tekst pliku.
      /// </summary>
      public static string Body(I18nPack pack)
      {
            // RawJson is inserted as is, and Parse already accepted it as a JSON object. Language
            // and version go through the serializer so they come out quoted and escaped.
            return $"{{\"lang\":{JsonSerializer.Serialize(pack.Language)},\"version\":{JsonSerializer.Serialize(pack.Version)},\"pack\":{pack.RawJson}}}";
      }

      /// <summary>
      /// Obiekt paczki zakodowany do wstawienia w blok skryptu.
      /// </summary>
      public static string Payload(I18nPack pack)
      {
            return EscapeForScript(Body(pack));
      }

      /// <summary>Podstawia zakodowaną paczkę w miejsce każdego wystąpienia `Placeholder`.</summary>
      public static string Apply(string html, I18nPack pack)
      {
            return html.Replace(Placeholder, Payload(pack), StringComparison.Ordinal);
      }
}
