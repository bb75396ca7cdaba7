using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using EvdaVo.HydraTION.Dashboard.Services;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <param name="State">Co spotkało wiadomość</param>
/// <param name="Reason">Co przeszkodziło, zrozumiałe dla twórcy. Bez adresów, kluczy i szczegółów protokołu</param>
/// <param name="Retryable">Czy ten sam zapis można wysłać jeszcze raz. Przy błędnym adresie serwera ani przy odrzuconym kluczu nie ma sensu</param>
/// <param name="Configured">Czy wysyłka w ogóle jest włączona</param>
public sealed record CreatorMessageResult(
    CreatorMessageState State,
    string? Reason = null,
    bool Retryable = false,
    bool Configured = true);

/// <summary>
/// Dokąd panel wysyła wiadomość: adres serwera HydraTION i klucz dostępu
/// </summary>
/// <param name="Url">Adres usługi, bez ścieżki</param>
/// <param name="AccessKey">Klucz dostępu wysyłany w nagłówku</param>
public sealed record CreatorMessageTarget(string Url, string AccessKey);

/// <summary>
/// Skrzynka panelu na wiadomości do twórcy tej aplikacji. Każda wiadomość
/// najpierw zostaje zapisana lokalnie, dopiero potem próbuje się ją wysłać dalej. Dzięki temu
/// nie znika, gdy serwer nie odpowie.
/// 
/// Wysyłka idzie do serwera HydraTION (<c>POST /api/creator-message</c>).
/// </summary>
public sealed class CreatorMessageInbox
{
    private string? _logPath;
    private Func<CreatorMessageTarget?> _target;
    private HttpMessageHandler? _handler;

    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Najdłuższa przyjmowana treść wiadomości.
    /// </summary>
    public const int MaxMessageLength = 2_000;

    /// <summary>
    /// Trasa serwera HydraTION dopisana do jego adresu.
    /// </summary>
    public const string Route = "/api/creator-message";

    /// <summary>
    /// Nagłówek z kluczem dostępu.
    /// </summary>
    public const string SecretHeader = "X-Dashboard-Secret";

    /// <param name="target">
    /// Pobierany od nowa przy każdej wysyłce
    /// </param>
    /// <param name="handler">Procedura obsługi dla <see cref="HttpClient"/>; bez niej używana jest domyślna</param>
    public CreatorMessageInbox(string logPath, Func<CreatorMessageTarget?> target, HttpMessageHandler? handler = null)
    {
        _logPath = logPath;
        _target = target;
        _handler = handler;
    }

    /// <summary>Plik, do którego trafiają wszystkie wiadomości.</summary>
    public string LogPath => _logPath;

    /// <param name="message">Treść; pustej ani zbyt długiej nie zapisuje wcale, żeby plik nie rósł od śmieci</param>
    /// <param name="contact">Jak wrócić do nadawcy, o ile to podano</param>
    public async Task<CreatorMessageResult> SubmitAsync(string? message, string? contact, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(message) || message.Length > MaxMessageLength)
            return new(CreatorMessageState.Invalid);

        // The log path must have a directory part, or the null-forgiving operator will fail here.
        Directory.CreateDirectory(Path.GetDirectoryName(_logPath)!);
        // Each message is one JSON line, so the file can be read line by line even if it is cut
        // off partway.
        var line = JsonSerializer.Serialize(new { Message = message, Contact = contact, ReceivedAtUtc = DateTimeOffset.UtcNow });
        // Doklejane zamiast przepisywane w całości, żeby dwie wiadomości z dwóch kart
        // przeglądarki nie nadpisały sobie nawzajem pliku
        await File.AppendAllTextAsync(_logPath, line + "\n", ct);

        // By this point the message is already saved, so any failure of the send below still
        // leaves a local copy.
        return await SendAsync(message, contact, ct);
    }

    /// <summary>
    /// Wysyła wiadomość do serwera HydraTION. Nie zapisuje jej lokalnie:
    /// tym zajmuje się <see cref="SubmitAsync"/>
    /// </summary>
    public async Task<CreatorMessageResult> SendAsync(string message, string? contact, CancellationToken ct)
    {
        // The target is read again on every call, so a change to the configuration takes effect
        // without creating a new inbox.
        if (_target.Invoke() is not { } target)
            return new(CreatorMessageState.SavedNotSent, "wysyłka nie jest skonfigurowana", Configured: false);

        // This check runs before any request is built, so the key is never sent over plain http to
        // a host that is not loopback.
        if (!IsSafeUrl(target.Url))
            return new(CreatorMessageState.SavedNotSent, "adres wysyłki nie używa https");

        try
        {
            // When a handler is passed in, it is not disposed here, so the same handler can be
            // reused across sends.
            using var http = _handler is null ? new HttpClient() : new HttpClient(_handler, disposeHandler: false);
            http.Timeout = Timeout;
            using var request = new HttpRequestMessage(HttpMethod.Post, target.Url.TrimEnd('/') + Route)
            {
                Content = JsonContent.Create(new { Message = message, Contact = contact })
            };
            request.Headers.Add(SecretHeader, target.AccessKey);

            using var response = await http.SendAsync(request, ct);
            // A rejected key will be rejected again, so 401 is the only non-success status marked
            // as not worth retrying.
            return response.IsSuccessStatusCode
                ? new(CreatorMessageState.Sent)
                : new(CreatorMessageState.SavedNotSent, ReasonFor(response.StatusCode),
                    Retryable: response.StatusCode is not HttpStatusCode.Unauthorized);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or UriFormatException or InvalidOperationException && !ct.IsCancellationRequested)
        {
            // Połączenie przerwane, DNS niedostępny albo przekroczony czas: komunikat ogólny, a nie sam błąd
            return new(CreatorMessageState.SavedNotSent,
                ex is TaskCanceledException
                    ? $"serwer nie odpowiedział w ciągu {Timeout.TotalSeconds:0} s"
                    : "brak połączenia z serwerem",
                Retryable: ex is not UriFormatException);
        }
    }

    private static string ReasonFor(HttpStatusCode code) => code switch
    {
        HttpStatusCode.TooManyRequests => "limit wiadomości na godzinę jest wyczerpany",
        HttpStatusCode.Unauthorized => "serwer odrzucił klucz dostępu",
        HttpStatusCode.BadGateway => "serwer nie przekazał wiadomości dalej",
        _ => $"serwer zwrócił błąd ({(int)code})"
    };

    // Adres niesie klucz: bez https szedłby jawnym tekstem, a loopback zostaje
    // do sprawdzania bez sieci i nie wychodzi na zewnątrz
    private static bool IsSafeUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return false;
        return uri.Scheme == Uri.UriSchemeHttps
            || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback);
    }
}
