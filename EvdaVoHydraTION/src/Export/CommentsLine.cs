/*
 * Assembles the token line for one track from its style profiles, tags, favourite flag and
 * kreacje, each kind switched on by a name in parts, then trims the line to a character budget;
 * Compose appends the notes after trimming. Every name is reduced to a key with CommentsKey.Of. A
 * name whose key is reserved, repeated within its kind or made only of symbols is left out and
 * reported as a SkippedToken instead of failing the build. Built keeps kept and cut tokens apart,
 * so a caller can see what did not fit.
 */
using EvdaVo.HydraTION.Models;

namespace EvdaVo.HydraTION.Export;

/// <summary>
/// Składanie linii komentarza z tokenów (<c>#key|</c>) w stałej kolejności, przycinanej od końca
/// do budżetu znaków.
/// </summary>
public static class CommentsLine
{
    /// <summary>Domyślny budżet linii komentarza (znaki).</summary>
    public const int DefaultBudgetChars = 256;

    /// <summary>Nazwa odrzucona przy składaniu tokenów.</summary>
    /// <param name="Kind"><see cref="KindTag"/> | <see cref="KindKreacja"/> | <see cref="KindStyle"/>.</param>
    /// <param name="Name">Nazwa odrzucona.</param>
    /// <param name="Reason"><see cref="ReasonReserved"/> | <see cref="ReasonKeyCollision"/> |
    /// <see cref="ReasonSymbolsOnly"/>.</param>
    public sealed record SkippedToken(string Kind, string Name, string Reason)
    {
        /// <summary>Rodzaj odrzucenia: tag.</summary>
        public const string KindTag = "tag";

        /// <summary>Rodzaj odrzucenia: kreacja.</summary>
        public const string KindKreacja = "kreacja";

        /// <summary>Rodzaj odrzucenia: styl.</summary>
        public const string KindStyle = "style";

        /// <summary>Powód: nazwa daje klucz zarezerwowany.</summary>
        public const string ReasonReserved = "reserved_token";

        /// <summary>Powód: nazwa daje klucz zajęty przez wcześniejszy kawałek tego samego rodzaju.</summary>
        public const string ReasonKeyCollision = "key_collision";

        /// <summary>Powód: nazwa składa się wyłącznie z symboli.</summary>
        public const string ReasonSymbolsOnly = "symbols_only";
    }

    /// <summary>
    /// Wynik <see cref="Build"/>: <see cref="Text"/> (tokeny rozdzielone spacją),
    /// <see cref="Included"/> = tokeny w linii, <see cref="Dropped"/> = tokeny za budżetem,
    /// <see cref="Skipped"/> = nazwy odrzucone.
    /// </summary>
    /// <param name="Text"><c>null</c> gdy żaden token nie wchodzi.</param>
    public sealed record Built(
        string? Text,
        IReadOnlyList<string> Included,
        IReadOnlyList<string> Dropped,
        IReadOnlyList<SkippedToken> Skipped);

    /// <summary>Wynik <see cref="Compose"/>: pełny komentarz (tokeny + notatki) oraz linia tokenów.</summary>
    public sealed record Composed(string? Comments, Built Line);

    /// <summary>
    /// Tokeny w kolejności: pierwszy styl i jego siła/energia → tagi → ulubione → pozostałe style
    /// → pozostałe siły/energie → kreacje. Przy <paramref name="budgetChars"/> &gt; 0 tokeny są
    /// odcinane od końca, aż linia zmieści się w budżecie.
    /// </summary>
    /// <param name="budgetChars">Budżet linii w znakach; 0 = bez budżetu.</param>
    public static Built Build(
        TrackMetadata m,
        IReadOnlySet<string> parts,
        Func<string, string> kreacjaName,
        int budgetChars = DefaultBudgetChars)
    {
        var skipped = new List<SkippedToken>();

        // A null profile list counts as empty, and profiles with a blank style are dropped without
        // being reported as skipped.
        var profiles = (m.DjingStyleProfiles ?? new DjingStyleProfile[0])
            .Where(p => !string.IsNullOrWhiteSpace(p.Style))
            .ToList();

        // Per styl: token stylu i osobno tokeny siły/energii.
        var styleTokens = new List<List<string>>();
        var levelTokens = new List<List<string>>();
        // Keys compare ignoring case, so profiles named "Techno" and "TECHNO" give one style and
        // the second is reported as a collision. Style keys are not checked against the reserved
        // or symbols-only rules.
        var styleKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var prof in profiles)
        {
            var nameKey = CommentsKey.Of(prof.Style);
            // The collision check runs before the parts checks, so duplicates are reported even
            // when neither style nor level tokens are requested.
            if (!styleKeys.Add(nameKey))
            {
                skipped.Add(new SkippedToken(SkippedToken.KindStyle, prof.Style,
                    SkippedToken.ReasonKeyCollision)); continue;
            }
            var lines = new List<string>();
            var levels = new List<string>();
            if (parts.Contains("djingStyle")) lines.Add(CommentsTokens.Style(nameKey));
            if (parts.Contains("strengthEnergy"))
            {
                if (prof.Strength.HasValue) levels.Add(CommentsTokens.Strength(prof.Strength.Value, nameKey));
                if (prof.Energy.HasValue) levels.Add(CommentsTokens.Energy(prof.Energy.Value, nameKey));
            }
            // Both lists get an entry, possibly empty, for every accepted profile, so index i in
            // each refers to the same style and index 0 is the first one.
            styleTokens.Add(lines);
            levelTokens.Add(levels);
        }

