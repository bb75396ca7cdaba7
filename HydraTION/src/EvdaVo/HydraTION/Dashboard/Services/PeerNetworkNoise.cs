/*
 * Classifies exceptions from the Soulseek.NET peer network by their exact type, their cause chain
 * and their stack frames. IsNoise, IsPeerRefusal and IsLocalSocketShortage each flatten an
 * AggregateException and judge every element. IsNoise needs every element to be noise,
 * IsPeerRefusal needs at least one refusal with the rest noise, and a shortage in any element is
 * enough for IsLocalSocketShortage. IsNoiseElement first vetoes local socket states through
 * IsActionableSocketState, then matches a whitelist of shapes built from the frame helpers
 * HasFrameOf, OriginType and IsOutgoingConnect. KindOf labels the first element for the error log.
 * The class holds no state beyond its type-name constants and the timeout pattern.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>
/// Distinguishes peer-connection noise from a real failure, to hide it from the user.
/// Expressed by the visible signature of the exception, not by a broad catch: whitelist only;
/// whatever is not recognized remains an error.
/// </summary>
public static class PeerNetworkNoise
{
    /// <summary>
    /// Full type names looked for in stack frames. A frame matches either the type itself or a
    /// state machine type nested in it.
    /// </summary>
    private const string SoulseekConnection = "Soulseek.Network.Tcp.Connection";
    private const string SoulseekListener = "Soulseek.Network.Tcp.Listener";
    private const string SoulseekMessageConnection = "Soulseek.Network.MessageConnection";

    /// <summary>
    /// The pattern is anchored, so it must match the whole message. For example, "Inactivity
    /// timeout of 5000 milliseconds was reached" matches, but the same text with anything added
    /// after it does not.
    /// </summary>
    private static readonly Regex InactivityTimeout = new(@"^Inactivity timeout of \d+ milliseconds was reached$", RegexOptions.CultureInvariant);

    /// <summary>
    /// An empty aggregate is not noise, so an aggregate that carries nothing is still reported.
    /// Flatten unwraps nested aggregates so that each leaf is judged on its own.
    /// </summary>
    public static bool IsNoise(Exception exception) => exception is AggregateException aggregate
        ? aggregate.Flatten().InnerExceptions.Count > 0 && aggregate.Flatten().InnerExceptions.All(IsNoiseElement)
        : IsNoiseElement(exception);

    /// <summary>
    /// A peer refused the transfer (TransferRejectedException/TransferReportedFailedException over
    /// a network cause). Not a failure of the service network, but not quietened like IsNoise either.
    /// A ConnectionException counts only when its cause is such a refusal; every other element must be noise.
    /// </summary>
    public static bool IsPeerRefusal(Exception exception)
    {
        // A single exception becomes a one-element list, so single and aggregated failures go
        // through the same loop.
        var elements = exception is AggregateException aggregate ? aggregate.Flatten().InnerExceptions : [exception];
        var refused = false;
        foreach (var element in elements)
        {
            if (IsRefusalElement(element))
            {
                refused = true;
                continue;
            }
            // The type check is exact, so subclasses of ConnectionException do not qualify. Only
            // the direct cause is tested as a refusal.
            if (element.GetType() == typeof(Soulseek.ConnectionException)
                && element.InnerException is { } cause && IsRefusalElement(cause))
            {
                refused = true;
                continue;
            }
            // Any element that is neither a refusal nor noise makes the whole exception a real
            // error.
            if (!IsNoiseElement(element)) return false;
        }
        // When every element is noise but none is a refusal, the result is false. For example, a
        // lone noise timeout is not a refusal.
        return refused;
    }

    /// <summary>
    /// Only the exact types count. A null inner exception passes CausesAreNetwork because its loop
    /// runs zero times, so a refusal with no cause still counts.
    /// </summary>
    private static bool IsRefusalElement(Exception e) =>
        (e.GetType() == typeof(Soulseek.TransferRejectedException) || e.GetType() == typeof(Soulseek.TransferReportedFailedException))
        && CausesAreNetwork(e.InnerException);

    /// <summary>
    /// Exhaustion of THIS computer's socket resources (too many open sockets, no buffer space, or an
    /// address already in use on an outgoing connect). Not a failure of a single peer. Recognized
    /// anywhere in the cause chain of each element.
    /// </summary>
    public static bool IsLocalSocketShortage(Exception exception)
    {
        var elements = exception is AggregateException aggregate ? aggregate.Flatten().InnerExceptions : [exception];
        foreach (var element in elements)
        {
            // Walks the InnerException chain of each element, so a shortage wrapped in an
            // IOException or a ConnectionException is still found.
            for (var current = element; current != null; current = current.InnerException)
            {
                if (current is SocketException { SocketErrorCode: SocketError.TooManyOpenSockets or SocketError.NoBufferSpaceAvailable })
                    return true;
                // AddressAlreadyInUse is a shortage only on our outgoing connect. Elsewhere,
                // IsActionableSocketState treats it as a real error instead.
                if (current is SocketException { SocketErrorCode: SocketError.AddressAlreadyInUse } socketState
                    && IsOutgoingConnect(socketState))
                    return true;
            }
        }
        return false;
    }

    /// <summary>Kind of an exception crossing out of Soulseek, for the error log.</summary>
    public static string KindOf(Exception exception)
    {
        var exceptions = exception is AggregateException aggregate
            ? aggregate.Flatten().InnerExceptions
            : [exception];
        // Only the first flattened element is labelled. An empty aggregate falls back to the
        // aggregate itself, which gives its type name.
        var first = exceptions.Count > 0 ? exceptions[0] : exception;
        // The order of the arms matters. The OperationAborted listener arm must come before the
        // general SocketException arm, or its label would never be produced.
        return first switch
        {
            SocketException { SocketErrorCode: SocketError.OperationAborted } socket when IsListenerAbort(socket) => "SocketException(OperationAborted, nasłuch Soulseek)",
            SocketException socket => $"SocketException({socket.SocketErrorCode})",
            InvalidOperationException operation when IsStoppedListenerAccept(first) => first.GetType().Name + "(zatrzymany nasłuch Soulseek)",
            IOException { InnerException: SocketException socket } => $"IOException({socket.SocketErrorCode})",
            Soulseek.ConnectionException connection when IsTransferCompleteArtifact(first) => "ConnectionException(artefakt zakończonego transferu)",
            ArgumentException argument when IsNegativeMessageLength(first) => "ArgumentException(ujemna długość wiadomości peera)",
            _ => first.GetType().Name,
        };
    }

    /// <summary>Is this a network-shaped exception whose origin lies in Soulseek.NET?</summary>
    internal static bool IsSoulseekNetworkShape(Exception e)
    {
        // Exact type comparisons, so derived types are taken as neither the connection shape nor
        // the search shape.
        var connectionShape = e.GetType() == typeof(Soulseek.ConnectionException);
        var searchShape = connectionShape
            || (e.GetType() == typeof(IOException) && e.InnerException is SocketException);
        // Apart from the two shaped types, only SocketException, OperationCanceledException
        // (including TaskCanceledException, which derives from it) and TimeoutException can pass.
        if (!searchShape && e is not (SocketException or OperationCanceledException or TimeoutException))
            return false;
        // A cause chain with any non-network link rejects the exception, wherever it was thrown.
        if (e.InnerException is { } cause && !CausesAreNetwork(cause))
            return false;
        // When a stack exists, the first non-framework frame decides, and it must lie in a
        // Soulseek.* type.
        if (OriginType(e) is { } origin)
            return origin.StartsWith("Soulseek.", StringComparison.Ordinal);

        // Without a stack trace, a ConnectionException is identified by its own type.
        return connectionShape && e.StackTrace == null;
    }

    /// <summary>
    /// Does the stack contain a call to Connection.ConnectAsync — our outgoing connection?
    /// </summary>
    internal static bool IsOutgoingConnect(Exception e)
    {
        // fNeedFileInfo false skips the file and line lookup, since only the method and its
        // declaring type are read.
        foreach (var frame in new StackTrace(e, fNeedFileInfo: false).GetFrames())
        {
            var method = frame.GetMethod();
            var declaring = method?.DeclaringType;
            // A plain frame of Connection.ConnectAsync. When declaring matches, method is non-null
            // because declaring was taken from it.
            if (declaring?.FullName == SoulseekConnection && method!.Name == "ConnectAsync")
                return true;
            // Async body: the compiler-generated state machine nested in Connection.
            if (declaring?.DeclaringType?.FullName == SoulseekConnection
                && declaring.Name.StartsWith("<ConnectAsync>", StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    /// <summary>
    /// IOException over SocketError.ConnectionReset with a Soulseek.NET Connection frame in the stack.
    /// </summary>
    internal static bool IsConnectionResetCopy(Exception e)
    {
        // Only the exact IOException type qualifies, which excludes subclasses such as
        // FileNotFoundException.
        if (e.GetType() != typeof(IOException)) return false;
        return e.InnerException is SocketException { SocketErrorCode: SocketError.ConnectionReset }
            && HasFrameOf(e, SoulseekConnection);
    }

    /// <summary>
    /// An aborted accept: both a TcpListener frame and a Soulseek.NET Listener frame in the stack.
    /// </summary>
    internal static bool IsListenerAbort(SocketException e) =>
        HasFrameOf(e, t => t == typeof(TcpListener)) && HasFrameOf(e, SoulseekListener);

    /// <summary>
    /// InvalidOperationException (or ObjectDisposedException of a Socket) without an inner exception,
    /// thrown in TcpListener under the Soulseek.NET Listener's accept loop: the listener was stopped.
    /// </summary>
    internal static bool IsStoppedListenerAccept(Exception e) => IsStoppedListenerShape(
        e.GetType(), (e as ObjectDisposedException)?.ObjectName, e.InnerException is not null,
        HasFrameOf(e, t => t == typeof(TcpListener)),
        HasFrameOf(e, t => t.DeclaringType?.FullName == SoulseekListener
            && t.Name.StartsWith("<ListenContinuouslyAsync>", StringComparison.Ordinal)));

    /// <summary>
    /// A pure shape test over values that were already extracted. An ObjectDisposedException
    /// qualifies only when its ObjectName is the Socket full name, and any inner exception rejects
    /// the shape.
    /// </summary>
    internal static bool IsStoppedListenerShape(Type exceptionType, string? objectName, bool hasInnerException,
        bool hasTcpListenerFrame, bool hasAcceptLoopFrame) =>
        (exceptionType == typeof(InvalidOperationException)
            || (exceptionType == typeof(ObjectDisposedException) && objectName == typeof(Socket).FullName))
        && !hasInnerException && hasTcpListenerFrame && hasAcceptLoopFrame;

    /// <summary>
    /// Collects the type, ParamName, whether there is an inner exception, whether there is a
    /// MessageConnection frame, and the throw site, then defers to the shape test.
    /// </summary>
    internal static bool IsNegativeMessageLength(Exception e) => IsNegativeMessageLengthShape(
        e.GetType(), (e as ArgumentException)?.ParamName, e.InnerException is not null,
        HasFrameOf(e, SoulseekMessageConnection), e.TargetSite);

    /// <summary>
    /// All of these must hold: an exact ArgumentException with ParamName "length", no inner
    /// exception, a MessageConnection frame, and a throw site that is either the guarded read or
    /// the read-loop state machine.
    /// </summary>
    internal static bool IsNegativeMessageLengthShape(Type exceptionType, string? paramName,
        bool hasInnerException, bool hasMessageConnectionFrame, MethodBase? targetSite) =>
        exceptionType == typeof(ArgumentException) && paramName == "length" && !hasInnerException
    && hasMessageConnectionFrame
    && (IsMessageReadGuard(targetSite) || IsMessageReadLoop(targetSite));

    /// <summary>
    /// For an exception thrown in an async method, TargetSite is the MoveNext of its state machine.
    /// That state machine's type is named &lt;ReadContinuouslyAsync&gt;… and nested in
    /// MessageConnection, which is the nesting checked here.
    /// </summary>
    internal static bool IsMessageReadLoop(MethodBase? method) => method?.DeclaringType is { } state
        && state.DeclaringType?.FullName == SoulseekMessageConnection
        && state.Name.StartsWith("<ReadContinuouslyAsync>", StringComparison.Ordinal);

    /// <summary>
    /// Exactly Connection.ReadAsync(long, CancellationToken?) of Soulseek.NET.
    /// </summary>
    internal static bool IsMessageReadGuard(MethodBase? method) => method is { Name: "ReadAsync" }
        && method.DeclaringType?.FullName == SoulseekConnection
        && method.GetParameters() is [{ ParameterType: var size }, { ParameterType: var token }]
        && size == typeof(long) && token == typeof(CancellationToken?);

    /// <summary>
    /// Every element of the cause chain is a cause of network closure; an AggregateException
    /// requires each of its elements to be one. An InvalidOperationException is accepted only
    /// when thrown by the guarded message read.
    /// </summary>
    private static bool CausesAreNetwork(Exception? cause)
    {
        // Walks inward along InnerException. A null cause counts as network, so an exception with
        // no cause passes.
        for (; cause != null; cause = cause.InnerException)
        {
            switch (cause)
            {
                // An aggregate ends the walk. Each of its inner exceptions is checked recursively,
                // and the method returns here instead of continuing the outer loop.
                case AggregateException aggregate:
                    foreach (var inner in aggregate.InnerExceptions)
                        if (!CausesAreNetwork(inner))
                            return false;
                    return true;
                // These are type patterns, so subclasses of ConnectionException and
                // SocketException also count as network causes.
                case Soulseek.ConnectionException:
                case SocketException:
                    continue;
                // An IOException counts only when it directly wraps a SocketException, and
                // FileNotFoundException is excluded outright.
                case IOException when cause is not FileNotFoundException && cause.InnerException is SocketException:
                    continue;
                // Only the exact InvalidOperationException qualifies, and only when it was thrown
                // from Connection.ReadAsync(long, CancellationToken?).
                case InvalidOperationException when cause.GetType() == typeof(InvalidOperationException)
                    && IsMessageReadGuard(cause.TargetSite):
                    continue;
                // Any other type anywhere in the chain means the failure is not purely a network
                // closure.
                default:
                    return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Matches frames of TcpClient or of any type nested in it.
    /// </summary>
    internal static bool HasTcpClientFrame(Exception exception) =>
        HasFrameOf(exception, t => t == typeof(TcpClient));

    internal static bool HasFrameOf(Exception exception, string fullName) =>
        HasFrameOf(exception, t => t.FullName == fullName);

    /// <summary>Does the stack include a frame of a matching type or of a type it is nested in?</summary>
    private static bool HasFrameOf(Exception exception, Func<Type, bool> match) =>
        new StackTrace(exception, fNeedFileInfo: false).GetFrames()
            .Select(frame => frame.GetMethod()?.DeclaringType)
            .Any(frameType => frameType is not null
                && IsOrNestedIn(frameType, match));

    /// <summary>
    /// Origin of the exception in the stack: the outermost declaring type of the first
    /// non-framework frame (also covers compiler-generated state machine types).
    /// </summary>
    internal static string? OriginType(Exception exception) => OriginOf(new StackTrace(exception, fNeedFileInfo: false)
        .GetFrames().Select(frame => frame.GetMethod()?.DeclaringType));

    /// <summary>Origin of a sequence of frame types: the first non-framework outermost type.</summary>
    internal static string? OriginOf(IEnumerable<Type?> frameTypes)
    {
        // Each frame type is reduced to its outermost declaring type, so state machines and
        // closures count as their containing class. For example, a frame in Connection's
        // <ConnectAsync> state machine yields Soulseek.Network.Tcp.Connection.
        foreach (var frameType in frameTypes)
        {
            var outermost = frameType;
            while (outermost?.DeclaringType is { } declaring) outermost = declaring;
            // Frames in System.* or Microsoft.* are skipped, as are frames with no type and types
            // with no FullName.
            if (outermost?.FullName is { } type && !IsFrameworkType(type)) return type;
        }
        // A stack with no non-framework frame, including an empty one, yields null.
        return null;
    }

    private static bool IsFrameworkType(string fullName) => fullName.StartsWith("System.", StringComparison.Ordinal)
        || fullName.StartsWith("Microsoft.", StringComparison.Ordinal);

    private static bool IsOrNestedIn(Type type, Func<Type, bool> match)
    {
        // Tests the type, then each enclosing type going outward. It returns false once a
        // top-level type does not match.
        for (var current = type; ;)
        {
            if (match(current)) return true;
            if (current.DeclaringType is not { } next) return false;
            current = next;
        }
    }

    /// <summary>
    /// A local socket problem anywhere in the cause chain that must never be hidden as noise.
    /// </summary>
    private static bool IsActionableSocketState(Exception e)
    {
        for (var current = e; current != null; current = current.InnerException)
        {
            // Too many open sockets, and an IOException with HResult 24, are always real errors.
            // Either one vetoes noise wherever it appears in the chain.
            if (current is SocketException { SocketErrorCode: SocketError.TooManyOpenSockets }
                or IOException { HResult: 24 })
                return true;
            // AddressAlreadyInUse is a real error except on our outgoing connect, where
            // IsLocalSocketShortage reports it instead.
            if (current is SocketException { SocketErrorCode: SocketError.AddressAlreadyInUse }
                && !IsOutgoingConnect(current))
                return true;
        }
        return false;
    }

    /// <summary>
    /// "Transfer failed: Transfer complete" — a stackless ConnectionException without a cause,
    /// reported for a transfer that in fact completed.
    /// </summary>
    internal static bool IsTransferCompleteArtifact(Exception e) =>
        e.GetType() == typeof(Soulseek.ConnectionException)
        && e.TargetSite == null && e.StackTrace == null && e.InnerException == null
        && e.Message == "Transfer failed: Transfer complete";

    /// <summary>
    /// Actionable socket states are checked first, so that no whitelist arm below can hide them.
    /// </summary>
    private static bool IsNoiseElement(Exception e)
    {
        if (IsActionableSocketState(e)) return false;
        // For an async method, TargetSite's declaring type is the nested state machine. Its full
        // name then starts with "Soulseek.Network.Tcp.Connection+…", so both flags hold.
        var fromSoulseek = e.TargetSite?.DeclaringType?.FullName?.StartsWith("Soulseek.", StringComparison.Ordinal) ?? false;
        var fromConnection = e.TargetSite?.DeclaringType?.FullName?.StartsWith(SoulseekConnection, StringComparison.Ordinal) ?? false;
        // True for an exception object that carries neither a throw site nor a stack trace, which
        // leaves no frames to inspect.
        var stackless = e.TargetSite == null && e.StackTrace == null;
        // The arms are tried in order. A ConnectionException thrown inside Soulseek is judged only
        // by its causes, while one thrown elsewhere goes through the artifact test and then the
        // network-shape test. Anything unmatched still gets the network-shape test.
        return e switch
        {
            Soulseek.ConnectionException when fromSoulseek => CausesAreNetwork(e.InnerException),
            Soulseek.ConnectionException when IsTransferCompleteArtifact(e) => true,
            Soulseek.ConnectionException => IsSoulseekNetworkShape(e),
            SocketException when fromSoulseek || stackless => true,
            SocketException { SocketErrorCode: SocketError.OperationAborted } socket
                when HasTcpClientFrame(e) || IsListenerAbort(socket) => true,
            IOException when IsConnectionResetCopy(e) => true,
            IOException { InnerException: SocketException } when e is not FileNotFoundException && fromSoulseek => true,
            TimeoutException when fromConnection
                || ((fromSoulseek || stackless) && InactivityTimeout.IsMatch(e.Message)) => true,
            ArgumentException when IsNegativeMessageLength(e) => true,
            InvalidOperationException when IsStoppedListenerAccept(e) => true,
            _ => IsSoulseekNetworkShape(e),
        };
    }
}
