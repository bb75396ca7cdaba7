/*
 * When the flag is exactly "1", a background thread drains the stream from open until it reports
 * end of input or throws IOException, then prints a notice and calls stop once.
 */
namespace EvdaVo.HydraTION.Dashboard.Services;

// Zatrzymanie po EOF na stdin (launcher zamknął potok). Odczytane dane są odrzucane,
// odczyt jest w wątku w tle.
public static class StdinStop
{
    public const string Variable = "HYDRATION_STOP_ON_STDIN_EOF";

    public static void Start(string? enabled, Func<Stream> open, Action stop)
    {
        // Null or any other value leaves stdin unread.
        if (enabled is not "1") return;
        new Thread(() =>
        {
            var buffer = new byte[64];
            try
            {
                using var input = open();
                // Read returns 0 only at end of stream.
                while (input.Read(buffer, 0, buffer.Length) > 0) { }
            }
            // zerwany strumień wejścia traktujemy jak EOF
            catch (IOException) { }
            Console.WriteLine("launcher_closed_stdin — stopping");
            stop();
        })
        { IsBackground = true, Name = "stdin-stop" }.Start();
    }
}
