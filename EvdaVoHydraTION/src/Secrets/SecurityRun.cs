/*
 * Runs the security executable once with an argument list, optional text on standard input and a
 * time limit, and reduces the outcome to a status, an exit code and captured standard output.
 * Output and error are read concurrently from the start; input is then written and closed, and the
 * process is awaited. A timeout at either the exit wait or the stream drain kills the whole
 * process tree. Standard error is drained only so the child cannot block on it, and it is never
 * returned.
 */
namespace EvdaVo.HydraTION.Secrets;

/// <summary>
/// ExitCode is -1 and Stdout is empty for StartFailed and TimedOut; only Completed carries real
/// values.
/// </summary>
internal readonly record struct SecurityRun(SecurityRunStatus Status, int ExitCode, string Stdout);

/// <summary>
/// The single place account-secret bytes may touch the process boundary: a fixed executable,
/// an argv list (never shell text), UTF-8 standard input, redirected streams, and a hard
/// wall-clock limit.
/// </summary>
internal sealed class SecurityCli(string executablePath)
{
    public const string SystemPath = "/usr/bin/security";

    /// <summary>
    /// How long captured streams get to reach end-of-file once the child has exited. A leaked
    /// descendant can keep the pipes open after its parent goes away; callers must not then wait
    /// without bound.
    /// </summary>
    internal static readonly TimeSpan EofGrace = TimeSpan.FromSeconds(2);

    public string ExecutablePath { get; } = executablePath;

    public SecurityRun Run(IReadOnlyList<string> arguments, string? stdin, TimeSpan limit)
    {
        // UTF8Encoding(false) writes no byte-order mark, so the child receives exactly the bytes
        // of the value.
        var info = new System.Diagnostics.ProcessStartInfo(ExecutablePath)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardInputEncoding = new System.Text.UTF8Encoding(false),
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8
        };
        foreach (var argument in arguments)
        {
            info.ArgumentList.Add(argument);
        }

        System.Diagnostics.Process proc;
        try
        {
            // A null from Process.Start becomes InvalidOperationException, so it takes the same
            // StartFailed path as a missing executable.
            proc = System.Diagnostics.Process.Start(info) ?? throw new InvalidOperationException();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return new(SecurityRunStatus.StartFailed, -1, "");
        }

        using (proc)
        {
            var overall = System.Diagnostics.Stopwatch.StartNew();

            // Streams are drained CONCURRENTLY: a process that fills the stderr pipe buffer
            // while stdout is still unread would block both sides, and only the overall limit
            // would eventually save us.
            var stdoutRead = proc.StandardOutput.ReadToEndAsync();
            var stderrRead = proc.StandardError.ReadToEndAsync();

            try
            {
                if (stdin is not null)
                {
                    proc.StandardInput.Write(stdin);
                }

                // Input is closed whether or not a value was written, so a child that reads to
                // end-of-file does not wait for more.
                proc.StandardInput.Close();
            }
            catch (IOException)
            {
                // The child exited or stopped reading before the whole value arrived: the
                // exit-code and timeout rules below still classify the run.
            }

            if (!proc.WaitForExit(limit))
            {
                Kill(proc);
                return new(SecurityRunStatus.TimedOut, -1, "");
            }

            // The child has exited, but a grandchild it forked can still hold either captured
            // pipe open, so unbounded "end of stream" would hang the caller forever.
            // Give stream completion the time left on the overall budget, with a small floor.
            var streamBudget = limit - overall.Elapsed;
            // For example, a 3 s limit with 2.5 s already spent leaves 0.5 s, which is raised to
            // the 2 s grace; a 10 s limit with 1 s spent gives the drain 9 s. In the worst case a
            // run takes about the limit plus EofGrace.
            var remaining = streamBudget < EofGrace ? EofGrace : streamBudget;
            if (!Task.WaitAll([stdoutRead, stderrRead], remaining))
            {
                // The exit code cannot be trusted while the streams are incomplete, so the run
                // counts as timed out.
                Kill(proc);
                return new(SecurityRunStatus.TimedOut, -1, "");
            }

            // Reached only when the process has exited and both streams have completed, so
            // ExitCode and the stdout text are final.
            return new(SecurityRunStatus.Completed, proc.ExitCode, stdoutRead.Result);
        }
    }

    private static void Kill(System.Diagnostics.Process proc)
    {
        try
        {
            proc.Kill(entireProcessTree: true); // never abandon a stuck security child
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Already exited, or the platform cannot tree-kill — nothing more to do here.
        }

        try
        {
            // Waits up to 5 seconds for the killed process to be reaped; a failure here is ignored
            // because the run is already classified as timed out.
            proc.WaitForExit(5000);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
        }
    }
}
