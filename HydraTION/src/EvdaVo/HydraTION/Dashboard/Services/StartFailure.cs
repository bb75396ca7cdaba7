/*
 * Handles an exception thrown while running the host. If the host had started, the exception is
 * only recorded. Otherwise the base message goes to the given writer, the exception is recorded,
 * the journal is closed, and exit is called with ExitCode. The first overload adapts an
 * ErrorJournal to delegates; the second does the work. Each step sits in its own try, so one
 * failing step does not skip the next.
 */
namespace EvdaVo.HydraTION.Dashboard.Services;

// Wyjątek z uruchomienia hosta: zapis w journalu, a przed startem także komunikat
// na stderr i zakończenie procesu kodem ExitCode.
public static class StartFailure
{
    // osobny kod wyjścia dla błędu startu
    public const int ExitCode = 4;

    // po starcie tylko zapis w journalu; przed startem komunikat, zapis,
    // zamknięcie journalu i wyjście
    public static void Handle(Exception? exception, bool started, ErrorJournal? journal,
        TextWriter error, Action<int> exit) => Handle(exception, started,
        journal is null ? null : (Func<Exception, string, ErrorOccurrence>)
            ((e, location) => journal.Record(e, location, "wyjatek")),
        journal is null ? null : (Action)(() => { journal.MarkStopped(); journal.Dispose(); }),
        error, exit);

    public static void Handle(Exception? exception, bool started,
        Func<Exception, string, ErrorOccurrence>? record, Action? closeJournal,
        TextWriter error, Action<int> exit)
    {
        // After a start, exit is never called. Before a start, the finally always calls exit, even
        // if writing or closing throws. A null exception prints only the prefix and records
        // nothing.
        if (started)
            try { if (exception is not null) record?.Invoke(exception, "proces (wyjątek nieobsłużony)"); }
            catch { }
        else
            try
            {
                // GetBaseException: wyjątek hosta niesie opakowany komunikat na przedzie
                // TargetInvocationException, a człowiek chce przyczyny, nie wrappera
                try { error.WriteLine("[start] Serwer nie wystartował: " + exception?.GetBaseException().Message); }
                catch { }
                try { if (exception is not null) record?.Invoke(exception, "start: uruchomienie serwera"); }
                catch { }
                // proces nie wystartował: journal oznaczamy jako zatrzymany i zamykamy
                try { closeJournal?.Invoke(); }
                catch { }
            }
            finally { exit(ExitCode); }
    }
}
