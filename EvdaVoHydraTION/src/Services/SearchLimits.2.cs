/*
 * Holds the four search limits and builds them from a key lookup. Each key is read under a
 * "Downloader:" prefix and checked against a per-name range table; a missing or invalid value is
 * replaced by that key's default. A zero percentage turns either FD gate off. Describe renders the
 * values as one line and omits the wait time when the variant gate is off.
 */
using System.Text.Json;

namespace EvdaVo.HydraTION.Services;

/// <summary>
/// Limity wyszukiwania: współbieżność wyszukiwań i progi procentowe FD.
/// </summary>
public sealed record SearchLimits(
    int MaxConcurrentSearches = 1,
    int VariantFdGatePercent = 50,
    int VariantFdGateMaxWaitSeconds = 30,
    int PeerAdmissionFdPercent = 60)
{
    public static SearchLimits Default { get; } = new(1, 50, 30, 60);
    public static SearchLimits Legacy { get; } = new(2, 0, 30, 0);

    /// <summary>
    /// Z konfiguracji; wartość spoza zakresu (<see cref="IsValid"/>) → domyślna dla tego klucza.
    /// VariantFdGatePercent=0 i PeerAdmissionFdPercent=0 oznaczają wyłączenie.
    /// </summary>
    public static SearchLimits FromConfiguration(Func<string, string?> get)
    {
        var d = Default;
        return new SearchLimits(
            Int(get, "MaxConcurrentSearches", d.MaxConcurrentSearches),
            Int(get, "VariantFdGatePercent", d.VariantFdGatePercent),
            Int(get, "VariantFdGateMaxWaitSeconds", d.VariantFdGateMaxWaitSeconds),
            Int(get, "PeerAdmissionFdPercent", d.PeerAdmissionFdPercent));
    }

    /// <summary>
    /// Inclusive bounds per key; IsValid rejects any name not listed here.
    /// </summary>
    private static readonly Dictionary<string, (int Min, int Max)> Ranges = new()
    {
        ["MaxConcurrentSearches"] = (1, 8),
        ["VariantFdGatePercent"] = (0, 90),
        ["VariantFdGateMaxWaitSeconds"] = (1, 300),
        ["PeerAdmissionFdPercent"] = (PeerAdmissionMinPercent, 95),
    };

    public const int PeerAdmissionMinPercent = 30;

    internal static int Int(Func<string, string?> get, string name, int fallback)
    {
        var raw = get($"Downloader:{name}");
        // For example, "12" for MaxConcurrentSearches is outside 1..8, so the default 1 is used;
        // non-numeric text fails TryParse and also falls back.
        return raw is not null && IsValid(name, raw) ? int.Parse(raw) : fallback;
    }

    public static bool IsValid(string name, string? value) =>
        Ranges.TryGetValue(name, out var r)
        && int.TryParse(value, out var n)
        // 0 dla PeerAdmissionFdPercent = wyłączony
        && (n >= r.Min && n <= r.Max || name == "PeerAdmissionFdPercent" && n == 0);

    public string Describe() =>
        $"{nameof(MaxConcurrentSearches)}={MaxConcurrentSearches}, " +
        $"{nameof(VariantFdGatePercent)}={(VariantFdGatePercent == 0 ? "wył." : $"{VariantFdGatePercent}%")}" +
        (VariantFdGatePercent == 0 ? "" : $", {nameof(VariantFdGateMaxWaitSeconds)}={VariantFdGateMaxWaitSeconds}") +
        $", {nameof(PeerAdmissionFdPercent)}=" +
        (PeerAdmissionFdPercent == 0 ? "wył." : $"{PeerAdmissionFdPercent}%");
}
