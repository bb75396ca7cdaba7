/*
 * Three outcomes for a message to the creator. They separate a send the relay accepted from a
 * transport failure and from user details that need correcting.
 */
namespace EvdaVo.HydraTION.Dashboard.Services;

public enum CreatorMessageState
{
    /// <summary>The relay accepted it (it returned a ticket id).</summary>
    Sent,

    /// <summary>No internet link, or the request failed in transit — it was not sent and will not be.</summary>
    SavedNotSent,

    /// <summary>The user's details (e.g. an e-mail address) aren't usable until corrected.</summary>
    Invalid,
}
