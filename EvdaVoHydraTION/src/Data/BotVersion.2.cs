using System.Reflection;

namespace EvdaVo.HydraTION.Data;

// Current app version: comes from the entry assembly's InformationalVersion.
public static class BotVersion
{
    public static string Current => From(Assembly.GetEntryAssembly());

    /// <summary>
    /// A null assembly or a missing attribute both yield "unknown" rather than null.
    /// </summary>
    public static string From(Assembly? assembly) =>
        assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "unknown";
}
