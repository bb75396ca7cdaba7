/*
 * Search instrumentation. Begin returns a scope for a search kind and label, with an optional item
 * id, alongside peer probe counting and admission gating.
 */
using Soulseek;

namespace EvdaVo.HydraTION.Services;

/// <summary>
/// Instrumentacja wyszukiwań.
/// </summary>
public interface ISearchTelemetry
{
    ISearchScope Begin(SearchScopeKind kind, string label, string? itemId = null);

    PeerConnectionCounter PeerProbes { get; }

    PeerAdmissionGate PeerGate { get; }

    void Note(string text);
}
