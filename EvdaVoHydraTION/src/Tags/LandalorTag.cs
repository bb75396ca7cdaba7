namespace EvdaVo.HydraTION.Tags;

/// <summary>Typowany model tagu; konkretne rodzaje tagów dziedziczą po tym rekordzie.</summary>
public abstract record LandalorTag;
