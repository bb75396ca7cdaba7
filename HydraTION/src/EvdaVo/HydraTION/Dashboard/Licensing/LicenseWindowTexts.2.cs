/*
 * Maps license states and operation outcomes to the Polish texts of the subscription window.
 * ForStatus builds the full view for each LicenseStatus: code, icon, title, sentence, action and
 * expiry. ForOutcome picks the sentence shown after a server response. For outcomes that match a
 * state it reuses the ForStatus sentence, and for Active it takes the expiry date from the status
 * read after the operation. Dates get Polish month names, and RetryText turns an optional retry
 * delay into seconds or whole minutes.
 */
using System.Globalization;
using EvdaVo.License.Client;

namespace EvdaVo.HydraTION.Dashboard.Licensing;

/// <summary>
/// Teksty okienka subskrypcji: ikona, tytuł, zdanie i akcja dla każdego stanu licencji.
/// </summary>
public static class LicenseWindowTexts
{
    public const string SupportAddress = "support@app.example";

    /// <summary>
    /// Ending of the no-key sentence. The expired sentence does not use it and spells out a longer
    /// read-mode list of its own.
    /// </summary>
    private const string ReadMode = "możesz przeglądać, szukać, słuchać i eksportować, ale nie dodawać ani zmieniać";

    public const string DeactivateConfirm = "Dezaktywować to urządzenie? Aplikacja przejdzie tu w tryb odczytu, a miejsce na tym kluczu zwolni się od razu.";

    /// <summary>
    /// A fixed Polish culture keeps the month names in Date independent of the machine's current
    /// culture.
    /// </summary>
    private static readonly CultureInfo Pl = new("pl-PL");

    public static LicenseWindowView ForStatus(LicenseStatusView s)
    {
        // Only Active passes ValidUntil through; every other state sets it to null. An enum value
        // with no case here throws ArgumentOutOfRangeException, so a new LicenseStatus member
        // needs its own case.
        return s.Status switch
        {
            LicenseStatus.NoKey => new LicenseWindowView(
                Code: "brak_klucza",
                Icon: "○",
                Title: "Brak klucza",
                Sentence: "Bez klucza aplikacja działa w trybie odczytu: " + ReadMode + ".",
                Action: new LicenseAction("activate", "Aktywuj"),
                ValidUntil: null),
            LicenseStatus.Active => new LicenseWindowView(
                Code: "aktywna",
                Icon: "✓",
                Title: "Aktywna",
                Sentence: s.ValidUntil is { } until ? $"Aktywna do {Date(until)}." : "Aktywna.",
                Action: new LicenseAction("manage", "Zarządzaj subskrypcją"),
                ValidUntil: s.ValidUntil),
            LicenseStatus.Expired => new LicenseWindowView(
                Code: "wygasla",
                Icon: "✕",
                Title: "Wygasła",
                Sentence: "Subskrypcja wygasła. Aplikacja działa w trybie odczytu: możesz przeglądać, szukać, słuchać i eksportować, " +
                          "ale nie dodawać pobrań ani zmieniać metadanych, ocen, tagów i playlist. Kolejka pobierania czeka na odnowienie.",
                Action: new LicenseAction("renew", "Odnów subskrypcję"),
                ValidUntil: null),
            LicenseStatus.Invalid => new LicenseWindowView(
                Code: "uniewazniona",
                Icon: "✕",
                Title: "Unieważniona",
                Sentence: "Ta subskrypcja została unieważniona. Aplikacja działa w trybie odczytu, tak jak wyżej.",
                Action: new LicenseAction("support", "Napisz do wsparcia"),
                ValidUntil: null),
            LicenseStatus.Moved => new LicenseWindowView(
                Code: "do_ponownej_aktywacji",
                Icon: "↻",
                Title: "Aktywuj to urządzenie ponownie",
                Sentence: "Wklej klucz jeszcze raz. To zdarza się, na przykład po przywróceniu danych z kopii zapasowej " +
                          "albo po przeniesieniu aplikacji. Twoje dane zostają.",
                Action: new LicenseAction("activate", "Aktywuj"),
                ValidUntil: null),
            _ => throw new ArgumentOutOfRangeException(nameof(s)),
        };
    }

