/*
 * What a folder being validated is meant for: the DJ collection folder, the companion tool's
 * folder, the common spot both share, or the destination of a profile export.
 */
namespace EvdaVo.HydraTION.Export;

public enum FolderRole
{
    Rekordbox,
    Tribase,
    CommonSpot,
    ProfileDestination,
}
