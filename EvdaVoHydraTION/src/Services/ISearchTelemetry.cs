/*
 * Defines the telemetry contract that search code reports through: scopes opened by kind and
 * label, free-text notes, and access to a peer connection counter and an admission gate. Two
 * members have default bodies, so implementations may leave them out.
 */
namespace EvdaVo.HydraTION.Services;

using System.Collections.Concurrent;
using System.Diagnostics.Tracing;
using System.Security.Cryptography;
using System.Text.Json;
using Soulseek;
using Soulseek.Diagnostics;

public interface ISearchTelemetry
{
    ISearchScope Begin(SearchScopeKind kind, string label, string? itemId = null);

    PeerConnectionCounter PeerProbes { get; }

    void Note(string text);

    PeerAdmissionGate PeerGate { get; }

    /// <summary>
    /// A log line about the exchange with the server. By default it is written through
    /// <see cref="Note"/>.
    /// </summary>
    void ServerNote(string text) => Note(text);

    /// <summary>
    /// How many times a local socket could not be had; zero by default for
    /// implementations that do not count it.
    /// </summary>
    long LocalSocketShortages => 0;
}
