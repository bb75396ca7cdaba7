/*
 * Describes one download run: its optional template, start time, the hash of its resolved index,
 * the bot version and filters frozen at start, and the target and filters as edited later.
 */
namespace EvdaVo.HydraTION.Data;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

public sealed class DownloadSession
{
    public long Id { get; set; }
    public long? TemplateId { get; set; }
    public DateTimeOffset StartedAt { get; set; }

    /// <summary>
    /// Equals a ResolvedIndexCacheEntry.ContentHash, so the session's positions can be read back
    /// from the cache.
    /// </summary>
    public required string IndexSnapshotHash { get; set; }
    public string BotVersion { get; set; } = "";
    public string FiltersSnapshot { get; set; } = "{}";

    /// <summary>Bieżący cel sesji (JSON w tym samym formacie, co <see cref="SessionTemplate.Target"/>).</summary>
    public string? CurrentTarget { get; set; }

    /// <summary>Bieżące filtry sesji (JSON, ten sam format co <see cref="SessionTemplate.Filters"/>).</summary>
    public string? CurrentFilters { get; set; }

    /// <summary>Provenance: sesja, z której powstała ta przez <c>DeriveAsync</c>.</summary>
    public long? DerivedFromSessionId { get; set; }

    /// <summary>Katalog sesji.</summary>
    public string? SessionDirectory { get; set; }
}
