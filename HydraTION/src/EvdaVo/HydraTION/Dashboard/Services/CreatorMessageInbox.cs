/*
 * Takes a user's message to the creator, validates it, appends it as one JSON line to a local log,
 * then posts it over HTTPS to a target that a callback supplies on demand. SubmitAsync does the
 * saving and then calls SendAsync. SendAsync alone talks to the network and writes nothing to the
 * log. Every outcome becomes a CreatorMessageResult whose state, reason, Retryable and Configured
 * flags tell the dashboard what happened. Only cancellation by the caller escapes as an exception.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace EvdaVo.HydraTION.Dashboard.Services;

// Każda wysłana wiadomość do autora trafia najpierw do pliku dzienników na tym
// komputerze, a dopiero potem usiłuje dotrzeć na serwer — chodzi o to, żeby
// wiadomość nie przepadła tylko dlatego, że sieć zawiodła. Tu siedzi sama reguła
// „najpierw na dysk, potem w sieć”.
public sealed class CreatorMessageInbox
{
    /// <summary>
    /// Used as HttpClient.Timeout and also printed in the timeout reason, which reads 10 s.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    private string logPath;
    /// <summary>
    /// Read on every send, so a changed configuration takes effect without recreating the inbox;
    /// null means sending is not set up.
    /// </summary>
    private Func<CreatorMessageTarget?> target;
    /// <summary>
    /// When given, this handler is not disposed along with the per-call client.
    /// </summary>
    private HttpMessageHandler? handler;

    public const int MaxMessageLength = 2000;
    public const string Route = "/api/creator-message";
    public const string SecretHeader = "X-Dashboard-Secret";

    public CreatorMessageInbox(string logPath, Func<CreatorMessageTarget?> target, HttpMessageHandler? handler = null)
    {
        this.logPath = logPath;
        this.target = target;
        this.handler = handler;
    }

    public string LogPath => logPath;

    // Najpierw na dysk, dopiero potem w sieć: nawet gdy serwer nie odpowie, wiadomość
    // jest już zapisana lokalnie.
    public async Task<CreatorMessageResult> SubmitAsync(string? message, string? contact, CancellationToken ct)
    {
        // Rejected before anything is written when blank or longer than 2000 characters; the
        // result has no reason and is not retryable.
        if (string.IsNullOrWhiteSpace(message) || message.Length > MaxMessageLength)
            return new CreatorMessageResult(CreatorMessageState.Invalid, null, false, true);

        Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
        // One JSON object per line, stamped with the UTC time of receipt; contact may be null.
        var line = JsonSerializer.Serialize(new { message, contact, receivedAtUtc = DateTimeOffset.UtcNow });
        await File.AppendAllTextAsync(logPath, line + "\n", ct);

        return await SendAsync(message, contact, ct);
    }

    public async Task<CreatorMessageResult> SendAsync(string? message, string? contact, CancellationToken ct)
    {
        // A null target yields Configured false, letting the caller tell missing setup apart from
        // a failed delivery.
        var target = this.target();
        if (target is null)
            return new CreatorMessageResult(CreatorMessageState.SavedNotSent,
                "wysyłka nie jest skonfigurowana", false, false);
        if (!IsSafeUrl(target.Url))
            return new CreatorMessageResult(CreatorMessageState.SavedNotSent,
                "adres wysyłki nie używa https", false, true);

        try
        {
            // Passing false keeps an injected handler usable after this client is disposed.
            using var http = handler is null ? new HttpClient() : new HttpClient(handler, false);
            http.Timeout = Timeout;
            using var request = new HttpRequestMessage(HttpMethod.Post,
                target.Url.TrimEnd('/') + Route) { Content = JsonContent.Create(new { message, contact }) };
            request.Headers.Add(SecretHeader, target.AccessKey);

            using var response = await http.SendAsync(request, ct);
            // A 401 means the key was refused, so it is marked not retryable, while any other
            // non-success status may succeed later.
            return response.IsSuccessStatusCode
                ? new CreatorMessageResult(CreatorMessageState.Sent)
                : new CreatorMessageResult(CreatorMessageState.SavedNotSent,
                    ReasonFor(response.StatusCode),
                    Retryable: response.StatusCode != System.Net.HttpStatusCode.Unauthorized);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException or InvalidOperationException
                                   && !ct.IsCancellationRequested)
        {
            // The filter above requires the caller's token to be uncancelled, so a
            // TaskCanceledException here comes from the client timeout. A bad address is marked
            // not retryable, since retrying cannot change it.
            var reason = ex is TaskCanceledException
                ? $"serwer nie odpowiedział w ciągu {Timeout.TotalSeconds:0} s"
                : "brak połączenia z serwerem";
            return new CreatorMessageResult(CreatorMessageState.SavedNotSent, reason,
                Retryable: ex is not UriFormatException);
        }
    }

    private static string ReasonFor(System.Net.HttpStatusCode code) => code switch
    {
        System.Net.HttpStatusCode.TooManyRequests => "limit wiadomości na godzinę jest wyczerpany",
        System.Net.HttpStatusCode.Unauthorized => "serwer odrzucił klucz dostępu",
        System.Net.HttpStatusCode.BadGateway => "serwer nie przekazał wiadomości dalej",
        _ => $"serwer zwrócił błąd ({(int)code})",
    };

    private static bool IsSafeUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback));
}

/// <summary>
/// Configured is false only when no target exists; Reason stays null on success and on invalid
/// input.
/// </summary>
public sealed record CreatorMessageResult(
    CreatorMessageState State,
    string? Reason = null,
    bool Retryable = false,
    bool Configured = true);

public sealed record CreatorMessageTarget(string Url, string AccessKey);
