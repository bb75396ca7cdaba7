/*
 * Compares a translated pack with the master and collects readable problem strings instead of
 * throwing, so one run reports every mismatch. Key sets are compared first. Each key present in
 * both packs is then checked for message shape, plural parameter and forms, placeholder names and
 * forbidden `word` parameters. Keys flagged risky in the master's `_meta` also get their warning
 * symbols compared. CheckForms, ParamsOf and Signals share the Placeholder pattern and treat a
 * plural message as the union of its form texts.
 */
using System.Text.RegularExpressions;

namespace EvdaVo.HydraTION.I18n;

/// <summary>
/// Walidator paczek językowych: parzystość kluczy, zgodność parametrów i form odmiany, zakaz parametrów
/// typu `word` oraz zgodność znaków sygnałowych w kluczach ryzykownych.
/// </summary>
public static partial class I18nValidator
{
      /// <summary>Znaki sygnalizacji, których zbiór musi być taki sam we wszystkich językach dla wiadomości ryzykownej.</summary>
      public static readonly char[] SignalCharacters = { '⚠', '✕', '✓', '↻' };

      /// <summary>
      /// Porównuje paczkę z wzorcem: kluczy brakujących i nadmiarowych, odmian liczbowych oraz znaków sygnalizacji.
      /// Zwraca listę nieprawidłowości (pusta = zgoda).
      /// </summary>
      public static IReadOnlyList<string> Check(I18nPack master, I18nPack other)
      {
            var problems = new List<string>();
            // Both directions are checked: keys only in the master are reported as missing, and
            // keys only in the other pack as extra.
            foreach (var key in master.Messages.Keys.Except(other.Messages.Keys, StringComparer.Ordinal))
                  problems.Add($"{other.Language}: brak klucza „{key}” (jest w {master.Language}).");
            foreach (var key in other.Messages.Keys.Except(master.Messages.Keys, StringComparer.Ordinal))
                  problems.Add($"{other.Language}: nadmiarowy klucz „{key}” (nie ma go w {master.Language}).");

            foreach (var (key, def) in master.Messages)
            {
                  // Keys absent from the translation were already reported above and are not
                  // checked further.
                  if (!other.Messages.TryGetValue(key, out var twin)) continue;
                  if (def.IsPlural != twin.IsPlural)
                  {
                        problems.Add($"{key}: jedna paczka ma odmianę, druga zwykły napis.");
                        // A shape mismatch makes the remaining comparisons meaningless, so the
                        // rest of this key is skipped.
                        continue;
                  }

                  if (def.IsPlural)
                  {
                        if (def.PluralParam != twin.PluralParam)
                              problems.Add($"{key}: różne parametry liczby ({def.PluralParam} / {twin.PluralParam}).");
                        // Each side's forms are checked against its own language's categories.
                        // Polish needs one, few and many, while English needs one and other.
                        CheckForms(master, key, def, problems);
                        CheckForms(other, key, twin, problems);
                  }

                  // Parameter names are compared as sets, so order and repetition do not matter:
                  // "{a} of {b}" and "{b}: {a}, {a}" agree.
                  var left = ParamsOf(def);
                  var right = ParamsOf(twin);
                  if (!left.SetEquals(right))
                        problems.Add($"{key}: różne parametry ({string.Join(',', left.Order())} / {string.Join(',', right.Order())}).");

                  // Only the master's `_meta` is consulted; metadata in the translated pack plays
                  // no part in this check.
                  if (master.Meta.TryGetValue(key, out var meta))
                  {
                        foreach (var (param, type) in meta.Params)
                              if (type == "word")
                                    problems.Add($"{key}: parametr „{param}” typu `word` jest zakazany (wstawia przetłumaczone słowo).");

                        if (meta.Risk)
                        {
                              // For a risky key, "⚠ Delete {n}" against "Delete {n}" gives {⚠}
                              // versus an empty set, and the key is reported.
                              var leftSignals = Signals(def);
                              var rightSignals = Signals(twin);
                              if (!leftSignals.SetEquals(rightSignals))
                                    problems.Add($"{key}: klucz ryzykowny ma inny zbiór znaków sygnałowych ({new string(leftSignals.Order().ToArray())} / {new string(rightSignals.Order().ToArray())}).");
                        }
                  }
            }
            return problems;
      }

      private static void CheckForms(I18nPack pack, string key, MessageDef def, List<string> problems)
      {
            // Categories throws ArgumentException for a language it does not know, which ends the
            // whole check.
            foreach (var required in PluralRules.Categories(pack.Language))
                  if (!def.Forms.ContainsKey(required))
                        problems.Add($"{pack.Language}: klucz „{key}” nie ma formy „{required}”.");
            // Every form, including extra ones, must contain the placeholder named by PluralParam,
            // so a form reading "one file" is reported.
            foreach (var (form, text) in def.Forms)
                  if (!Placeholder().Matches(text).Any(m => m.Groups[1].Value == def.PluralParam))
                        problems.Add($"{pack.Language}: klucz „{key}”, forma „{form}” nie zawiera {{{def.PluralParam}}}.");
      }

      private static HashSet<string> ParamsOf(MessageDef def)
      {
            IEnumerable<string> texts = def.IsPlural ? def.Forms.Values : new[] { def.Text ?? "" };
            return texts.SelectMany(t => Placeholder().Matches(t).Select(m => m.Groups[1].Value)).ToHashSet(StringComparer.Ordinal);
      }

      private static HashSet<char> Signals(MessageDef def)
      {
            return (def.IsPlural ? def.Forms.Values : new[] { def.Text ?? "" })
                  .SelectMany(t => t)
                  .Where(c => SignalCharacters.Contains(c))
                  .ToHashSet();
      }

      /// <summary>
      /// A placeholder is a name of word characters in braces. \w also matches non-ASCII letters
      /// and digits, while {} and {a-b} are left as plain text.
      /// </summary>
      [GeneratedRegex(@"\{(\w+)\}")]
      private static partial Regex Placeholder();
}
