/*
 * An exception carrying a stable catalog code beside its display message.
 */
namespace EvdaVo.HydraTION.KnownErrors;

/// <summary>
/// A failure the KnownErrors catalog has already classified, so it can be shown directly
/// instead of echoed as a raw .NET stack trace. <c>Code</c> is the stable catalog id.
/// </summary>
public sealed class KnownErrorException(string code, string message, Exception? inner = null) : Exception(message, inner)
{
    /// <summary>
    /// Set once from the constructor argument.
    /// </summary>
    public string Code { get; } = code;
}
