/*
 * Routes disk write failures from the queue host into the error journal. Attach sets the queue's
 * OnDiskWriteFailure callback, replacing any earlier one. Each failure then goes through Report,
 * which picks a known error code from the pause cause and records it under the fixed Location, and
 * the occurrence Id goes back to the queue.
 */
using EvdaVo.HydraTION.KnownErrors;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>Rejestracja porażki zapisu pobierania jako wpisu dziennika. Porażki po wznowieniu trafiają do licznika wpisu.</summary>
public static class DiskWriteJournalBridge
{
    /// <summary>Miejsce porażki w polu Gdzie.</summary>
    public const string Location = "zapis na dysk (kolejka pobierania)";

    /// <summary>Kod znanego błędu dla przyczyny pauzy: porażka zapisu — HYD-015, pozostałe — HYD-016.</summary>
    public static string CodeFor(DiskPauseCause cause) => cause == DiskPauseCause.WriteDenied ? "HYD-015" : "HYD-016";

    /// <summary>Podłącza rejestrację do hosta kolejki.</summary>
    public static void Attach(QueueHost queue, ErrorJournal journal) =>
        queue.OnDiskWriteFailure = failure => Report(journal, failure)?.Id;

    /// <summary>Zapisuje porażkę w dzienniku jako znany błąd. Nowa pauza najpierw zapomina klucze zapisane w tym miejscu.</summary>
    public static ErrorOccurrence Report(ErrorJournal journal, DiskWriteFailure failure)
    {
        // This runs before Record, so keys left at this location are cleared before a new pause is
        // logged.
        if (failure.NewPause) journal.ForgetKeysAt(Location);
        // Only Write maps to HYD-015; every other cause gets HYD-016.
        var code = CodeFor(failure.Cause);
        return journal.Record(new KnownErrorException(code, failure.Error.Message, failure.Error),
            Location, "wyjatek", "pobieranie", failure.FailuresAfterResume,
            failure.NewPause, false);
    }
}
