/*
 * Random identifiers written in Crockford's base32 alphabet (digits and capitals without I, L, O
 * and U): the device id kept on disk and the request id of each licensing request.
 */
using System.Security.Cryptography;

namespace EvdaVo.License.Client;

/// <summary>26 random Crockford base32 symbols (130 bits) from the system CSPRNG.</summary>
public static class CrockfordId
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    private const int Length = 26;

    /// <summary>A fresh identifier.</summary>
    public static string New() => RandomNumberGenerator.GetString(Alphabet, Length);

    /// <summary>Whether <paramref name="text"/> has the exact length and only alphabet symbols.</summary>
    public static bool IsValid(string? text) =>
        text is { Length: Length } && text.All(c => Alphabet.Contains(c));
}
