/*
 * Older copy of NullSearchTelemetry, moved out of SearchTelemetry.cs; the built one is in
 * NullSearchTelemetry.cs. Left out of the build.
 */
namespace EvdaVo.HydraTION.Services;

/// <summary>
/// A no-op implementation for callers that need an ISearchTelemetry without any logging; its probe
/// and gate accessors return null.
/// </summary>
public sealed class NullSearchTelemetry : ISearchTelemetry
{
    public PeerConnectionCounter PeerProbes => null;
    public PeerAdmissionGate PeerGate => null;
    public void Note(string text) { }
    public ISearchScope Begin(SearchScopeKind kind, string label,
        string itemId = null) => new NullScope();
    private sealed class NullScope : ISearchScope
    {
        public void SetResult(int candidates, int? responses = null, int? files = null) { }
        public void Dispose() { }
    }

    /// <summary>
    /// A single shared instance is enough because the class keeps no state.
    /// </summary>
    public static readonly NullSearchTelemetry Instance = new();
}
