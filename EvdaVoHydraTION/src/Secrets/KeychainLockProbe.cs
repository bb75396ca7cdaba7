/*
 * Reports whether one keychain file is locked by opening it through the Security framework,
 * reading its status flags and releasing the handle. Any path that cannot give a definite answer
 * returns Unknown rather than a guess, whether the host is not macOS, a call fails or the
 * framework cannot be loaded.
 */
using System.Runtime.InteropServices;

namespace EvdaVo.HydraTION.Secrets;

/// <summary>
/// Whether THE KEYCHAIN FILE being used is locked — a question about the item
/// being read from or written to, not about the operating system's session.
///
/// Asked of the keychain itself through SecKeychainGetStatus on the resolved
/// path, by P/Invoke against the Security framework rather than a child process.
/// </summary>
public static class KeychainLockProbe
{
    private const string SecurityFramework =
        "/System/Library/Frameworks/Security.framework/Security";

    private const string CoreFoundation =
        "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    /// <summary>
    /// Only this bit is tested; other bits in the status do not affect the answer.
    /// </summary>
    private const uint UnlockStateStatus = 0x00000001; // kSecUnlockStateStatus

    /// <summary>
    /// The path is marshalled as UTF-8.
    /// </summary>
    [DllImport(SecurityFramework)]
    private static extern int SecKeychainOpen(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path, out IntPtr keychain);

    [DllImport(SecurityFramework)]
    private static extern int SecKeychainGetStatus(IntPtr keychain, out uint status);

    [DllImport(CoreFoundation)]
    private static extern void CFRelease(IntPtr handle);

    /// <summary>The keychain's own word, or Unknown where it cannot be asked.</summary>
    public static KeychainLockState Probe(string keychainPath)
    {
        if (!OperatingSystem.IsMacOS()
            || string.IsNullOrEmpty(keychainPath)
            || !File.Exists(keychainPath))
        {
            // Not macOS, or no such file: there is nothing to be locked, and
            // the caller's Unknown keeps its existing behaviour exactly.
            return KeychainLockState.Unknown;
        }

        // Starting at Zero lets the finally block release only a handle that the open actually
        // produced.
        var keychain = IntPtr.Zero;
        try
        {
            // A nonzero result code and a null handle both mean the keychain could not be opened.
            if (SecKeychainOpen(keychainPath, out keychain) != 0 || keychain == IntPtr.Zero)
            {
                return KeychainLockState.Unknown;
            }

            if (SecKeychainGetStatus(keychain, out var status) != 0)
            {
                return KeychainLockState.Unknown;
            }

            // A status with the unlock bit set, such as 1, is Unlocked; a status of 0 is Locked.
            return (status & UnlockStateStatus) != 0
                ? KeychainLockState.Unlocked
                : KeychainLockState.Locked;
        }
        catch (Exception ex) when (ex is
            DllNotFoundException or EntryPointNotFoundException or MarshalDirectiveException)
        {
            // A build that cannot reach the framework is a capability the probe
            // lacks, which is exactly what Unknown means.
            return KeychainLockState.Unknown;
        }
        finally
        {
            // Once the open has produced a handle, it is released on every path, including the
            // early Unknown returns.
            if (keychain != IntPtr.Zero)
            {
                try { CFRelease(keychain); }
                catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
                {
                    // The probe's own cleanup failing cannot change its answer,
                    // which was computed before this ran.
                }
            }
        }
    }
}
