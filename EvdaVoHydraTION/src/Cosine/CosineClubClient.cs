/*
 * Wraps the cosine.club v1 REST API: public methods check their arguments, build relative routes
 * with escaped ids and clamped paging, and pass them to SendAsync. GetListAsync and GetObjectAsync
 * unwrap the {success, data, meta} envelope. SendAsync reports each outcome to the Outcome
 * callback without catching anything. ThrowFor turns HTTP statuses into the three typed
 * exceptions. All instances share one static gate and last-request timestamp, so WaitForSlotAsync
 * spaces requests process-wide.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using EvdaVo.HydraTION.I18n;
using EvdaVo.HydraTION.Metadata;

namespace EvdaVo.HydraTION.Cosine;

/// <summary>
/// HTTP-клиент cosine.club — публичное API v1.
/// Покрывает эндпоинты: search, tracks/{id}, tracks/{id}/similar, tracks/lookup и playlists (CRUD).
///
/// Авторизация: заголовок Authorization: Bearer &lt;ключ&gt;. Ошибки разбираются по статусу:
/// 401 — ключ отклонён, 429 — превышен лимит (с учётом Retry-After), 403 — чужой плейлист,
/// 5xx — сервис недоступен, прочие — запрос отклонён.
/// </summary>
public sealed partial class CosineClubClient
{
    /// <summary>Событие результата запроса (успех/ошибка UI).</summary>
    public Action<Exception?>? Outcome { get; set; }

    /// <summary>
    /// Used as an exception filter, so it runs before the stack unwinds and always returns false:
    /// the exception is never caught here and propagates unchanged.
    /// </summary>
    bool Notify(Exception? ex)
    {
        // A faulty Outcome handler must not replace the original exception or break a successful
        // call, so anything it throws is swallowed.
        try
        {
            // A rejection is reported exactly like success (null), unavailable and auth failures
            // are reported with the exception, and any other exception type (for example
            // cancellation) is not reported at all.
            if (ex is null || ex is CosineRejectedException) Outcome?.Invoke(null);
            else if (ex is CosineUnavailableException || ex is CosineAuthException) Outcome?.Invoke(ex);
        } catch { }
        return false;
    }

    public const string DefaultBaseAddress = "https://cosine.club/api/v1";

    private const string OpQuery = "msg.err.cosine_op_query";

    // Запросы к cosine разносятся не чаще чем раз в MinRequestIntervalMilliseconds — общий
    // интервал на все экземпляры клиента.
    static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Shared by every instance and guarded by Gate; MinValue makes the first request wait zero.
    /// </summary>
    static DateTimeOffset _lastRequestAt = DateTimeOffset.MinValue;
    private const int MinRequestIntervalMilliseconds = 600;

    /// <summary>
    /// Web defaults give case-insensitive reads, snake_case maps SimilarTracks to similar_tracks,
    /// and null properties are left out when writing, so an update request with no name sends no
    /// name field.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly HttpClient _http;

    /// <summary>HttpClient должен быть настроен: BaseAddress cosine API + заголовок Authorization.</summary>
    public CosineClubClient(HttpClient http) => _http = http;

    /// <summary>
    /// Собирает клиент с ключом cosine (заголовок Authorization: Bearer). apiKey — сама строка
    /// ключа; в сообщения об ошибках она не попадает.
    /// </summary>
    public static CosineClubClient Create(string apiKey, string? baseAddress = null)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
            throw DomainError.Of<CosineAuthException>(m => new CosineAuthException(m), "msg.err.cosine_no_api_key");

        var address = baseAddress ?? DefaultBaseAddress;
        if (!address.EndsWith('/')) address += "/";   // чтобы базовый путь /api/v1 не отбрасывался относительными маршрутами

        var http = MetadataHttp.CreateClient();
        http.BaseAddress = new Uri(address);
        // The header is added without validation so the key string goes out as given after
        // trimming; the key itself is not put into any error built here.
        http.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "Bearer " + apiKey.Trim());
        return new CosineClubClient(http);
    }

    /// <summary>Полнотекстовый поиск по каталогу cosine. Ответ обёрнут в {success, data, meta}.</summary>
    public Task<CosinePage<CosineTrack>> SearchAsync(string query, int limit = 20, int page = 1, CancellationToken ct = default)
    {
        // A null query is treated as empty, so it fails the length check below instead of throwing
        // a null reference.
        var q = query?.Trim() ?? "";
        if (q.Length < 2)
            throw DomainError.Of<CosineRejectedException>(m => new CosineRejectedException(m), "msg.err.cosine_query_too_short");

        // Example: limit 500 and page 0 become limit=100&page=1; the query text is
        // percent-escaped.
        return GetListAsync<CosineTrack>(
            $"search?q={Uri.EscapeDataString(q)}&limit={ClampLimit(limit)}&page={Math.Max(1, page)}", ct);
    }

    /// <summary>Похожие треки (GET https://cosine.club/api/v1/tracks/{uuid}/similar). Ответ обёрнут в {success, data, meta}.</summary>
    public async Task<CosineSimilarResponse> GetSimilarAsync(string trackId, int limit = 20, int page = 1, CancellationToken ct = default)
    {
        RequireId(trackId, "msg.err.cosine_missing_track_id");
        // Similar-track results use their own envelope type instead of GetObjectAsync, so that
        // Meta and Success are kept in the returned response.
        var env = Deserialize<Envelope<CosineSimilarResult>>(await SendAsync(HttpMethod.Get,
            $"tracks/{Uri.EscapeDataString(trackId)}/similar?limit={ClampLimit(limit)}&page={Math.Max(1, page)}", null, OpQuery, ct));
        var result = env.Data ?? throw DomainError.Of<CosineRejectedException>(m => new CosineRejectedException(m), "msg.err.cosine_no_similar_list");
        // A missing similar list becomes an empty list and missing meta becomes a default
        // CosineMeta, so callers never receive null collections from here.
        return new CosineSimilarResponse(result with { SimilarTracks = result.SimilarTracks ?? [] }, env.Meta ?? new CosineMeta(), env.Success);
    }

    /// <summary>
    /// Карточка трека по UUID — эндпоинт GET https://cosine.club/api/v1/tracks/{id}.
    /// <c>null</c> — трека нет (404).
    /// </summary>
    public async Task<CosineTrack?> GetTrackAsync(string trackId, CancellationToken ct = default)
    {
        RequireId(trackId, "msg.err.cosine_missing_track_id");
        // Only a rejection whose message contains the text (404) becomes null; every other
        // rejection, and every auth or availability error, propagates.
        try
        {
            return await GetObjectAsync<CosineTrack>("tracks/" + Uri.EscapeDataString(trackId), ct);
        }
        catch (CosineRejectedException ex) when (ex.Message.Contains("(404)"))
        {
            return null; // неизвестный/устаревший UUID — штатный исход, не ошибка
        }
    }

    /// <summary>Поиск трека по внешней ссылке — GET tracks/lookup?url=….</summary>
    public Task<CosinePage<CosineTrack>> LookupAsync(string url, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(url))
            throw DomainError.Of<CosineRejectedException>(m => new CosineRejectedException(m), "msg.err.cosine_address_required");

        return GetListAsync<CosineTrack>("tracks/lookup?url=" + Uri.EscapeDataString(url.Trim()), ct);
    }

    /// <summary>Все плейлисты аккаунта (ключа), с пагинацией.</summary>
    public Task<CosinePage<CosinePlaylist>> ListPlaylistsAsync(int limit = 50, int page = 1, CancellationToken ct = default)
        => GetListAsync<CosinePlaylist>($"playlists?limit={ClampLimit(limit)}&page={Math.Max(1, page)}", ct);

    /// <summary>Создаёт плейлист. Имя обязательно; isPublic — опционально.</summary>
    public Task<CosinePlaylist> CreatePlaylistAsync(string name, bool? isPublic = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw DomainError.Of<CosineRejectedException>(m => new CosineRejectedException(m), "msg.err.cosine_playlist_name_empty");

        // The name is trimmed before sending; isPublic stays null when not given, and the
        // serializer then leaves it out of the body.
        return GetObjectAsync<CosinePlaylist>("playlists", HttpMethod.Post,
            new CosineCreatePlaylistRequest(name.Trim(), isPublic), ct);
    }

    /// <summary>Детали плейлиста с треками. Не свой плейлист — 403 (CosineRejected).</summary>
    public async Task<CosinePlaylistDetail> GetPlaylistAsync(string playlistId, CancellationToken ct = default)
    {
        RequireId(playlistId, "msg.err.cosine_missing_playlist_id");
        var d = await GetObjectAsync<CosinePlaylistDetail>("playlists/" + Uri.EscapeDataString(playlistId), ct);
        return d with { Tracks = d.Tracks ?? [] };   // по API поле может отсутствовать — пустой плейлист
    }

    /// <summary>Переименовывает / меняет видимость плейлиста. Не задано поле — не меняется.</summary>
    public Task<CosinePlaylist> UpdatePlaylistAsync(string playlistId, string? name = null, bool? isPublic = null, CancellationToken ct = default)
    {
        RequireId(playlistId, "msg.err.cosine_missing_playlist_id");
        // Null arguments are omitted from the PUT body by the serializer's ignore-when-null
        // setting; an empty or whitespace name is trimmed but still sent.
        return GetObjectAsync<CosinePlaylist>("playlists/" + Uri.EscapeDataString(playlistId), HttpMethod.Put,
            new CosineUpdatePlaylistRequest(name?.Trim(), isPublic), ct);
    }

    /// <summary>Удаляет плейлист. Несуществующий — NotFound (CosineRejected).</summary>
    public async Task DeletePlaylistAsync(string playlistId, CancellationToken ct = default)
    {
        RequireId(playlistId, "msg.err.cosine_missing_playlist_id");
        await SendAsync(HttpMethod.Delete, "playlists/" + Uri.EscapeDataString(playlistId), null, "msg.err.cosine_op_delete_playlist", ct);
    }

    /// <summary>Добавляет трек (по UUID) в плейлист.</summary>
    public async Task AddTrackAsync(string playlistId, string trackId, CancellationToken ct = default)
    {
        RequireId(playlistId, "msg.err.cosine_missing_playlist_id");
        RequireId(trackId, "msg.err.cosine_missing_track_id");
        await SendAsync(HttpMethod.Post, "playlists/" + Uri.EscapeDataString(playlistId) + "/tracks",
            new CosineAddTrackRequest(trackId), "msg.err.cosine_op_add_track", ct);
    }

    /// <summary>Убирает трек из плейлиста — DELETE /playlists/{id}/tracks/{trackId}.</summary>
    public async Task RemoveTrackAsync(string playlistId, string trackId, CancellationToken ct = default)
    {
        RequireId(playlistId, "msg.err.cosine_missing_playlist_id");
        RequireId(trackId, "msg.err.cosine_missing_track_id");
        await SendAsync(HttpMethod.Delete, "playlists/" + Uri.EscapeDataString(playlistId) + "/tracks/" + Uri.EscapeDataString(trackId),
            null, "msg.err.cosine_op_remove_track", ct);
    }

    /// <summary>
    /// Проверяет работу авторизации дешёвым вызовом (список плейлистов).
    /// Исключение (auth/rate/сеть) пробрасывается — вызывающий трактует это как «не работает».
    /// </summary>
    public async Task<string> TestAsync(CancellationToken ct = default)
    {
        var list = await ListPlaylistsAsync(limit: 1, page: 1, ct);
        // Only the wording changes: one form when Total is exactly 1, another with the number for
        // every other count, including 0.
        return list.Meta.Total == 1 ? "OK — 1 playlista na koncie" : $"OK — {list.Meta.Total} playlist na koncie";
    }

    // ------------------------------------------------------------------
    // внутреннее: запрос + разбор конверта {success, data, meta}
    // ------------------------------------------------------------------
    private async Task<CosinePage<T>> GetListAsync<T>(string path, CancellationToken ct)
    {
        // A missing data array becomes an empty list and missing meta a default CosineMeta.
        var env = Deserialize<Envelope<List<T>>>(await SendAsync(HttpMethod.Get, path, null, OpQuery, ct));
        return new CosinePage<T>(env.Data ?? [], env.Meta ?? new CosineMeta(), env.Success);
    }

    private Task<T> GetObjectAsync<T>(string path, CancellationToken ct)
        => GetObjectAsync<T>(path, HttpMethod.Get, payload: null, ct);

    private async Task<T> GetObjectAsync<T>(string path, HttpMethod method, object? payload, CancellationToken ct)
    {
        var env = Deserialize<Envelope<T>>(await SendAsync(method, path, payload, OpQuery, ct));
        // Unlike lists, a single object has no empty fallback: null data is a rejection.
        return env.Data ?? throw DomainError.Of<CosineRejectedException>(m => new CosineRejectedException(m), "msg.err.cosine_empty_response");
    }

    // ------------------------------------------------------------------
    // общий канал: авторизация + лимит + типизированные ошибки
    // ------------------------------------------------------------------
    /// <summary>Обёртка с обратной связью: фиксирует исход запроса и пробрасывает ошибку выше.</summary>
    private async Task<string> SendAsync(HttpMethod method, string path,
        object? payload, string context, CancellationToken ct)
    {
        // The filter calls Notify before unwinding and never catches, so the original exception
        // and stack trace reach the caller; on success Notify(null) runs before the body is
        // returned.
        try
        {
            var result = await SendCoreAsync(method, path, payload, context, ct);
            Notify(null);
            return result;
        }
        catch (Exception ex) when (Notify(ex)) { throw; }
    }

    /// <summary>
    /// Always throws. 401 means an auth error, 429 and 403 are rejections, any other status of 500
    /// or more means the service is unavailable, and everything else is a rejection that names the
    /// operation and status. The API message, when readable, is added as detail.
    /// </summary>
    private static void ThrowFor(HttpResponseMessage response, string body, string context)
    {
        var status = (int)response.StatusCode;
        var apiMessage = TryReadMessage(body);

        switch (response.StatusCode)
        {
            case HttpStatusCode.Unauthorized:
                throw DomainError.Of<CosineAuthException>(m => new CosineAuthException(m), "msg.err.cosine_api_key_rejected");

            case HttpStatusCode.TooManyRequests:
                // Only a delta-form Retry-After is used, rounded up: 2.3 seconds becomes 3. A
                // date-form value leaves Delta null and yields the message without seconds.
                var wait = response.Headers.RetryAfter?.Delta?.TotalSeconds;
                throw wait is { } w
                    ? DomainError.Of<CosineRejectedException>(m => new CosineRejectedException(m), "msg.err.cosine_rate_limited_seconds", ("seconds", Math.Ceiling(w)))
                    : DomainError.Of<CosineRejectedException>(m => new CosineRejectedException(m), "msg.err.cosine_rate_limited");

            case HttpStatusCode.Forbidden:
                throw apiMessage is null
                    ? DomainError.Of<CosineRejectedException>(m => new CosineRejectedException(m), "msg.err.cosine_not_your_playlist")
                    : DomainError.Of<CosineRejectedException>(m => new CosineRejectedException(m), "msg.err.cosine_not_your_playlist_detail", ("detail", apiMessage));

            default:
                if (status >= 500)
                    throw apiMessage is not null
                        ? DomainError.Of<CosineUnavailableException>(m => new CosineUnavailableException(m), "msg.err.cosine_server_error_detail", ("status", status), ("operation", context), ("detail", apiMessage))
                        : DomainError.Of<CosineUnavailableException>(m => new CosineUnavailableException(m), "msg.err.cosine_server_error", ("status", status), ("operation", context));

                throw apiMessage is not null
                    ? DomainError.Of<CosineRejectedException>(m => new CosineRejectedException(m), "msg.err.cosine_operation_failed_detail", ("operation", context), ("status", status), ("detail", apiMessage))
                    : DomainError.Of<CosineRejectedException>(m => new CosineRejectedException(m), "msg.err.cosine_operation_failed", ("operation", context), ("status", status));
        }
    }

    /// <summary>
    /// Returns null for an empty body or one that is not valid JSON, so an error page in HTML still
    /// produces a status-only message.
    /// </summary>
    private static string? TryReadMessage(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try { return Deserialize<CosineError>(body).Message; }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// A body of the JSON literal null deserializes to null and is turned into a rejection here, so
    /// callers never get a null envelope.
    /// </summary>
    private static T Deserialize<T>(string body)
        => JsonSerializer.Deserialize<T>(body, Json)
           ?? throw DomainError.Of<CosineRejectedException>(m => new CosineRejectedException(m), "msg.err.cosine_unreadable_response");

    /// <summary>
    /// Holding the gate during the delay makes concurrent callers queue, and each one measures from
    /// the previous caller's stamp.
    /// </summary>
    private static async Task WaitForSlotAsync(CancellationToken ct)
    {
        // If cancellation happens while waiting for the gate, the call exits before the try block,
        // so no release is made for a slot it never took.
        await Gate.WaitAsync(ct);
        try
        {
            // Example: the last request was 200 ms ago, so wait = 600 − 200 = 400 ms; after 700 ms
            // the value is negative and there is no delay.
            var wait = MinRequestIntervalMilliseconds - (DateTimeOffset.UtcNow - _lastRequestAt).TotalMilliseconds;
            if (wait > 0) await Task.Delay((int)wait, ct);
            // The stamp is set only after the delay finishes; a cancelled delay leaves the
            // previous stamp in place and still releases the gate.
            _lastRequestAt = DateTimeOffset.UtcNow;
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Example: 0 becomes 1, 20 stays 20, 250 becomes 100.
    /// </summary>
    private static int ClampLimit(int limit) => Math.Clamp(limit, 1, 100);

    private static void RequireId(string? value, string missingKey)
    {
        // Null, empty and whitespace ids are rejected before any request, so routes never end in
        // an empty segment.
        if (string.IsNullOrWhiteSpace(value))
            throw DomainError.Of<CosineRejectedException>(m => new CosineRejectedException(m), missingKey);
    }

    /// <summary>Конверт ответа cosine.club: {"success": …, "data": …, "meta": {...}}.</summary>
    private sealed record Envelope<T>(T? Data, CosineMeta? Meta, bool Success = true);
}
