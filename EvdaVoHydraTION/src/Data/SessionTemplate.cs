/*
 * Defines a named, reusable download setup: the kind of target, the target and filters as JSON
 * text starting as empty objects, and creation and update times.
 */
namespace EvdaVo.HydraTION.Data;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

public sealed class SessionTemplate
{
    public long Id { get; set; }
    public required string Name { get; set; }
    /// <summary>
    /// Defaults to Playlist; the allowed kinds are listed in SessionTargetKind.All.
    /// </summary>
    public string TargetKind { get; set; } = SessionTargetKind.Playlist;
    public string Target { get; set; } = "{}";
    public string Filters { get; set; } = "{}";
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>Dopuszczone wartości <see cref="SessionTemplate.TargetKind"/>.</summary>
public static class SessionTargetKind
{
    public const string Playlist = "playlist";
    public const string Selection = "selection";

    public static readonly string[] All = { Playlist, Selection };
}
