/*
 * Maps a lock change to an HTTP status and a body. A refusal gives 409 with audio_busy, or with
 * audio_busy_archive when a note is given, and its method is permanent only for the exact note
 * archive:permanent. Any other change gives 200 and echoes the requested state, with changed true
 * only for Locked or Unlocked.
 */
using System.Collections.Generic;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Dashboard.Services;

public static class LockApiResponse
{
    public static (int Status, Dictionary<string, object> Body) From(LockChange change, bool requestedLocked, string archiveNote = null)
        => change == LockChange.Busy
            ? archiveNote == null ? (409, new Dictionary<string, object> { ["code"] = "audio_busy" }) : (409, new Dictionary<string, object>
            {
                ["code"] = "audio_busy_archive",
                ["method"] = archiveNote == "archive:permanent" ? "permanent" : "trash"
            })
            : (200, new Dictionary<string, object>
            {
                ["ok"] = true,
                ["locked"] = requestedLocked,
                ["changed"] = change is LockChange.Locked or LockChange.Unlocked
            });
}
