/*
 * Arms a background watchdog that, once the stopping token fires, waits Limit and then ends the
 * process whatever is still running. Before exiting, it writes one line to stderr with the stage
 * last passed to Reached and the current exit code. Each Arm call starts its own watchdog thread.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace EvdaVo.HydraTION.Dashboard.Services;

// Twardy limit zatrzymania. Generic Host nie ma wbudowanego
// stop-deadlinu: Kestrel, SignalR, probe, Bus, logger oraz bezpośrednie I/O
// nie muszą respektować CancellationToken ani HostOptions.

public static class ShutdownDeadline
{
    public static readonly TimeSpan Limit = TimeSpan.FromSeconds(33);

    // exit() bywa blokujący (atexit handlers / flush stdio); _exit kończy proces natychmiast
    [DllImport("libc", EntryPoint = "_exit")]
    private static extern void PosixExit(int status);

    [DllImport("kernel32", EntryPoint = "TerminateProcess")]
    private static extern bool WinTerminateProcess(IntPtr process, uint exitCode);

    /// <summary>
    /// Volatile so the watchdog thread reads the latest stage that Reached wrote from another
    /// thread.
    /// </summary>
    private static volatile string _stage = "stopping_services";

    // etap zatrzymania, wypisywany przy wymuszonym zakończeniu
    public static void Reached(string stage) => _stage = stage;

    public static void Arm(CancellationToken stopping)
    {
        var handle = stopping.WaitHandle;
        var watchdog = new Thread(() =>
        {
            handle.WaitOne();
            // The deadline counts from the stop request, not from Arm: a stop at t=10 s forces
            // exit at about t=43 s.
            Thread.Sleep(Limit);
            var line = $"shutdown_forced after_s={Limit.TotalSeconds:0} stage={_stage} exit_code={Environment.ExitCode}";
            // flush z watchdogiem: zablokowany zapis nie może zatrzymać _exit
            var writer = new Thread(() =>
            {
                try { Console.Error.WriteLine(line); Console.Error.Flush(); } catch { }
            })
            { IsBackground = true };
            writer.Start();
            // Waits at most one second for the message, then terminates even if stderr is blocked.
            writer.Join(TimeSpan.FromSeconds(1));
            // Environment.ExitCode is read at the deadline, so a code set during shutdown is kept.
            Terminate(Environment.ExitCode);
        })
        { IsBackground = true, Name = "shutdown-deadline" };
        watchdog.Start();
    }

    private static void Terminate(int exitCode)
    {
        if (!OperatingSystem.IsWindows())
            PosixExit(exitCode);
        else
            WinTerminateProcess(Process.GetCurrentProcess().Handle, unchecked((uint)exitCode));
        Process.GetCurrentProcess().Kill();
    }
}
