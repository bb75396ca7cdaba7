/*
 * Turns the recorded rounds of a pool session into per-track success shares and decides how many
 * attempts a share needs before a percentage is shown. ForPoolAsync loads queue and alias rounds,
 * groups them by BaseName and builds two bands through Count: rounds whose outcome was anything
 * but no_match, and downloads against downloads plus failed transfers. Count hides the percent
 * below the threshold. SuccessShareConfig.Load supplies that threshold from the environment, a
 * JSON file or the default, raised to at least 1.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace EvdaVo.HydraTION.Data;

/// <summary>Udział sukcesów próbki; Percent poniżej dolnego progu = null.</summary>
public sealed record ShareCount(int Succeeded, int Total, int? Percent);

/// <summary>Dwa pasy udziału sukcesów z ewidencji: RUNDA (próby inne niż
///  no_match wśród wszystkich) i TRANSFER (downloaded wśród downloaded + failed).</summary>
public sealed record SuccessShare(
    ShareCount Rounds, ShareCount? Transfers, DateTimeOffset LastAt, int PercentMinN);

/// <summary>Udziały sukcesu per wpis z ewidencji prób sesji pool;
///  mapa po kluczu BaseName.</summary>
public static class SuccessShares
{
    /// <summary>Domyślny dolny próg procentu (Percent = null poniżej progu).</summary>
    public const int DefaultPercentMinN = 20;

    /// <summary>Minimalny dopuszczalny próg.</summary>
    public const int MinimumPercentMinN = 1;

    /// <summary>Jeden pas: procent poniżej progu = null.</summary>
    public static ShareCount Count(int succeeded, int total, int percentMinN)
    {
        // Percent is null for an empty sample or one smaller than the threshold; otherwise
        // midpoints round up. For example, 7 of 8 with threshold 5 gives 87.5, shown as 88, while
        // 7 of 8 with threshold 20 gives null.
        int? percent = total <= 0 || total < percentMinN
            ? null
            : (int)Math.Round(100.0 * succeeded / total, MidpointRounding.AwayFromZero);

        return new ShareCount(succeeded, total, percent);
    }

    /// <summary>Wszystkie próby sesji z kolejki lub aliasu, pogrupowane
    ///  po BaseName (ToList + grupowanie po stronie C#).</summary>
    public static async Task<IReadOnlyDictionary<string, SuccessShare>> ForPoolAsync(
        DownloaderDbContext db, long poolSessionId, int percentMinN,
        CancellationToken ct = default)
    {
        // This uses the same origin filter as NoMatchCountAsync, but no CounterFrom window is
        // applied here, so each share covers the whole session.
        var rows = await db.PoolRounds.AsNoTracking()
            .Where(r => r.PoolSessionId == poolSessionId
                     && (r.Origin == "queue" || r.Origin.StartsWith("alias:")))
            .Select(r => new { r.BaseName, r.At, r.Outcome, r.TransfersFailed })
            .ToListAsync(ct);

        // Grouping and lookup use ordinal comparison, so keys that differ only in case become
        // separate entries.
        return rows.GroupBy(r => r.BaseName, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g =>
            {
                int succeeded = g.Count(r => r.Outcome == "downloaded");
                // The transfer total adds the failed transfers of every round to the downloaded
                // count; for example, two downloaded rounds plus rounds reporting 3 failures give
                // 2 of 5.
                int transfers = g.Sum(r => r.TransfersFailed) + succeeded;

                // Transfers is null when no round was downloaded and none reported a failed
                // transfer; LastAt is the latest round time in the group.
                return new SuccessShare(
                    Count(g.Count(r => r.Outcome != "no_match"), g.Count(), percentMinN),
                    transfers > 0 ? Count(succeeded, transfers, percentMinN) : null,
                    g.Max(r => r.At),
                    percentMinN);
            }, StringComparer.Ordinal);
    }
}

/// <summary>Konfiguracja progu procentu: Env >
///  Downloader:SuccessSharePercentMinN pliku > domyślna 20.
///  Wartość &lt; 1 = próg minimalny — komunikat BEZ
///  «poniżej minimum», gdy żądana wartość nie wymagała korekty.</summary>
public static class SuccessShareConfig
{
    public static (int Percent, string Origin) Load(
        Func<string, string?> environment, string filePath)
    {
        // An environment value that parses as an int wins even when it is 0 or negative; a missing
        // or unparsable value falls through to the file.
        if (int.TryParse(environment("Downloader:SuccessSharePercentMinN"), out int fromEnv))
            return Result(fromEnv, "env");

        try
        {
            if (File.Exists(filePath))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(filePath));

                // Each step is checked, so a non-object root, a missing section or a non-integer
                // value falls back to the default instead of throwing.
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("Downloader", out var section)
                    && section.ValueKind == JsonValueKind.Object
                    && section.TryGetProperty("SuccessSharePercentMinN", out var value)
                    && value.ValueKind == JsonValueKind.Number
                    && value.TryGetInt32(out int fromFile))
                    return Result(fromFile, "plik");
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // Only unreadable or malformed files are caught here, and the origin text tells this
            // case apart from the plain default.
            return (SuccessShares.DefaultPercentMinN, "domyślna (plik nieczytelny)");
        }

        return (SuccessShares.DefaultPercentMinN, "domyślna");
    }

    private static (int Percent, string Origin) Result(int requested, string origin)
    {
        // Values below 1 are raised to 1 and the origin records the correction; for example, a
        // requested 0 from env gives (1, "env (poniżej minimum → 1)"), while a valid value keeps
        // the bare origin.
        int clamped = Math.Max(SuccessShares.MinimumPercentMinN, requested);
        return clamped == requested
            ? (clamped, origin)
            : (clamped, $"{origin} (poniżej minimum → {clamped})");
    }
}
