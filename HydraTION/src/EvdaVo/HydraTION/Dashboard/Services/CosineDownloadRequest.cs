using EvdaVo.HydraTION.Cosine;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>
/// Co o pobranie prosi strona (Cosine.club/Player/Generator)
/// </summary>
/// <param name="SessionLabel">Nazwa sesji, gdy pierwszy plik otwiera nową</param>
public sealed record CosineDownloadRequest(
    string Artist,
    string Title,
    string? VideoUri = null,
    string? SessionLabel = null);
