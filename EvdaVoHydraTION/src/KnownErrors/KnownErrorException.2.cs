/*
 * Exception that carries a string Code alongside its message, optionally wrapping an inner
 * exception.
 */
namespace EvdaVo.HydraTION.KnownErrors;

public sealed class KnownErrorException : Exception
{
    public KnownErrorException(string code, string message, Exception? inner = null)
        : base(message, inner)
    {
        Code = code;
    }

    public string Code { get; }
}
