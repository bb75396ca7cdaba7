/*
 * Joins metadata bits with middle dots, then appends a translated sources-ok segment and, only
 * when errors exist, a translated errors segment.
 */
using System.Collections.Generic;
using System.Linq;
using EvdaVo.HydraTION.I18n;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>One-row metadata summary —
/// bits · sources_ok · errors. Parameterized over the pack so callers
/// can render for any locale.</summary>
public static class MetadataSummaryText
{
    public static string Render(
        I18nPack pack,
        IReadOnlyList<string> bits,
        IReadOnlyList<string> ok,
        IReadOnlyList<string> errors)
    {
        // With no bits, the summary starts with the translated no-data text instead of being
        // empty.
        var summary = bits.Count > 0
            ? string.Join(" · ", bits)
            : SpotifyStepException.T(pack, "msg.queue.metadata.no_data");
        // This segment is always added, even for an empty ok list; bits [a, b], ok [x] and no
        // errors give "a · b · " followed by the sources text.
        summary +=
            " · " +
            SpotifyStepException.T(pack, "msg.queue.metadata.sources_ok",
                ("sources", string.Join(", ", ok)));
        if (errors.Count > 0)
        {
            summary +=
                " · " +
                SpotifyStepException.T(pack, "msg.queue.metadata.errors",
                    ("errors", string.Join(", ", errors)));
        }

        return summary;
    }
}
