/*
 * The advisory term a licence server may send with a verdict in the X-License-Until and
 * X-License-Until-Reason headers. It is for display only: the gate never reads it. The until text
 * is kept as received so it can be stored and parsed again; it is read in the verdict's wire time
 * format.
 */
using EvdaVo.License.Core;

namespace EvdaVo.License.Client;

/// <summary>Until when the licence runs, as the server reports it, and why.</summary>
public sealed record LicenseTerm(string UntilText, string? ReasonText)
{
    /// <summary>The until time, or null when the text is not a wire time.</summary>
    public DateTimeOffset? Until => VerdictPayload.TryParseTime(UntilText, out var until) ? until : null;

    /// <summary>Whether the server reports the term as a grace period.</summary>
    public bool IsGrace => string.Equals(ReasonText, "grace", StringComparison.OrdinalIgnoreCase);

    /// <summary>A term from the header values, or null when no until value was sent.</summary>
    public static LicenseTerm? Parse(string? until, string? reason) =>
        string.IsNullOrWhiteSpace(until)
            ? null
            : new LicenseTerm(until.Trim(), string.IsNullOrWhiteSpace(reason) ? null : reason.Trim());
}
