using EvdaVo.License.Core;

namespace EvdaVo.License.Client;

/// <summary>Stan licencji do wyświetlenia.</summary>
public sealed record LicenseStatusView(LicenseStatus Status, DateTimeOffset? ValidUntil);
