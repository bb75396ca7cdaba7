using Soulseek;

namespace EvdaVo.HydraTION.Services;

public enum SearchScopeKind
{
    Element,
    Variant,
}

/// <summary>
/// Instrumentacja wyszukiwań.
/// </summary>
public interface ISearchTelemetry
{
    /// <summary>
    /// The scope is closed by disposing it, so callers should wrap it in using.
    /// </summary>
    ISearchScope Begin(SearchScopeKind kind, string label, string? itemId = null);

    PeerConnectionCounter PeerProbes { get; }

    PeerAdmissionGate PeerGate { get; }

    void Note(string text);
}

public interface ISearchScope : IDisposable
{
    /// <summary>
    /// Responses and files are optional. Only the candidate count is required.
    /// </summary>
    void SetResult(int candidates, int? responses = null, int? files = null);
}
