/*
 * Maps license statuses and operation outcomes to the operator-facing wording of the license
 * window. Every text goes through T, which renders a catalog key with the given pack, or the "pl"
 * pack when none is given. ForStatus builds the full view for each status, and ForOutcome turns an
 * operation result into one sentence. Outcomes that mirror a status reuse that status's sentence,
 * so both places always use the same wording. Unknown enum values throw
 * ArgumentOutOfRangeException. RetryText formats the rate-limit wait that is passed into the
 * rate_limited message.
 */
using EvdaVo.HydraTION.I18n;
using EvdaVo.License.Client;

namespace EvdaVo.HydraTION.Dashboard.Licensing;

/// <summary>
/// Copywriting okna licencji — jeden katalog tekstów. Widok statusu i zdania
/// wyników pochodzą z katalogu operatora; <c>SupportAddress</c> pozostaje
/// adresem dostawcy.
///
/// Czas ponowienia podawany operatorowi w minutach (od 60 s), w sekundach dla krócej.
/// </summary>
public static class LicenseWindowTexts
{
    /// <summary>Adres do obsługi zgłoszeń.</summary>
    public const string SupportAddress = "support@vendor.example";

    /// <summary>
    /// Potwierdzenie deaktywacji licencji.
    /// </summary>
    public static string DeactivateConfirm =>
        DeactivateConfirmIn(null);

    /// <inheritdoc cref="DeactivateConfirm"/>
    public static string DeactivateConfirmIn(I18nPack? pack) =>
        T(pack, "msg.license.deactivate_confirm");

    /// <summary>
    /// Tłumacz katalogu operatora — bez pakietu używa pakietu polskiego.
    /// </summary>
    private static string T(
        I18nPack? pack,
        string key,
        params (string Key, object? Value)[] args) =>
        Translator.Render(
            pack ?? I18nPacks.Get("pl"),
            key,
            ConsoleText.Args(args));

    /// <summary>Kształt widoku statusu z katalogu operatora.</summary>
    public static LicenseWindowView ForStatus(LicenseStatusView s, I18nPack? pack = null)
        => s.Status switch
        {
            LicenseStatus.NoKey => new LicenseWindowView(
                StatusClassName: "brak_klucza",
                Glyph: "○",
                Title: T(pack, "ui.lic.view.brak_klucza.title"),
                Sentence: T(pack, "ui.lic.view.brak_klucza.sentence"),
                Action: new LicenseAction("activate", T(pack, "msg.license.action.activate"))),

            LicenseStatus.Active => new LicenseWindowView(
                StatusClassName: "aktywna",
                Glyph: "✓",
                Title: T(pack, "ui.lic.view.aktywna.title"),
                Sentence: T(pack, "ui.lic.view.aktywna.sentence"),
                Action: new LicenseAction("manage", T(pack, "msg.license.action.manage")),
                ValidUntil: s.ValidUntil,
                Term: s.Term is { } t ? new LicenseTermView(t.Until, t.IsGrace) : null),

            LicenseStatus.Expired => new LicenseWindowView(
                StatusClassName: "wygasla",
                Glyph: "✕",
                Title: T(pack, "ui.lic.view.wygasla.title"),
                Sentence: T(pack, "ui.lic.view.wygasla.sentence"),
                Action: new LicenseAction("renew", T(pack, "msg.license.action.renew"))),

            LicenseStatus.Revoked => new LicenseWindowView(
                StatusClassName: "uniewazniona",
                Glyph: "✕",
                Title: T(pack, "ui.lic.view.uniewazniona.title"),
                Sentence: T(pack, "ui.lic.view.uniewazniona.sentence"),
                Action: new LicenseAction("support", T(pack, "msg.license.action.support"))),

            // Utrata aktywacji — licencja jest, ta instalacja przestała być jej częścią.
            LicenseStatus.ReactivationRequired => new LicenseWindowView(
                StatusClassName: "do_ponownej_aktywacji",
                Glyph: "↻",
                Title: T(pack, "ui.lic.view.do_ponownej_aktywacji.title"),
                Sentence: T(pack, "ui.lic.view.do_ponownej_aktywacji.sentence"),
                Action: new LicenseAction("activate", T(pack, "msg.license.action.activate"))),

            _ => throw new ArgumentOutOfRangeException(nameof(s)),
        };

