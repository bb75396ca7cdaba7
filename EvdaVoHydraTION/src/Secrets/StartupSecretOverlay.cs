/*
 * Builds the startup secret set by walking every known name once. A non-empty file value for a
 * file-eligible name is taken as it is; otherwise the vault is asked within what is left of one
 * shared time budget. Values holds only the resolved names, while Sources records an origin for
 * every name. After the first Unavailable read, or once the budget is exhausted, all later names
 * are marked Unavailable without calling the vault.
 */
namespace EvdaVo.HydraTION.Secrets;

/// <summary>
/// The resolved values, where each secret name was sourced from, and whether the Keychain
/// failed to answer within the budget.
/// </summary>
public sealed record OverlayResult(
    IReadOnlyDictionary<string, string> Values,
    IReadOnlyDictionary<string, SecretSource> Sources,
    bool KeychainUnavailable);

/// <summary>
/// Production overlay: an existing non-empty file value always wins; otherwise the
/// Keychain is consulted through a finite overall budget with bounded per-read limits.
/// </summary>
public static class StartupSecretOverlay
{
    public static readonly TimeSpan DefaultBudget = TimeSpan.FromSeconds(5);

    public static OverlayResult Resolve(
        IReadOnlyDictionary<string, string> fileValues,
        ISecretVault? vault,
        TimeSpan? budget = null,
        TimeSpan spent = default)
    {
        var total = budget ?? DefaultBudget;
        var clock = System.Diagnostics.Stopwatch.StartNew();

        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var sources = new Dictionary<string, SecretSource>(StringComparer.Ordinal);
        var unavailable = false;

        foreach (var name in SecretNames.All)
        {
            // Non-empty file values win unconditionally and never touch the vault.
            // Reserved token names cannot be sourced from the file at all.
            if (SecretNames.AllowsFileFallback(name) &&
                fileValues.TryGetValue(name, out var fileValue) && fileValue.Length > 0)
            {
                values[name] = fileValue;
                sources[name] = SecretSource.File;
                continue;
            }

            // Without a vault, names count as Missing rather than Unavailable, so
            // KeychainUnavailable stays false.
            if (vault is null)
            {
                sources[name] = SecretSource.Missing;
                continue;
            }

            // spent lets the caller charge time already used before Resolve. For example, with a 5
            // s budget, 2 s spent and 1.5 s elapsed, this read gets a 1.5 s limit.
            var remaining = total - spent - clock.Elapsed;
            if (unavailable || remaining <= TimeSpan.Zero)
            {
                // The budget is spent across all names, not re-granted per name.
                unavailable = true;
                sources[name] = SecretSource.Unavailable;
                continue;
            }

            var read = vault.Read(name, remaining);
            switch (read.Status)
            {
                case SecretReadStatus.Found when read.Value is { Length: > 0 } value:
                    values[name] = value;
                    sources[name] = SecretSource.Keychain;
                    break;
                case SecretReadStatus.Unavailable:
                    unavailable = true;
                    sources[name] = SecretSource.Unavailable;
                    break;
                // Found with a null or empty value falls through to here and counts as Missing,
                // the same as an absent entry.
                default:
                    sources[name] = SecretSource.Missing;
                    break;
            }
        }

        return new OverlayResult(values, sources, unavailable);
    }
}
