/*
 * Status values for metadata processing, with Done and Error as outcomes.
 */
namespace EvdaVo.HydraTION.Services;

public enum MetadataState
{
    None,
    Pending,
    Running,
    Done,
    Error,
}
