using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Manager;

/// <summary>
/// Menedżer jest niedostępny.
/// </summary>
public sealed class ManagerUnavailableException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>Menedżer odrzucił żądanie.</summary>
public sealed class ManagerRejectedException(string message) : Exception(message);
