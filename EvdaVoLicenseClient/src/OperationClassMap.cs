using EvdaVo.License.Core;

namespace EvdaVo.License.Client;

/// <summary>
/// Mapa operacja → klasa kosztu, podawana przez aplikację.
/// </summary>
public sealed class OperationClassMap
{
    /// <summary>
    /// Stored as given, so later changes to the caller's dictionary show through here.
    /// </summary>
    private readonly IReadOnlyDictionary<string, OperationClass> _entries;

    public OperationClassMap(IReadOnlyDictionary<string, OperationClass> entries) => _entries = entries;

    /// <summary>Nieznana operacja = najcięższa klasa.</summary>
    public OperationClass Classify(string operation)
        => _entries.TryGetValue(operation, out var c) ? c : OperationClass.ZmianaStanu;

    /// <summary>
    /// Exposes the same dictionary the map classifies from.
    /// </summary>
    public IReadOnlyDictionary<string, OperationClass> Entries => _entries;
}
