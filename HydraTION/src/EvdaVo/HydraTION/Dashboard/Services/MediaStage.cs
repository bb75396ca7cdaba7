/*
 * Reports "ok" when at least one registered download source is active and configured by the
 * supplied accounts, and "off" otherwise.
 */
using System.Linq;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>Top-level media stage state: "ok" when any download source
/// that is not paused is configured, otherwise "off".</summary>
public static class MediaStage
{
    public sealed record DownloadSource(
        string Name, bool Paused, System.Func<AccountsView, bool> Configured);

    /// <summary>
    /// Cosine is paused, so only a Soulseek username together with a stored password can make State
    /// return ok.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<DownloadSource> Sources =
    [
        new("soulseek", false,
            a => a.SoulseekUsername.Length > 0 && a.SoulseekHasPassword),
        new("cosine", true, a => a.CosineClubHasKey),
    ];

    public static string State(AccountsView accounts) =>
        State(accounts, Sources);

    /// <summary>
    /// Any stops at the first source that is unpaused and configured, and an empty sequence gives
    /// off.
    /// </summary>
    public static string State(
        AccountsView accounts,
        System.Collections.Generic.IEnumerable<DownloadSource> sources) =>
        sources.Any(s => !s.Paused && s.Configured(accounts)) ? "ok" : "off";
}
