/*
 * The fixed names of the three licensing operations, as recorded for a pending request.
 */
namespace EvdaVo.License.Client;

/// <summary>
/// Stable protocol strings, decoupled from wording (#18) so copy can change without breaking
/// compatibility. Mirrors the fallaMJ <c>OperationType</c>: three fixed strings.
/// </summary>
public static class LicenseOperation
{
    /// <summary>First claim or reactivation — the server rejects a redundant retry (#18).</summary>
    public const string Activate = "activate";

    /// <summary>Lease renewal; a cold start claims a lost ack instead of spending a seat.</summary>
    public const string Refresh = "refresh";

    /// <summary>Releases the seat and permanently refuses further refreshes of that licence.</summary>
    public const string Deactivate = "deactivate";
}
