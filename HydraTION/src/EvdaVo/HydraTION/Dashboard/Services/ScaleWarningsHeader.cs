/*
 * Packs scale warnings into one response header value. It builds web-cased JSON holding the first
 * Max warnings and a truncated flag, then URL-escapes it so quotes and non-ASCII text fit in a
 * header. With 25 warnings, 20 are sent and truncated is true.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using EvdaVo.HydraTION.Models;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>
/// The client's scale-health side channel: the operator reads the page in a browser,
/// where a server log line is not a channel.
/// </summary>
public static class ScaleWarningsHeader
{
    public const string Name = "X-HydraTION-Warnings";

    /// <summary>
    /// At most this many warnings are sent; the rest only show up as <c>truncated</c>.
    /// </summary>
    public const int Max = 20;

    /// <summary>
    /// The first <see cref="Max"/> warnings and whether more were dropped, as
    /// URL-escaped JSON.
    /// </summary>
    public static string Value(IReadOnlyList<ScaleWarning> warnings)
        => Uri.EscapeDataString(JsonSerializer.Serialize(
            new { warnings = warnings.Take(Max), truncated = warnings.Count > Max },
            Json));

    /// <summary>
    /// Web defaults give camelCase names, and null properties are left out, so the header stays
    /// shorter.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
