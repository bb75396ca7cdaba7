using EvdaVo.HydraTION.Dashboard.Services;

namespace EvdaVo.HydraTION.Dashboard;

/// <summary>Bulk-delete body (POST /api/dashboard/library/bulk).</summary>
internal sealed record BulkFiles(List<string> Files);

/// <summary>Export-to-USB body (POST /api/dashboard/export/rekordbox). <paramref
/// name="DeferXml"/> decides whether we should wait for the USB drive to be
/// plugged in instead of failing outright if it's missing; <paramref name="Takeover"/>
/// lets the user explicitly authorise a takeover of an export session.</summary>
internal sealed record RekordboxExportBody(string Session, List<string> Files,
    [property: System.Text.Json.Serialization.JsonPropertyName("defer_xml")] bool? DeferXml = null,
    List<string>? Takeover = null);

/// <summary>Body for the "report an error" feature (POST /api/dashboard/error-web).
/// <paramref name="Kind"/> is the user-declared category, <paramref name="Description"/> the
/// free text.</summary>
internal sealed record ErrorUserInputBody(string Kind, string Description);

/// <summary>Body for stopping the app (POST /api/dashboard/app/stop). <paramref name="Restart"/>
/// = true relaunches the app, false = a real shutdown.</summary>
internal sealed record AppStopBody(bool Restart = true);

/// <summary>Body for storing the license key into the settings (POST /api/dashboard/license/key).</summary>
internal sealed record LicenseKeyBody(string Key);

/// <summary>Body for removing a file from download history (POST /api/dashboard/downloads/remove).</summary>
internal record RemoveFileBody(string File);

/// <summary>Body for sending a downloaded file back into the archives
/// (POST /api/dashboard/downloads/phantom).
/// <paramref name="Status"/> is the status chosen in the dialog;
/// <paramref name="Trash"/> = true targets the trash tree.</summary>
internal sealed record PhantomBody(string File, string Status, bool Trash = false);

/// <summary>Body for re-requesting a file from another source
/// (POST /api/dashboard/downloads/alternative).</summary>
internal sealed record AlternativeBody(string File);

/// <summary>Body for toggling the lock (POST /api/dashboard/downloads/lock):
/// <c>Locked</c>=true takes a lock, <c>Locked</c>=false releases it.</summary>
internal sealed record LockBody(string File, bool Locked);

/// <summary>Body for archiving files from the Results tab (POST
/// /api/dashboard/downloads/archive).</summary>
internal sealed record ArchiveBody(List<ArchiveConfirmedFile> Files);

/// <summary>Body for updating the search queue settings (POST
/// /api/dashboard/queue/settings) : either field can be provided on its own, the handler
/// applies only the non-null ones before publishing the recomputed state.</summary>
internal sealed record QueueSettings(int? Parallelism, bool? AutoMetadata);
