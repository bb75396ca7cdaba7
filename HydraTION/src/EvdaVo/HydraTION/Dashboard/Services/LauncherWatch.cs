/*
 * Outside Windows, polls the parent process id once a second and calls stop once the parent no
 * longer matches the launcher pid. If the host stops first, the thread exits without calling stop.
 */
using System.Runtime.InteropServices;

namespace EvdaVo.HydraTION.Dashboard.Services;

// Zniknięcie launchera bez EOF na stdin (np. SIGKILL). Pętla kończy się na zmianie rodzica:
// osierocony proces dostaje nowego rodzica. Sprawdzanie jest w wątku w tle.
public static class LauncherWatch
{
    public const string PidVariable = "HYDRATION_LAUNCHER_PID";

    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);

    [DllImport("libc", EntryPoint = "getppid")]
    private static extern int ParentId();

    public static void Start(string? launcherPid, Action stop, CancellationToken stopping)
    {
        // brak zmiennej albo nieprawidłowy PID launchera nie uzasadnia zatrzymania
        if (OperatingSystem.IsWindows()
            || !int.TryParse(launcherPid, out var pid) || pid <= 1) return;
        var handle = stopping.WaitHandle;
        new Thread(() =>
        {
            // WaitOne returns true when stopping fires, which ends the thread quietly. If the
            // parent already differs on the first check, stop runs immediately.
            while (ParentId() == pid)
                if (handle.WaitOne(Interval)) return;
            // sam koniec hosta to nie odejście rodzica
            if (stopping.IsCancellationRequested) return;
            Console.WriteLine($"launcher_gone launcher_pid={pid} — stopping");
            stop();
        })
        { IsBackground = true, Name = "launcher-watch" }.Start();
    }
}
