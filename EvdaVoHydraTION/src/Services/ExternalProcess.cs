/*
 * Runs one external program to its end and returns its exit code with everything it wrote to
 * standard output and standard error. Both streams are always redirected and read line by line as
 * they arrive; each line is also handed to the optional callback, one at a time. Cancelling the
 * token kills the whole process tree and the cancellation is rethrown. A program that cannot be
 * started throws from Process.Start as usual.
 */
using System.Diagnostics;
using System.Text;

namespace EvdaVo.HydraTION.Services;

public sealed record ExternalProcessResult(int ExitCode, string Stdout, string Stderr);

public static class ExternalProcess
{
    public static async Task<ExternalProcessResult> RunAsync(
        ProcessStartInfo psi, CancellationToken ct, Action<string>? onLine = null)
    {
        ct.ThrowIfCancellationRequested();
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        psi.CreateNoWindow = true;

        var stdout = new StringBuilder();
        var stderr = new StringBuilder();
        var gate = new object();
        using var process = new Process { StartInfo = psi };
        process.OutputDataReceived += (_, e) => Collect(stdout, e.Data);
        process.ErrorDataReceived += (_, e) => Collect(stderr, e.Data);

        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            // Returns once the process has exited and both streams have been read to their end.
            await process.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            try
            {
                process.Kill(entireProcessTree: true);
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                // Already exited.
            }

            throw;
        }

        lock (gate)
        {
            return new ExternalProcessResult(process.ExitCode, stdout.ToString(), stderr.ToString());
        }

        void Collect(StringBuilder target, string? line)
        {
            if (line is null) return;
            // One lock for both streams, so the callback never runs twice at once.
            lock (gate)
            {
                target.Append(line).Append('\n');
                onLine?.Invoke(line);
            }
        }
    }
}
