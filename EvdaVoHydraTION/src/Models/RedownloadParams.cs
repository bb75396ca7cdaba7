/*
 * Chooses one filter, one parallelism value and one default list for a redownload by trying the
 * saved session, then the latest snapshot, then the stock filter, stopping at the first source
 * present.
 */
namespace EvdaVo.HydraTION.Models;

/// <summary>
/// Resolved parameters for one <c>redownload &lt;jobId&gt;</c> run: the effective filter config,
/// parallelism, default creations and where the filter came from (DD-QUALITY-FILTER). Priority <c>SessionInfo</c> (canonical) → latest
/// <c>:filter</c> audit snapshot → tool <see cref="QualityFilter.Default"/>.
/// </summary>
public sealed record RedownloadParams(
    QualityFilter Filter,
    int? Parallelism,
    List<string>? DefaultKreacje,
    RedownloadFilterSource Source)
{
    /// <summary>
    /// Resolve the effective rules for a redownload. <paramref name="info"/> wins. Otherwise the
    /// latest <c>:filter</c> audit snapshot (effective, includes tool Defaults). Otherwise tool Defaults.
    /// </summary>
    public static RedownloadParams Resolve(SessionInfo? info, string? latestSnapshotJson)
    {
        if (info is not null)
        {
            // Session values are used as they are, and nothing is mixed in from a snapshot.
            QualityFilter f = info.ToFilter();
            return new RedownloadParams(f, info.Parallelism, info.DefaultKreacje, RedownloadFilterSource.SessionJson);
        }

        SnapshotParams? snap = SnapshotParams.TryParse(latestSnapshotJson);
        if (snap is not null)
        {
            // Each snapshot field that is null falls back to that field's Default list, while a
            // present field replaces it.
            QualityFilter f = QualityFilter.FromOverrides(snap.PreferPhrases, snap.RejectPhrases, snap.PreferQuality, snap.RejectQuality);
            return new RedownloadParams(f, snap.Parallelism, snap.DefaultKreacje, RedownloadFilterSource.Snapshot);
        }

        // No session and no parsed snapshot, so Parallelism and DefaultKreacje stay null.
        return new RedownloadParams(QualityFilter.Default, null, null, RedownloadFilterSource.Default);
    }
}
/// <summary>Where the effective quality filter came from for a redownload.</summary>
public enum RedownloadFilterSource { SessionJson, Snapshot, Default }
