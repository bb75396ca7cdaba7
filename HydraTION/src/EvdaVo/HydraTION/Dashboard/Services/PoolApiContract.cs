/*
 * Maps pool edit outcomes and row facts to the strings the Pool view's API sends. Every member is
 * a pure function of its arguments.
 */
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.I18n;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>
/// Wire contract of the Pool view's API: the pool edit refusal code, the file name offered for
/// a link, and the row glyph state.
/// </summary>
public static class PoolApiContract
{
    /// <summary>
    /// Any outcome not listed maps to null, meaning no refusal code. Both duplicate outcomes share
    /// the code "duplicate".
    /// </summary>
    public static string? RefusalCode(PoolEdit.Outcome outcome) => outcome switch
    {
        PoolEdit.Outcome.NotFound => "entry_not_found",
        PoolEdit.Outcome.MissingTitle => "missing_title",
        PoolEdit.Outcome.NotAllowed => "not_allowed",
        PoolEdit.Outcome.Disabled => "entry_disabled",
        PoolEdit.Outcome.Downloaded => "entry_downloaded",
        PoolEdit.Outcome.InProgress => "entry_in_progress",
        PoolEdit.Outcome.Queued => "entry_queued",
        PoolEdit.Outcome.DownloadedNoFile => "entry_downloaded_no_file",
        PoolEdit.Outcome.NotEditable => "entry_not_editable",
        PoolEdit.Outcome.Stale => "undo_stale",
        PoolEdit.Outcome.DuplicateDisabled or PoolEdit.Outcome.DuplicateActive => "duplicate",
        _ => null,
    };

    /// <summary>
    /// The name is offered only when the file is in the session. Otherwise the result is null, even
    /// if a name is known.
    /// </summary>
    public static string? FileNameForLink(bool fileInSession, string? fileName) =>
        fileInSession ? fileName : null;

    /// <summary>
    /// The row glyph state and bookkeeping flags: a downloaded track is downloaded and needs
    /// attention; an exported row or one found among downloaded indices is downloaded; a queued
    /// row follows the queue; otherwise the track's own state, waiting by default.
    /// </summary>
    public static (string? Glyph, bool NeedsAttention, bool Unqueued) RowState(string? trackState, bool downloadedByIndex, bool? queueActive) =>
        trackState == "downloaded" ? ("downloaded", true, false)
        : trackState == "exported" || downloadedByIndex ? ("downloaded", false, false)
        : queueActive.HasValue ? (queueActive.Value ? "downloading" : "waiting", false, !queueActive.Value)
        : (trackState ?? "waiting", false, false);
}
