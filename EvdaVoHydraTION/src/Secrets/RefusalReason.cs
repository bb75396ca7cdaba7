/*
 * The single reason shown to the user when the vault refuses a write or a deletion, as chosen by
 * RefusalReasons.
 */
namespace EvdaVo.HydraTION.Secrets;

public enum RefusalReason
{
    Busy,
    TooLong,
    Locked,
    Unknown,
}
