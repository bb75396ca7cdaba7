/*
 * Logs each change to a session's target or filters as a row with its time, the field name and a
 * JSON diff.
 */
namespace EvdaVo.HydraTION.Data;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

public sealed class DownloadSessionEdit
{
    public long Id { get; set; }

    public long SessionId { get; set; }

    public DateTimeOffset EditedAt { get; set; }

    /// <summary>Edytowane pole — <see cref="SessionEditField.Target"/> albo <see cref="SessionEditField.Filters"/>.</summary>
    public string Field { get; set; } = SessionEditField.Target;

    public string Diff { get; set; } = "{}";
}

/// <summary>Dopuszczone wartości <see cref="DownloadSessionEdit.Field"/>.</summary>
public static class SessionEditField
{
    public const string Target = "target";
    public const string Filters = "filters";

    /// <summary>
    /// ApplyEditAsync lists All in its error message when it rejects a field name.
    /// </summary>
    public static readonly string[] All = { Target, Filters };
}
