/*
 * Shuts down a Soulseek client so that late peer-connection failures cannot escape. It
 * disconnects, uses reflection to reach the client's peer connection manager and its dictionary of
 * message connections, empties that dictionary, and disposes each finished connection or observes
 * its fault. DisposeSafely drains before calling Dispose, so the entries are already removed when
 * the library's own disposal runs. If those internals are not found, a warning is logged and the
 * client is disposed without this protection.
 */
using System.Collections;
using System.Reflection;
using Soulseek;

namespace EvdaVo.HydraTION.Services;

internal static class SoulseekClientCleanup
{
    internal enum Outcome { Drained, InternalsMissing }

    internal const string InternalsMissingLog =
        "[#W-1149] Soulseek.NET: nie znaleziono wewnętrznego słownika połączeń z peerami — zwalniam klienta BEZ zabezpieczenia przed awarią " +
        "RemoveAndDisposeAll (async void). Po zmianie wersji biblioteki sprawdź to obejście od nowa.";

    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Yields null when either property is absent or the value is not a non-generic IDictionary; a
    /// reflection exception is caught by Drain.
    /// </summary>
    internal static IDictionary? PeerConnectionDictionary(object client)
    {
        var manager = client.GetType().GetProperty("PeerConnectionManager", Any)?.GetValue(client);
        return manager?.GetType().GetProperty("MessageConnectionDictionary", Any)?.GetValue(manager) as IDictionary;
    }

    internal static Outcome DisposeSafely(SoulseekClient client, Action<string>? log = null)
    {
        // The disconnect call runs inside Drain's try block, so a throw from it does not prevent
        // the drain or the Dispose after it.
        var outcome = Drain(client, log, () => client.Disconnect("Client is being disposed"));
        client.Dispose();
        return outcome;
    }

    internal static Outcome Drain(
        object client,
        Action<string>? log = null,
        Action? disconnect = null)
    {
        try { disconnect?.Invoke(); } catch (Exception) { }

        IDictionary? dictionary;
        try { dictionary = PeerConnectionDictionary(client); } catch (Exception) { dictionary = null; }
        if (dictionary is null)
        {
            (log ?? Console.Error.WriteLine)(InternalsMissingLog);
            return Outcome.InternalsMissing;
        }

        // Entries added during a pass are picked up by the next one, and the cap of 50 passes
        // stops the loop if the dictionary keeps refilling.
        for (var pass = 0; pass < 50 && dictionary.Count > 0; pass++)
        {
            // The keys are copied to a list first, because removing entries while enumerating the
            // live key collection would invalidate the enumerator.
            foreach (var key in dictionary.Keys.Cast<object>().ToList())
            {
                object? record;
                // If reading or removing an entry fails, that key is skipped; it can be tried
                // again on a later pass if it is still present.
                try { record = dictionary[key]; dictionary.Remove(key); } catch (Exception) { continue; }
                DisposeIfReady(record);
            }
        }
        return Outcome.Drained;
    }

    private static void DisposeIfReady(object? record)
    {
        try
        {
            if (record is null) return;
            var type = record.GetType();
            // The record is handled like a lazy wrapper: an uncreated value is skipped, so reading
            // Value never runs a connection factory.
            if (type.GetProperty("IsValueCreated")?.GetValue(record) is not bool created || !created) return;
            if (type.GetProperty("Value")?.GetValue(record) is not System.Threading.Tasks.Task task) return;
            if (task.IsCompleted)
            {
                DisposeResultOrObserveFault(task);
            }
            else
            {
                // A pending task is handled when it finishes, on the default scheduler, so the
                // fault is observed even after Drain has returned.
                task.ContinueWith(DisposeResultOrObserveFault,
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("[#W-1149] Soulseek.NET: nie udało się obsłużyć wpisu połączenia " +
                                    "przy zwalnianiu klienta (" + e.GetType().Name + "); sprawdź obejście po zmianie wersji biblioteki.");
        }
    }

    private static void DisposeResultOrObserveFault(System.Threading.Tasks.Task task)
    {
        try
        {
            // Jawna obserwacja stanu usterki: bez niej wyjątek przerwanego konektora
            // trafiłby do TaskScheduler.UnobservedTaskException.
            if (task.IsFaulted)
            {
                _ = task.Exception;
                return;
            }
            if (task.IsCompletedSuccessfully)
            {
                (task.GetType().GetProperty("Result")?.GetValue(task) as IDisposable)?.Dispose();
            }
        }
        catch (Exception) { }
    }
}
