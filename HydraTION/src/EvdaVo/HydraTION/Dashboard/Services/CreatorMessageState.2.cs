namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>
/// Stan wiadomości do twórcy.
/// </summary>
public enum CreatorMessageState { Sent, SavedNotSent, Invalid }
