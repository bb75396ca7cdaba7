using System.Diagnostics;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Soulseek;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>
/// Rozpoznaje błędy sieci peerowej Soulseek, które są szumem, a nie awarią usługi
/// (<see cref="IsNoise"/>). Chodzi o sytuacje, gdy peer zniknął, odmówił połączenia albo zamknął gniazdo.
/// Podaje też krótki rodzaj błędu (<see cref="KindOf"/>).
/// </summary>
public static class PeerNetworkNoise
{
    // Komunikat przekroczenia czasu bezczynności połączenia.
    private static readonly Regex InactivityTimeout = new(@"^Inactivity timeout of \d+ milliseconds was reached$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Czy wyjątek jest szumem sieci peerowej. <see cref="AggregateException"/> jest szumem tylko wtedy,
    /// gdy wszystkie jego spłaszczone elementy nim są.
    /// </summary>
    public static bool IsNoise(Exception exception)
    {
        if (exception is AggregateException aggregate)
        {
            var inner = aggregate.Flatten().InnerExceptions;
            // An aggregate with no elements is not noise, since All on an empty list would
            // otherwise return true.
            return inner.Count > 0 && inner.All(IsNoiseElement);
        }
        return IsNoiseElement(exception);
    }

    /// <summary>
    /// Nazwa typu wyjątku. Dla <see cref="AggregateException"/> brany jest jego pierwszy element.
    /// Dla <see cref="SocketException"/> nazwa zawiera kod błędu.
    /// </summary>
    public static string KindOf(Exception exception)
    {
        // Only the first flattened element names the kind, even when the other elements differ.
        var element = exception is AggregateException aggregate && aggregate.Flatten().InnerExceptions is { Count: > 0 } inner
            ? inner[0] : exception;
        return element is SocketException socket ? $"SocketException({socket.SocketErrorCode})" : element.GetType().Name;
    }

    /// <summary>
    /// Czy stos wyjątku przechodzi przez <see cref="TcpClient"/>, także przez jego typy zagnieżdżone.
    /// </summary>
    internal static bool HasTcpClientFrame(Exception exception)
    {
        var trace = new StackTrace(exception, false);
        foreach (var frame in trace.GetFrames())
        {
            for (var type = frame.GetMethod()?.DeclaringType; type != null; type = type.DeclaringType)
            {
                if (type == typeof(TcpClient)) return true;
            }
        }
        return false;
    }

    private static bool IsNoiseElement(Exception e)
    {
        // TargetSite is where the exception was thrown, so an error raised inside the library but
        // caught by our code still counts as coming from it.
        var fromSoulseek = e.TargetSite?.DeclaringType?.FullName?.StartsWith("Soulseek.", StringComparison.Ordinal) == true;
        var fromConnection = e.TargetSite?.DeclaringType?.FullName?.StartsWith("Soulseek.Network.Tcp.Connection", StringComparison.Ordinal) == true;
        // An exception with neither a throw site nor a stack was created and not thrown, so its
        // origin cannot be checked.
        var replayed = e.TargetSite is null && e.StackTrace is null; // wyjątek bez TargetSite i bez stosu

        switch (e)
        {
            case ConnectionException:
                return fromSoulseek && CausesAreNetwork(e.InnerException);
            case SocketException:
                // An aborted socket outside the library is noise only when the stack runs through
                // TcpClient.
                return fromSoulseek || replayed || (((SocketException)e).SocketErrorCode == SocketError.OperationAborted && HasTcpClientFrame(e));
            case TimeoutException:
                return fromConnection || ((fromSoulseek || replayed) && InactivityTimeout.IsMatch(e.Message));
            case IOException:
                // FileNotFoundException derives from IOException and is excluded even when it
                // wraps a socket error.
                return e.InnerException is SocketException && e is not FileNotFoundException && fromSoulseek;
            default:
                return false;
        }
    }

    private static bool CausesAreNetwork(Exception? cause)
    {
        for (var current = cause; current != null; current = current.InnerException)
        {
            switch (current)
            {
                case AggregateException aggregate:
                    foreach (var element in aggregate.InnerExceptions)
                    {
                        if (!CausesAreNetwork(element)) return false;
                    }
                    // Every element of an aggregate has to be network-related; the chain below the
                    // aggregate itself is not followed.
                    return true;
                case ConnectionException or SocketException:
                    continue;
                case IOException when current is not FileNotFoundException && current.InnerException is SocketException:
                    continue;
                default:
                    return false;
            }
        }
        // Reaching the end of the chain, including a null cause, counts as network.
        return true;
    }
}
