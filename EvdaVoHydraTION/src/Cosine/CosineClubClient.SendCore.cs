/*
 * The raw request of CosineClubClient: waits for the shared request slot, sends one request on a
 * route relative to the client's base address with an optional JSON body, and returns the response
 * text. A status outside 2xx goes through ThrowFor, which always throws a typed exception; a
 * transport failure or a timeout not asked for by the caller becomes CosineUnavailableException
 * with the original exception inside.
 */
using System.Net.Http.Json;

namespace EvdaVo.HydraTION.Cosine;

public sealed partial class CosineClubClient
{
    /// <summary>Jedno żądanie: odstęp między żądaniami, wysyłka, treść odpowiedzi albo błąd typowany.</summary>
    private async Task<string> SendCoreAsync(HttpMethod method, string path,
        object? payload, string context, CancellationToken ct)
    {
        await WaitForSlotAsync(ct);
        using var request = new HttpRequestMessage(method, path);
        // The body is written with the same snake_case options the responses are read with.
        if (payload is not null)
            request.Content = JsonContent.Create(payload, payload.GetType(), options: Json);
        HttpResponseMessage response;
        string body;
        try
        {
            response = await _http.SendAsync(request, ct);
            body = await response.Content.ReadAsStringAsync(ct);
        }
        catch (Exception ex) when (ex is HttpRequestException
            || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            throw new CosineUnavailableException(ex.GetBaseException().Message, ex);
        }
        using (response)
        {
            if (!response.IsSuccessStatusCode)
                ThrowFor(response, body, context);
            return body;
        }
    }
}
