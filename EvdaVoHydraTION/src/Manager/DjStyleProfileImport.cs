/*
 * Record with a required style and optional strength, energy, rate and set time.
 */
namespace EvdaVo.HydraTION.Manager;

public sealed record DjStyleProfileImport(
    string Style,
    short? Strength,
    short? Energy,
    short? Rate,
    string? SetTime);
