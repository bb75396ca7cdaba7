/*
 * Decides whether an assembly, by default the entry assembly, was built with optimizations
 * disabled, by reading the flags of its DebuggableAttribute.
 */
using System.Diagnostics;
using System.Reflection;

namespace EvdaVo.License.Client;

/// <summary>Rozpoznanie, czy zestaw hosta jest budową debug (wyłączone optymalizacje).</summary>
public static class HostBuild
{
    public static bool IsDebug() => IsDebugBuild(Assembly.GetEntryAssembly());

    public static bool IsDebugBuild(Assembly? assembly)
    {
        var attribute = assembly is not null ? assembly.GetCustomAttribute<DebuggableAttribute>() : null;
        // A null assembly or a missing attribute yields false, so the build counts as release.
        return attribute is not null
            && (attribute.DebuggingFlags & DebuggableAttribute.DebuggingModes.DisableOptimizations) != 0;
    }
}
