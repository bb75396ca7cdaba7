/*
 * Turns a message key and arguments into display text. Render looks the key up, picks a plural
 * form through PluralRules when the message has one, then replaces each placeholder with a
 * formatted argument. Any failure is reported through the optional warn callback and returns the
 * Missing marker instead of a half-filled template. TryInteger decides which values count as a
 * plural count, and Format writes values independent of the current culture.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace EvdaVo.HydraTION.I18n;

/// <summary>
/// Renderowanie wiadomości z paczki: wybór formy liczebnikowej według reguł języka paczki i podstawienie
/// parametrów `{nazwa}`. Brak klucza, formy lub wartości parametru daje znacznik `Missing`.
/// </summary>
public static partial class Translator
{
      /// <summary>Znacznik brakującej lub niepełnej wiadomości.</summary>
      public static string Missing(string key)
      {
            return $"⟦{key}⟧";
      }

      /// <summary>
      /// Renderuje wiadomość `key` z paczki z parametrami `args`; problemy zgłasza przez `warn`.
      /// </summary>
      public static string Render(I18nPack pack, string key, IReadOnlyDictionary<string, object?>? args = null, Action<string>? warn = null)
      {
            if (!pack.Messages.TryGetValue(key, out var def))
            {
                  warn?.Invoke($"i18n: brak klucza „{key}” w paczce „{pack.Language}”.");
                  return Missing(key);
            }

            string template;
            if (def.IsPlural)
            {
                  // The count must be present and integral. 3 and 3.0 qualify, while 2.5, the
                  // string "3" and null do not.
                  if (args is null || !args.TryGetValue(def.PluralParam, out var count) || !TryInteger(count, out var n))
                  {
                        warn?.Invoke($"i18n: klucz „{key}” wymaga liczby całkowitej w parametrze „{def.PluralParam}”.");
                        return Missing(key);
                  }

                  // For a count of 22 in a Polish pack the category is few, so the few form
                  // becomes the template.
                  var category = PluralRules.Category(pack.Language, n);
                  if (!def.Forms.TryGetValue(category, out var form))
                  {
                        warn?.Invoke($"i18n: klucz „{key}” nie ma formy „{category}” w paczce „{pack.Language}”.");
                        return Missing(key);
                  }
                  template = form;
            }
            else
            {
                  template = def.Text ?? "";
            }

            var missingParam = false;
            // Unknown placeholders are left in place and flagged. A parameter that is present with
            // a null value counts as missing.
            var rendered = Placeholder().Replace(template, m =>
            {
                  if (args is not null && args.TryGetValue(m.Groups[1].Value, out var value) && value is not null)
                        return Format(value);
                  missingParam = true;
                  return m.Value;
            });

            // A single unfilled placeholder discards the whole result, for example "{n} of
            // {total}" with only n supplied.
            if (missingParam)
            {
                  warn?.Invoke($"i18n: klucz „{key}” ma parametr bez wartości.");
                  return Missing(key);
            }
            return rendered;
      }

      private static bool TryInteger(object? value, out long n)
      {
            switch (value)
            {
                  case long l:
                        n = l;
                        return true;
                  case int i:
                        n = i;
                        return true;
                  case short s:
                        n = s;
                        return true;
                  // NaN fails the equality test and infinities are excluded explicitly. float,
                  // decimal, byte and unsigned types are not accepted.
                  case double d when d == Math.Floor(d) && !double.IsInfinity(d):
                        n = (long)d;
                        return true;
                  default:
                        n = 0;
                        return false;
            }
      }

      private static string Format(object value)
      {
            return value switch
            {
                  string s => s,
                  bool b => b ? "true" : "false",
                  IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                  _ => value.ToString() ?? "",
            };
      }

      [GeneratedRegex(@"\{(\w+)\}")]
      private static partial Regex Placeholder();
}
