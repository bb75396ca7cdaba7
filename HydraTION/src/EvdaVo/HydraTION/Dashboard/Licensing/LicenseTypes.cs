namespace EvdaVo.HydraTION.Dashboard.Licensing;

/// <summary>
/// Stan okna licencji: zakodowany stan, ikona, tytuł, zdanie, akcja oraz opcjonalna
/// data ważności i termin.
/// </summary>
public sealed record LicenseWindowView(
    string StatusClassName,
    string Glyph,
    string Title,
    string Sentence,
    LicenseAction Action,
    DateTimeOffset? ValidUntil = null,
    LicenseTermView? Term = null);

/// <summary>HTTP-neutralna odpowiedź okna licencji — transport decyduje o statusie i kodowaniu.</summary>
public sealed record LicenseWindowResponse(
    bool Ok,
    string Message,
    LicenseWindowView View);
