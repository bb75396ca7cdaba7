using System.Text.Json.Serialization;

namespace EvdaVo.HydraTION.Cosine;

// ============================================================================
//  cosine.club — модели данных интеграции.
//  Чистые модели данных: без HttpClient, без UI.
// ============================================================================

#region Контракт

/// <summary>
/// Метаданные пагинации cosine.club. По умолчанию — первая и единственная страница.
/// </summary>
public sealed record CosinePagination(int CurrentPage = 1, int TotalPages = 1);
#endregion // Контракт
