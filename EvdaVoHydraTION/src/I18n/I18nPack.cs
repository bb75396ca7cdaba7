/*
 * Turns the text of one language pack into lookup tables. Parse walks the top-level JSON object
 * once. It sends the reserved `_meta` entry to ParseMeta and every other key to either a plain
 * MessageDef or ParsePlural. The private constructor is the only way to build a pack, so every
 * instance holds the exact text it was parsed from and a version derived from that text. Messages
 * and Meta compare keys ordinally, so keys that differ only in case are distinct.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EvdaVo.HydraTION.I18n;

/// <summary>
/// Jedna paczka językowa. Wiadomość jest napisem z miejscami na wartości albo obiektem odmiany
/// liczebnikowej (`plural` + `forms`); opcjonalne `_meta` opisuje parametry i cechy kluczy.
/// </summary>
public sealed class I18nPack
{
      private I18nPack(
            string language,
            string raw,
            Dictionary<string, MessageDef> messages,
            Dictionary<string, KeyMeta> meta)
      {
            Language = language;
            RawJson = raw;
            Messages = messages;
            Meta = meta;
            // Hashes the UTF-8 bytes of the raw text and keeps the first 12 hex digits in lower
            // case. Any change to the file, even whitespace, gives a new version.
            Version = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)))[..12].ToLowerInvariant();
      }

      /// <summary>Język paczki (np. „pl”).</summary>
      public string Language { get; }

      /// <summary>Wersja: pierwsze 12 znaków skrótu SHA-256 tekstu paczki.</summary>
      public string Version { get; }

      /// <summary>Tekst pliku — wysyłany do UI.</summary>
      public string RawJson { get; }

      public IReadOnlyDictionary<string, MessageDef> Messages { get; }

      public IReadOnlyDictionary<string, KeyMeta> Meta { get; }

      /// <summary>Parsuje paczkę językową.</summary>
      public static I18nPack Parse(string language, string json)
      {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                  throw new FormatException("Paczka językowa musi być obiektem JSON.");

            var messages = new Dictionary<string, MessageDef>(StringComparer.Ordinal);
            var meta = new Dictionary<string, KeyMeta>(StringComparer.Ordinal);
            // The dictionaries are filled through the indexer, so a key repeated in the JSON
            // overwrites the earlier entry.
            foreach (var property in doc.RootElement.EnumerateObject())
            {
                  // `_meta` is never added to Messages, so Translator and the validator never
                  // treat it as a message.
                  if (property.Name == "_meta")
                  {
                        foreach (var entry in property.Value.EnumerateObject())
                              meta[entry.Name] = ParseMeta(entry.Value);
                        continue;
                  }

                  // Strings become plain messages and objects must be plural definitions. A
                  // number, array, boolean or null aborts the whole parse with FormatException.
                  messages[property.Name] = property.Value.ValueKind switch
                  {
                        JsonValueKind.String => new MessageDef(property.Value.GetString()!, null, null),
                        JsonValueKind.Object => ParsePlural(property.Name, property.Value),
                        _ => throw new FormatException($"Klucz „{property.Name}”: wiadomość musi być napisem albo obiektem odmiany.")
                  };
            }
            return new I18nPack(language, json, messages, meta);
      }

      private static MessageDef ParsePlural(string key, JsonElement element)
      {
            // `plural` names the argument that carries the count. Both it and `forms` must be
            // present with the right JSON kinds, or the key is rejected.
            if (!element.TryGetProperty("plural", out var p) || p.ValueKind != JsonValueKind.String ||
                !element.TryGetProperty("forms", out var f) || f.ValueKind != JsonValueKind.Object)
                  throw new FormatException($"Klucz „{key}”: obiekt odmiany wymaga pól `plural` i `forms`.");

            var forms = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var form in f.EnumerateObject())
            {
                  // Every form value must be a string. Form names are not checked here;
                  // I18nValidator compares them with PluralRules.
                  if (form.Value.ValueKind != JsonValueKind.String)
                        throw new FormatException($"Klucz „{key}”, forma „{form.Name}”: napis.");
                  forms[form.Name] = form.Value.GetString()!;
            }
            return new MessageDef(null, p.GetString()!, forms);
      }

      private static KeyMeta ParseMeta(JsonElement element)
      {
            var pars = new Dictionary<string, string>(StringComparer.Ordinal);
            if (element.TryGetProperty("params", out var ps) && ps.ValueKind == JsonValueKind.Object)
                  foreach (var p in ps.EnumerateObject()) pars[p.Name] = p.Value.GetString() ?? "";

            // `risk` and `fraction` are set only by a literal JSON true. A missing entry or the
            // string "true" leaves them false.
            return new KeyMeta(
                  pars,
                  element.TryGetProperty("rejestr", out var reg) && reg.ValueKind == JsonValueKind.String ? reg.GetString() : null,
                  element.TryGetProperty("obszar", out var obs) && obs.ValueKind == JsonValueKind.String ? obs.GetString() : null,
                  element.TryGetProperty("risk", out var r) && r.ValueKind == JsonValueKind.True,
                  element.TryGetProperty("fraction", out var fr) && fr.ValueKind == JsonValueKind.True);
      }
}