    /// <summary>Zdanie po każdej odpowiedzi serwera.</summary>
    public static string ForOutcome(LicenseResult r, LicenseStatusView after)
    {
        // Several outcomes reuse a state sentence. Expired and Lapsed show the expired text,
        // Invalid shows the invalidated text, Rejected shows the reactivation text of Moved, and
        // Stopped shows the no-key text. For Active the date comes from the status read after the
        // operation, not from the result. An unlisted outcome throws, which RunAsync then turns
        // into the Unexpected sentence.
        return r.Outcome switch
        {
            LicenseOutcome.Active =>
                after.ValidUntil is { } until ? $"Aktywna do {Date(until)}." : "Aktywna.",
            LicenseOutcome.Expired or LicenseOutcome.Lapsed =>
                ForStatus(new LicenseStatusView(LicenseStatus.Expired)).Sentence,
            LicenseOutcome.Invalid =>
                ForStatus(new LicenseStatusView(LicenseStatus.Invalid)).Sentence,
            LicenseOutcome.Payload =>
                "W kluczu jest literówka. Sprawdź go jeszcze raz w mailu.",
            LicenseOutcome.Verification or LicenseOutcome.Binding =>
                "Nie udało się aktywować tego klucza. Sprawdź, czy skopiowałeś całość. Jeśli tak, napisz na " +
                "support@app.example.",
            LicenseOutcome.SeatLimit =>
                "Ten klucz działa już na wszystkich dozwolonych urządzeniach. Zwolnij miejsce na jednym z nich " +
                "(Ustawienia → Subskrypcja → Dezaktywuj) albo w panelu „Moje licencje” na stronie sklepu.",
            LicenseOutcome.RateLimited =>
                $"Za dużo prób aktywacji. Spróbuj ponownie za {RetryText(r.RetryAfter)}.",
            LicenseOutcome.Network =>
                "Nie udało się połączyć z serwerem subskrypcji. Sprawdź połączenie z internetem i spróbuj za chwilę. " +
                "Problem nie dotyczy klucza.",
            LicenseOutcome.Rejected =>
                ForStatus(new LicenseStatusView(LicenseStatus.Moved)).Sentence,
            LicenseOutcome.Deactivated =>
                "Urządzenie zostało dezaktywowane. Aplikacja działa tu w trybie odczytu.",
            LicenseOutcome.AlreadyChecking =>
                "Aplikacja właśnie sprawdza subskrypcję. Spróbuj za chwilę.",
            LicenseOutcome.Stopped =>
                ForStatus(new LicenseStatusView(LicenseStatus.NoKey)).Sentence,
            LicenseOutcome.Failed =>
                "Aplikacja nie może zapisać stanu subskrypcji na tym komputerze. Sprawdź wolne miejsce na dysku. " +
                "Jeśli się powtarza, napisz na support@app.example.",
            _ => throw new ArgumentOutOfRangeException(nameof(r)),
        };
    }

    public static string Unexpected() =>
        "Nie udało się dokończyć tej operacji. Spróbuj za chwilę. Jeśli się powtarza, napisz na support@app.example.";

    /// <summary>
    /// Converts to the local time zone before formatting, so near midnight the day shown can differ
    /// from the UTC day. The result has the day without a leading zero, the full month name and a
    /// four-digit year.
    /// </summary>
    public static string Date(DateTimeOffset when) =>
        when.ToLocalTime().ToString("d MMMM yyyy", Pl);

    private static string RetryText(TimeSpan? after)
    {
        // A missing delay counts as one minute, and any fraction is rounded up, so 1.2 s becomes 2
        // s and a null delay becomes 60 s.
        int seconds = (int)Math.Ceiling((after ?? TimeSpan.FromMinutes(1)).TotalSeconds);
        if (seconds < 60)
        {
            // Below 60 s a number is shown only when it is above 1. A delay of 0 or 1 second, or a
            // negative one, reads as the generic word for "a moment".
            return seconds > 1 ? $"{seconds} s" : "chwilę";
        }
        // Integer ceiling division: 60 s gives 1 min, 61 s gives 2 min (120/60) and 150 s gives 3
        // min (209/60). A null delay therefore reads as 1 min.
        int minutes = (seconds + 59) / 60;
        return $"{minutes} min";
    }
}
