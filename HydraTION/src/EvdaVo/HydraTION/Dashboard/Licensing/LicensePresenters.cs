namespace EvdaVo.HydraTION.Dashboard.Licensing;

/// <summary>Zakodowana akcja okna licencji.</summary>
public sealed record LicenseAction(string Code, string Label);

/// <summary>Termin widoczny w oknie licencji.</summary>
public sealed record LicenseTermView(DateTimeOffset? Until, bool Grace);
