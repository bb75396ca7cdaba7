/*
 * The part of ExportRunner that reads the rows already recorded for one destination and decides,
 * inside the run's serializable transaction, what the leg does: nothing new (already exported), a
 * re-tag of the existing row, a question for the user, or a fresh export. Rows left unfinished by
 * an earlier run are settled first: a tagged row whose file already reached the destination is
 * completed, any other unfinished row is cancelled and its temps are handed back for deletion
 * after the commit. AliasRows lists the track's style-copy rows in one folder.
 */
using System.Text.Json;
using EvdaVo.HydraTION.Data;

namespace EvdaVo.HydraTION.Export;

public sealed partial class ExportRunner
{
    /// <summary>
    /// Null with <paramref name="headToRetag"/> null: insert a new planned row. Null with a head:
    /// re-tag that row. Otherwise the finished outcome. <paramref name="claimOwner"/> tells the
    /// re-tag to take the row over for the running session.
    /// </summary>
    private ExportOutcome? Decide(DownloaderDbContext db, long trackId, Slot slot, string locationNorm,
        string destination, List<string> created, ExportSnapshot snapshot, ExportItem item,
        ExportRequest req, out string? headToRetag, out bool claimOwner)
    {
        headToRetag = null;
        claimOwner = false;

        // Ordered in memory: the newest row at this place comes first.
        var rows = db.ExportRecords
            .Where(r => r.TrackId == trackId && r.Target == "rekordbox" && r.LocationNorm == locationNorm)
            .ToList()
            .OrderByDescending(r => r.UpdatedAt)
            .ToList();

        // An earlier run stopped part-way. A tagged row whose bytes already sit at the destination
        // only missed its last step; every other unfinished row is given up.
        foreach (var r in rows.Where(r => r.State is ExportState.Planned or ExportState.Copied
                     or ExportState.Tagged or ExportState.NeedsDecision))
        {
            if (ReachedDestination(r, destination))
            {
                CollectTemp(r, created);
                r.State = ExportState.ReadyForImport;
                r.Decision = "adopted_existing";
                r.CreatedFiles = JsonSerializer.Serialize(new CreatedFile[] { new(destination, FinalCopy) });
                r.UpdatedAt = DateTimeOffset.UtcNow;
                ExportCopyCheck.ApplyStamp(r, destination);
            }
            else
            {
                Cancel(r, "superseded", created);
            }
        }

        var head = rows.FirstOrDefault(r => r.State == ExportState.ReadyForImport);

        // A style copy retired earlier comes back when its file is still untouched at this place.
        if (head is null && slot.AliasId != 0)
        {
            head = rows.FirstOrDefault(r => r.State == ExportState.Replaced && r.StyleKey == slot.StyleKey
                && File.Exists(destination) && ExportCopyCheck.Unchanged(r, destination, null));
            if (head is not null)
            {
                head.State = ExportState.ReadyForImport;
                head.Decision = "restored";
                head.UpdatedAt = DateTimeOffset.UtcNow;
            }
        }

        if (head is null)
        {
            return null;
        }

        // The recorded copy is gone: the row is history and the leg exports afresh.
        if (!File.Exists(destination))
        {
            Cancel(head, "copy_missing", created);
            return null;
        }

        // Someone changed the copy since it was written: the user decides.
        if (!ExportCopyCheck.Unchanged(head, destination, null))
        {
            return new ExportOutcome("needs_decision", "target_modified", head.ExportId, destination);
        }

        switch (JudgeOwner(head, item.Session, snapshot, item.TakeOver))
        {
            case OwnerVerdict.Other:
                return new ExportOutcome("needs_decision", "other_session", head.ExportId, destination,
                    OtherSession: DescribeOwner(head, snapshot, req));
            case OwnerVerdict.Claim:
                claimOwner = true;
                break;
        }

        if (NeedsRetag(head, snapshot))
        {
            headToRetag = head.ExportId;
            return null;
        }

        // Nothing to write; a claimed row only changes hands.
        if (claimOwner)
        {
            head.SourceSession = item.Session;
            head.UpdatedAt = DateTimeOffset.UtcNow;
        }
        return new ExportOutcome("already_exported", null, head.ExportId, destination);
    }

    /// <summary>A tagged row whose bytes already sit at the destination: only its last step is missing.</summary>
    internal static bool ReachedDestination(ExportRecord r, string destination)
        => r.State == ExportState.Tagged && r.TargetHash.Length > 0 && File.Exists(destination)
            && AudioStreamHash.FileHash(destination) == r.TargetHash;

    /// <summary>The track's style-copy rows (alias id other than 0) in the folder, tracked.</summary>
    private static List<ExportRecord> AliasRows(DownloaderDbContext db, long trackId, string folderNorm)
        => ExportTrackGuard.Rows(db.ExportRecords, trackId, folderNorm)
            .Where(r => r.AliasStyleId != 0)
            .ToList();
}
