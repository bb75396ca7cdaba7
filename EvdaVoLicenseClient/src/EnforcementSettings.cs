namespace EvdaVo.License.Client;

/// <summary>Odczyt <c>License:Enforcement</c>.</summary>
public static class EnforcementSettings
{
    /// <param name="hostIsDebugBuild">Czy budowa hosta jest debug'owa; <c>null</c> = z zestawu hosta.</param>
    public static Enforcement Parse(string? value, bool? hostIsDebugBuild = null)
    {
        // Tylko budowa debug rozumie „off”; build z optymalizacją przypina Observe, nie daje wejścia w Off.
        var debug = hostIsDebugBuild ?? HostBuild.IsDebug();

        // Null, blank or unrecognised values fall to Observe, never to Enforce; "off" on a
        // non-debug host also becomes Observe.
        return value?.Trim().ToLowerInvariant() switch
        {
            "enforce" => Enforcement.Enforce,
            "off" when debug => Enforcement.Off,
            _ => Enforcement.Observe,
        };
    }
}
