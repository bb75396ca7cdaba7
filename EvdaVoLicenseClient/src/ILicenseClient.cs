using EvdaVo.License.Core;

namespace EvdaVo.License.Client;

/// <summary>
/// The whole activation concern, read-only and mutating. Responsibilities only accumulate here
/// (§3.7), and this is where the xCore client must land intact (#48, D3).
/// </summary>
public interface ILicenseClient
{
    /// <summary>Cheap local status — no network. Safe on the critical path.</summary>
    LicenseStatusView GetStatus();

    /// <summary>Activates with <paramref name="keyInput"/> (raw OCR text or hyphenated).</summary>
    Task<LicenseResult> ActivateAsync(string keyInput, CancellationToken ct = default);

    /// <summary>Refreshes the lease over HTTP; a safe no-op without a key (C10).</summary>
    Task<LicenseResult> RefreshAsync(CancellationToken ct = default);

    /// <summary>Deactivates and erases the local license material (D3).</summary>
    Task<LicenseResult> DeactivateAsync(CancellationToken ct = default);
}