        var tagTokens = new List<string>();
        if (parts.Contains("tags") && m.Tags is { Count: > 0 } tags)
        {
            var tagKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in m.Tags)
            {
                // Checks run in the order symbols-only, reserved, collision, so each rejected tag
                // is reported with only the first reason it meets.
                if (EvdaVo.HydraTION.Tags.TagNameValidation.IsSymbolsOnly(t))
                {
                    skipped.Add(new SkippedToken(SkippedToken.KindTag, t,
                        SkippedToken.ReasonSymbolsOnly));
                    continue;
                }
                var key = CommentsKey.Of(t);
                if (CommentsTokens.IsReserved(key))
                {
                    skipped.Add(new SkippedToken(SkippedToken.KindTag, t,
                        SkippedToken.ReasonReserved));
                    continue;
                }
                if (!tagKeys.Add(key))
                {
                    skipped.Add(new SkippedToken(SkippedToken.KindTag, t,
                        SkippedToken.ReasonKeyCollision));
                    continue;
                }
                tagTokens.Add(CommentsTokens.Tag(key));
            }
        }

        var colTokens = new List<string>();
        if (parts.Contains("kreacje") && m.Kreacje is { Count: > 0 } kreacje)
        {
            var kreacjeKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in m.Kreacje)
            {
                // kreacjaName maps the stored value to a display name, falling back to the stored
                // value on null. Kreacje are checked only for collisions, and the resolved name is
                // the one reported.
                var name = kreacjaName(raw) ?? raw;
                var key = CommentsKey.Of(name);
                if (!kreacjeKeys.Add(key))
                {
                    skipped.Add(new SkippedToken(SkippedToken.KindKreacja, name,
                        SkippedToken.ReasonKeyCollision));
                    continue;
                }
                colTokens.Add(CommentsTokens.Kreacja(key));
            }
        }

        // Example: styles with keys a (strength 3, energy 5) and b, tags x and y, favourited, and
        // kreacja z give #styl_a| #S3_a| #E5_a| #x| #y| #ulubione| #styl_b| #k_z|. The favourite
        // token depends only on m.Favorited, not on parts.
        var composed = new List<string>();
        if (styleTokens.Count > 0)
        {
            composed.AddRange(styleTokens[0]);
            composed.AddRange(levelTokens[0]);
        }
        composed.AddRange(tagTokens);
        if (m.Favorited) composed.Add(CommentsTokens.FavoriteToken);
        for (var i = 1; i < styleTokens.Count; i++) composed.AddRange(styleTokens[i]);
        for (var i = 1; i < levelTokens.Count; i++) composed.AddRange(levelTokens[i]);
        composed.AddRange(colTokens);

        // Odcinanie od końca: długość = suma tokenów + separatory.
        var kept = composed.Count;
        // A budget of zero or below disables trimming.
        if (budgetChars > 0)
        {
            // Length is the sum of token lengths plus one space between each pair. Each cut
            // removes a token and the space before it, except for the first token, which has none.
            // Example: lengths 10, 8 and 12 give 32; with a budget of 25 the last token is cut,
            // leaving 32 − 13 = 19, so two tokens stay. Cutting from the end drops kreacje first
            // and the first style last.
            var length = composed.Count == 0 ? 0 : composed.Sum(t => t.Length) + composed.Count - 1;
            for (; kept > 0 && length > budgetChars; kept--)
                length -= composed[kept - 1].Length + (kept > 1 ? 1 : 0);
        }

        var included = composed.Take(kept).ToList();
        var dropped = composed.Skip(kept).ToList();

        // Text is null both when nothing was composed and when even the first token alone is
        // longer than the budget.
        return new Built(included.Count > 0 ? string.Join(' ', included) : null, Included: included, Dropped: dropped, Skipped: skipped);
    }

    /// <summary>
    /// Linia tokenów z <see cref="Build"/> plus notatki (gdy <paramref name="parts"/> zawiera
    /// <c>notes</c>), sklejone przez <see cref="WithNotes"/>.
    /// </summary>
    public static Composed Compose(
        TrackMetadata m,
        IReadOnlySet<string> parts,
        Func<string, string> kreacjaName,
        int budgetChars = DefaultBudgetChars)
    {
        var line = Build(m, parts, kreacjaName, budgetChars);
        // Notes are added after the budget was applied, so Comments can be longer than
        // budgetChars.
        var notes = parts.Contains("notes") && !string.IsNullOrWhiteSpace(m.Notes) ? m.Notes.Trim() : null;
        return new Composed(WithNotes(line.Text, notes), line);
    }

    /// <summary>Tokeny + spacja + przycięte notatki; brak jednej ze stron zwraca drugą.</summary>
    public static string? WithNotes(string? tokens, string? notes)
    {
        // Blank notes count as absent and tokens are used as given, so when both are absent the
        // result is null.
        var trimmed = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        if (tokens is null) return trimmed;
        return trimmed is null ? tokens : tokens + " " + trimmed;
    }
}
