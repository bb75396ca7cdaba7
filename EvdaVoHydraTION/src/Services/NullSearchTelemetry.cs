/*
 * Supplies a do-nothing ISearchTelemetry: Begin returns scopes whose SetResult and Dispose ignore
 * their input, Note discards text, and both peer properties return null.
 */
namespace EvdaVo.HydraTION.Services;

public sealed class NullSearchTelemetry : ISearchTelemetry
{
    public static readonly NullSearchTelemetry Instance = new();

    public ISearchScope Begin(SearchScopeKind kind, string label, string? itemId = null) => new NullScope();

    public PeerConnectionCounter? PeerProbes => null;

    public PeerAdmissionGate? PeerGate => null;

    public void Note(string text) { }

    private sealed class NullScope : ISearchScope
    {
        public void SetResult(int candidates, int? responses = null, int? files = null) { }

        public void Dispose() { }
    }
}
