/*
 * The keychain half of CredentialsStore: the lock state the keychain reported when the store was
 * first asked about it after the startup overlay, as shown in the startup line and used for the
 * accounts view's locked flag. A store built without a vault (always so outside macOS, where
 * KeychainPolicy makes none) answers "off".
 */
using EvdaVo.HydraTION.Secrets;

namespace EvdaVo.HydraTION.Dashboard.Services;

public sealed partial class CredentialsStore
{
    /// <summary>
    /// Set on the first read and kept for the life of the process, so later probes do not change
    /// what the startup line and the accounts view report.
    /// </summary>
    private string? _keychainProbeAtStart;

    /// <summary>
    /// "off" without a keychain; otherwise the name of the vault's last probe (Unknown, Unlocked or
    /// Locked), or Unknown when the vault has not probed.
    /// </summary>
    public string KeychainProbeAtStart => _keychainProbeAtStart ??=
        _vault is null ? "off" : (ProbeNow() ?? KeychainLockState.Unknown).ToString();
}
