/*
 * Decides whether the keychain may be used and, if so, builds the vault for the user's default
 * keychain. The gate requires macOS, the production user-secrets id and an unset kill-switch
 * variable. CreateVault checks the gate first and times only the default-keychain lookup.
 */
using System.Diagnostics;
using System.Reflection;
using Microsoft.Extensions.Configuration.UserSecrets;

namespace EvdaVo.HydraTION.Secrets;

public static class KeychainPolicy
{
    // The production assembly's own id. Comparing against the wrong constant
    // silently turns the keychain off in the shipped application.
    public const string ProductionUserSecretsId = "83cb16bc-5e67-4315-8e98-6112fc8382cd";
    public const string KillSwitchVariable = "HYDRATION_KEYCHAIN";

    /// <summary>
    /// All three conditions must hold. Any non-empty value of the variable, such as off or 0,
    /// disables the keychain; an unset or empty variable leaves it allowed.
    /// </summary>
    public static bool KeychainAllowed(
        string? userSecretsId, Func<string, string?> environment, bool isMacOs)
    {
        return isMacOs
            && string.Equals(userSecretsId, ProductionUserSecretsId, StringComparison.Ordinal)
            && string.IsNullOrEmpty(environment(KillSwitchVariable));
    }

    /// <summary>
    /// This overload reads the real process environment and platform.
    /// </summary>
    public static bool KeychainAllowed(string? userSecretsId) =>
        KeychainAllowed(
            userSecretsId,
            Environment.GetEnvironmentVariable,
            OperatingSystem.IsMacOS());

    /// <summary>
    /// KeychainAllowed returns false in any process whose environment carries this value.
    /// </summary>
    public static void DisableFor(ProcessStartInfo start) =>
        start.Environment[KillSwitchVariable] = "off";

    public static ISecretVault? CreateVault(string userSecretsId, string lockDirectory) =>
        CreateVault(userSecretsId, lockDirectory, out _);

    /// <summary>
    /// The vault, and how long making it cost. The default keychain lookup is
    /// bounded by StartupSecretOverlay.DefaultBudget, and the time it took is
    /// reported through <paramref name="spent"/>.
    /// </summary>
    public static ISecretVault? CreateVault(
        string? userSecretsId, string lockDirectory, out TimeSpan spent)
    {
        // spent stays zero when the gate refuses, since no lookup ran.
        spent = TimeSpan.Zero;
        if (!KeychainAllowed(userSecretsId))
        {
            return null;
        }

        // The stopwatch starts after the gate, so spent covers only the default-keychain lookup.
        var watch = Stopwatch.StartNew();
        // The bounded path and its advertised budget, not the CLI's default limit.
        if (KeychainStore.DefaultKeychainPath(
                new SecurityCli("/usr/bin/security"),
                StartupSecretOverlay.DefaultBudget) is not { } path)
        {
            // A failed or unrooted lookup still reports its elapsed time.
            spent = watch.Elapsed;
            return null;
        }

        spent = watch.Elapsed;
        return SecretVault.ForKeychain(
            path, lockDirectory, "EvdaVo.HydraTION", "/usr/bin/security", null);
    }

    /// <summary>
    /// The build's declared secret-store id, read from the given assembly.
    /// </summary>
    internal static string? AssemblyUserSecretsId(Assembly assembly) =>
        System.Reflection.CustomAttributeExtensions
            .GetCustomAttribute<UserSecretsIdAttribute>(assembly)?
            .UserSecretsId;
}
