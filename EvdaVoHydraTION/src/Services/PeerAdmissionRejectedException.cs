/*
 * Thrown by PeerAdmissionGate.Check after it has disposed the refused socket.
 */
namespace EvdaVo.HydraTION.Services;

/// <summary>
/// Połączenie z peerem odrzucone przez hamulec zalewu połączeń rejestru.
/// </summary>
public sealed class PeerAdmissionRejectedException : Exception
{
    public PeerAdmissionRejectedException()
        : base("Połączenie z peerem odrzucone przez hamulec zalewu połączeń.") { }
}
