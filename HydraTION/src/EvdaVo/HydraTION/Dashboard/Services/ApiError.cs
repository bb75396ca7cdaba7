/*
 * Builds JSON-ready error bodies for API responses. Body picks either a translation key with
 * parameters or an operation code, depending on whether the exception is a DomainError. Localized
 * can then overwrite the error text with the rendering for the request's language. Message
 * produces that same localized text as a plain string.
 */
using EvdaVo.HydraTION.I18n;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// Per-request error rendering for the Dashboard, whose `t` calls override the global
/// English-only one for the request's culture: a `DomainError` carries its catalogue
/// key and becomes `{error, textKey, params}` (the WebUI translates the key in the
/// browser), anything else keeps the old `{error, opCode}` shape for client logs.
public static class ApiError
{
    /// API error body. `extra` keeps minting OPERATION:* codes for genuinely opaque
    /// failures (parse errors, external output nobody catalogued).
    public static Dictionary<string, object> Body(
        string error, Exception ex, string operation,
        params (string Key, object Value)[] extra)
    {
        // The ordinal comparer makes keys case-sensitive, so an extra named "Error" would sit
        // beside "error" rather than replace it.
        var body = new Dictionary<string, object>(StringComparer.Ordinal) { ["error"] = error };
        if (DomainError.TryGet(ex, out var key, out var @params))
        {
            body["textKey"] = key;
            body["params"] = @params;
        }
        else
        {
            body["opCode"] = operation;
        }
        // Extras are applied last, so an extra keyed "textKey", "params" or "opCode" overwrites
        // whatever the branch above set.
        foreach (var (k, v) in extra)
        {
            body[k] = v;
        }
        return body;
    }

    /// Faults carry conditions as keys to sidestep `Text.For`'s global-Catalogue
    /// capture; this renders them in the *request's* language. No-op for other
    /// exceptions — keeps their GetBaseException().Message (log-sometimes-English
    /// in a foreign UI beats having no UI message at all).
    public static Dictionary<string, object> Localized(
        this Dictionary<string, object> body, Exception ex, I18nPack pack)
    {
        // Only the innermost exception is tested, so a localized error wrapped in outer exceptions
        // is still found. A "pl" pack always leaves the body untouched.
        if (pack.Language == "pl" || ex.GetBaseException() is not ILocalizedError le)
        {
            return body;
        }
        body["error"] = le.Render(pack);
        // Once the text is rendered the opCode is dropped, while textKey and params from Body
        // stay.
        body.Remove("opCode");
        return body;
    }

    /// HTTP response message for an exception, localized. Non-DomainError exceptions
    /// pass through `GetBaseException().Message` unchanged.
    public static string Message(Exception ex, I18nPack pack) =>
        ex.GetBaseException() is ILocalizedError le ? le.Render(pack) : ex.GetBaseException().Message;
}
