/*
 * Immutable record comparing another user's session rating with this one.
 */
namespace EvdaVo.HydraTION.Export;

/// <summary>
/// Both ratings may be null; Differs defaults empty, PersonalTags true.
/// </summary>
public sealed record OtherSessionInfo(
	string  Owner,
	string OwnerGone,
	int?  OwnerRating,
	int?   ThisRating,
	string    Differs = "",
	bool PersonalTags = true);