    /// <summary>Sformułowanie rezultatu operacji z katalogu operatora.</summary>
    public static string ForOutcome(
        LicenseResult r,
        LicenseStatusView after,
        I18nPack? pack = null) =>
        r.Outcome switch
        {
            LicenseOutcome.InvalidKeyFormat => T(pack, "msg.license.invalid_key_format"),

            // Klucz nierozpoznany / nie do tego produktu — jedno zdanie, bez bagażu rozwiązania.
            LicenseOutcome.InvalidKey =>
                T(pack, "msg.license.invalid_key", ("address", SupportAddress)),

            LicenseOutcome.Expired or LicenseOutcome.SubscriptionExpired =>
                ForStatus(new LicenseStatusView(LicenseStatus.Expired), pack).Sentence,

            LicenseOutcome.Revoked =>
                ForStatus(new LicenseStatusView(LicenseStatus.Revoked), pack).Sentence,

            LicenseOutcome.DeviceLimit => T(pack, "msg.license.device_limit"),

            LicenseOutcome.RateLimited => T(pack, "msg.license.rate_limited", ("time", RetryText(r.RetryAfter, pack))),

            LicenseOutcome.ServerUnavailable => T(pack, "msg.license.server_unavailable"),

            LicenseOutcome.ReactivationRequired =>
                ForStatus(new LicenseStatusView(LicenseStatus.ReactivationRequired), pack).Sentence,

            LicenseOutcome.Active => T(pack, "ui.lic.view.aktywna.sentence"),
            LicenseOutcome.Deactivated => T(pack, "msg.license.deactivated"),
            LicenseOutcome.Busy => T(pack, "msg.license.busy"),

            LicenseOutcome.NoKey =>
                ForStatus(new LicenseStatusView(LicenseStatus.NoKey), pack).Sentence,

            LicenseOutcome.StorageUnavailable =>
                T(pack, "msg.license.storage_unavailable", ("address", SupportAddress)),

            _ => throw new ArgumentOutOfRangeException(nameof(r)),
        };

    /// <summary>
    /// Rezultat nieoczekiwany — komunikat nie udaje awarii rozwiązania klucza
    /// i wskazuje adres obsługi.
    /// </summary>
    public static string Unexpected(I18nPack? pack = null) =>
        T(pack, "msg.license.unexpected", ("address", SupportAddress));

    /// <summary>
    /// Builds the retry-time phrase for the rate-limited message. It picks minutes, seconds or a
    /// generic moment phrase by the length of the wait.
    /// </summary>
    private static string RetryText(TimeSpan? after, I18nPack? pack)
    {
        // A missing RetryAfter counts as one minute. The value is rounded up to whole seconds so
        // the operator is never told a shorter wait, for example 1.2 s becomes 2 s.
        var secs = (int)Math.Ceiling((after ?? TimeSpan.FromMinutes(1)).TotalSeconds);
        // A wait of 60 s or more is shown in minutes, as the class summary states. A missing
        // RetryAfter lands here and gives 1 minute.
        if (secs >= 60)
        {
            // Ceiling division to whole minutes, again never understating the wait: 60 s gives
            // 119/60 = 1, 61 s gives 120/60 = 2, and 120 s gives 179/60 = 2.
            var minutes = (secs + 59) / 60;
            return T(pack, "msg.license.retry.minutes", ("m", minutes));
        }
        // 2 to 59 seconds are shown as seconds. 1 s or less, including zero or negative waits,
        // uses the moment phrase instead.
        return secs > 1 ? T(pack, "msg.license.retry.seconds", ("s", secs))
                       : T(pack, "msg.license.retry.moment");
    }
}
