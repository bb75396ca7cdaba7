/*
 * Carries an edit of one pool entry: title, artist and an optional duration, applied only when
 * SetDuration is set.
 */
namespace EvdaVo.HydraTION.Web;

/// <summary>
/// SetDuration is a flag separate from the nullable DurationSeconds and defaults to false.
/// </summary>
internal sealed record PoolEntryEdit(string Title, string Artist, double? DurationSeconds, bool SetDuration = false);
