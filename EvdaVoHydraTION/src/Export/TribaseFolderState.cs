/*
 * Asks the managing backend at a base URL for its root folder and reduces every outcome to one of
 * four states, carrying the folder only on success. A blank address is answered without any
 * request, and a rejection maps to NoLocalBackend. Network, address and timeout failures map to
 * Unavailable. Any other exception, and cancellation by the caller, propagates.
 */
using EvdaVo.HydraTION.Export;
using EvdaVo.HydraTION.Manager;

namespace EvdaVo.HydraTION.Export;

/// <summary>
/// Stan folderu backendu: <see cref="Ok"/> z podpowiedzią katalogu albo jeden ze stanów błędu.
/// </summary>
public sealed record TribaseFolderState(string State, string? RootHint)
{
    /// <summary>Katalog backendu odczytany (<c>ManagerClient.GetBackendRootAsync</c>).</summary>
    public const string Ok = "ok";

    /// <summary>Backend nieosiągalny lub przekroczony czas.</summary>
    public const string Unavailable = "niedostepny";

    /// <summary>Backend odrzucił zapytanie (brak lokalnego backendu).</summary>
    public const string NoLocalBackend = "brak_backendu_local";

    /// <summary>Brak adresu backendu.</summary>
    public const string NoAddress = "brak_adresu";
}

/// <summary>
/// Odczyt katalogu backendu przez <see cref="ManagerClient"/>.
/// </summary>
public static class TribaseFolderReader
{
    /// <summary>Limit czasu zapytania.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Pyta backend pod <paramref name="baseUrl"/> o katalog; błędy sieci, złe adresy i
    /// przekroczenie <see cref="Timeout"/> dają <see cref="TribaseFolderState.Unavailable"/>.
    /// Anulowanie przez <paramref name="ct"/> jest przepuszczane dalej.
    /// </summary>
    public static async Task<TribaseFolderState> ReadAsync(
        string baseUrl,
        CancellationToken ct,
        Func<string, ManagerClient>? clientFactory = null)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
            return new TribaseFolderState(TribaseFolderState.NoAddress, RootHint: null);

        try
        {
            // A clientFactory replaces the default client, which is built with a three-second
            // HttpClient timeout. new Uri throws UriFormatException on a malformed or relative
            // address, which is caught below.
            using var http = clientFactory is null
                ? new HttpClient { BaseAddress = new Uri(baseUrl), Timeout = Timeout }
                : null;
            var client = clientFactory is null
                ? new ManagerClient(http!, null)
                : clientFactory(baseUrl);

            var root = await client.GetBackendRootAsync(ct);
            return new TribaseFolderState(TribaseFolderState.Ok, root);
        }
        catch (ManagerRejectedException)
        {
            return new TribaseFolderState(TribaseFolderState.NoLocalBackend, RootHint: null);
        }
        catch (Exception ex) when (ex is ManagerUnavailableException
            or UriFormatException
            or HttpRequestException
            || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            return new TribaseFolderState(TribaseFolderState.Unavailable, RootHint: null);
        }
    }
}
