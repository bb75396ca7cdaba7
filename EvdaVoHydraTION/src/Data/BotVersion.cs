/*
 * Reports the entry assembly's informational version, falling back to "unknown" when it or its
 * attribute is absent.
 */
using System.Reflection;

namespace EvdaVo.HydraTION.Data;

public static class BotVersion
{
    public static string Current => From(Assembly.GetEntryAssembly());

    /// <summary>
    /// The informational version of the given assembly, or "unknown".
    /// </summary>
    public static string From(Assembly? assembly) =>
        assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "unknown";
}
