using EvdaVo.License.Core;

namespace EvdaVo.License.Client;

/// <summary>Stan licencji do wyświetlenia.</summary>
public sealed record LicenseStatusView(LicenseStatus Status, DateTimeOffset? ValidUntil = null)
{
    /// <summary>The advisory term of an active licence, when the server sent one.</summary>
    public LicenseTerm? Term { get; init; }
}
