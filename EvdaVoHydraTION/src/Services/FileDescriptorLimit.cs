/*
 * The process's open file descriptors: OpenCount counts the entries of the per-process descriptor
 * folder (/dev/fd on macOS, /proc/self/fd on Linux), and SoftLimit reads the soft RLIMIT_NOFILE
 * limit through getrlimit. Both give null where the platform has no such answer, Windows included.
 */
using System.Runtime.InteropServices;

namespace EvdaVo.HydraTION.Services;

public static class FileDescriptorLimit
{
    [StructLayout(LayoutKind.Sequential)]
    private struct RLimit
    {
        public ulong Current;
        public ulong Maximum;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int getrlimit(int resource, out RLimit limit);

    public static int? OpenCount()
    {
        var folder = OperatingSystem.IsMacOS() ? "/dev/fd" : OperatingSystem.IsLinux() ? "/proc/self/fd" : null;
        if (folder is null) return null;
        try
        {
            // The listing itself holds one descriptor open while it runs, and it is counted.
            return Directory.EnumerateFileSystemEntries(folder).Count();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static ulong? SoftLimit()
    {
        // RLIMIT_NOFILE is 8 on macOS and 7 on Linux.
        var resource = OperatingSystem.IsMacOS() ? 8 : OperatingSystem.IsLinux() ? 7 : -1;
        if (resource < 0) return null;
        try
        {
            return getrlimit(resource, out var limit) == 0 ? limit.Current : null;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }
}
