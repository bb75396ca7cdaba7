namespace EvdaVo.HydraTION.Dashboard.Licensing;

/// <summary>Przycisk okna licencji: kod akcji i etykieta.</summary>
public sealed record LicenseAction(string Code, string Label);

/// <summary>Stan okna licencji do wyświetlenia na dashboardzie.</summary>
public sealed record LicenseWindowView(
    string State,
    string Icon,
    string Title,
    string Sentence,
    LicenseAction? Action,
    DateTimeOffset? ValidUntil);

/// <summary>Odpowiedź akcji okna licencji.</summary>
public sealed record LicenseWindowResponse(bool Ok, string? Message, LicenseWindowView View);
