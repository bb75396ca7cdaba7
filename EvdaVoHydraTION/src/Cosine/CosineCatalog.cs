/*
 * Defines the three failure types the client throws and the page record that list calls return.
 * The exception types split failures by cause: service down, key problem, or a request the service
 * refused. Ids are strings.
 */
using System.Text.Json.Serialization;

namespace EvdaVo.HydraTION.Cosine;

// ============================================================================
//  cosine.club — модели данных и исключения интеграции.
//  Чистые модели данных и исключения: без HttpClient, без UI.
//  Все поля идентификаторов — СТРОКИ: cosine.club отдаёт UUID, а не число.
// ============================================================================

#region Исключения

/// <summary>cosine.club недоступен (сеть / таймаут / 5xx): сервис сбоит.</summary>
public sealed class CosineUnavailableException : Exception
{
    /// <summary>
    /// Only this type takes an inner exception, which lets a transport failure be wrapped.
    /// </summary>
    public CosineUnavailableException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>Ключ cosine.club не задан или отклонён (401).</summary>
public sealed class CosineAuthException : Exception
{
    public CosineAuthException(string message) : base(message) { }
}

/// <summary>cosine.club ответил, но запрос отклонён (400/403/404/429/…): сервис цел.</summary>
public sealed class CosineRejectedException : Exception
{
    /// <summary>
    /// Also used for argument checks made before any request, such as a missing id or a too-short
    /// query.
    /// </summary>
    public CosineRejectedException(string message) : base(message) { }
}

#endregion // Исключения

#region Контракт

/// <summary>
/// Страница успешного ответа cosine.club: эндпоинты отвечают конвертом
/// {"success": true, "data": ..., "meta": {...}}.
/// </summary>
public sealed record CosinePage<T>(IReadOnlyList<T> Data, CosineMeta Meta, bool Success);

#endregion // Контракт
