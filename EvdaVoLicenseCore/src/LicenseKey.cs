using System.Security.Cryptography;
using System.Text;

namespace EvdaVo.License.Core;

/// <summary>
/// License key codec: <c>FLMI-</c> + 24 symbols, grouped 4-4-4-4-4-4.
///
/// Body: 20 CSPRNG symbols plus a 4-symbol checksum, that is the first 20 bits
/// of SHA-256(ASCII "FLMI" || body[0:20]) — five bits per symbol.
/// </summary>
public static partial class LicenseKey
{
  public const string Prefix = "FLMI";

  /// <summary>Key alphabet: digits and uppercase letters without 0, 1, I and O.</summary>
  public const string Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

  public const int RandomSymbols = 20;
  public const int ChecksumSymbols = 4;
  public const int BodySymbols = 24;
  public const int GroupSize = 4;

  /// <summary>Fills <paramref name="buffer"/> with random bytes.</summary>
  public delegate void RandomFill(Span<byte> buffer);

  /// <summary>Generates a key from the system CSPRNG.</summary>
  public static string Generate()
  {
    return Generate(RandomNumberGenerator.Fill);
  }

  public static char SymbolOf(byte value)
  {
    // Only the low five bits count, so byte values 32 apart map to the same symbol; the 32-symbol
    // alphabet covers 0..31 exactly.
    return Alphabet[value & 31];
  }

  /// <summary>The four checksum symbols for the given 20 random ones.</summary>
  public static string Checksum(ReadOnlySpan<char> randomSymbols)
  {
    var checksum = new char[ChecksumSymbols];
    WriteChecksum(randomSymbols, checksum);
    return new string(checksum);
  }

  /// <summary>
  /// Validates and normalises. <paramref name="canonical"/> is the formatted
  /// key (empty on any failure), ready for hashing and for display.
  /// </summary>
  public static LicenseKeyParseResult TryParse(string input, out string canonical)
  {
    canonical = string.Empty;
    // Long input is rejected before the copy loop, which bounds the work done on untrusted text.
    if (string.IsNullOrWhiteSpace(input) || input.Length > 128)
    {
      return LicenseKeyParseResult.Malformed;
    }

    var body = new StringBuilder(input.Length);
    foreach (var ch in input)
    {
      // Hyphens and whitespace are dropped anywhere, so grouping and spacing in the input do not
      // matter; case is folded to match the uppercase alphabet.
      if (ch != '-' && !char.IsWhiteSpace(ch))
      {
        body.Append(char.ToUpperInvariant(ch));
      }
    }

    var canonicalBody = body.ToString();
    // The prefix is stripped only when the length is exactly prefix plus body, so a 24-symbol body
    // that happens to begin with the prefix letters stays intact.
    if (canonicalBody.Length == Prefix.Length + BodySymbols
      && canonicalBody.StartsWith(Prefix, StringComparison.Ordinal))
    {
      canonicalBody = canonicalBody.Substring(Prefix.Length);
    }

    if (canonicalBody.Length != BodySymbols)
    {
      return LicenseKeyParseResult.Malformed;
    }

    foreach (var ch in canonicalBody)
    {
      if (Alphabet.IndexOf(ch) < 0)
      {
        return LicenseKeyParseResult.Malformed;
      }
    }

    // Malformed keys are reported before a checksum is ever computed, so the checksum path sees
    // only 24 alphabet symbols.
    if (!string.Equals(
          Checksum(canonicalBody.AsSpan(0, RandomSymbols)),
          canonicalBody.Substring(RandomSymbols),
          StringComparison.Ordinal))
    {
      return LicenseKeyParseResult.ChecksumMismatch;
    }

    // The canonical form is always the prefix plus six hyphen-separated groups, whatever grouping
    // the input used.
    canonical = Format(canonicalBody.AsSpan());
    return LicenseKeyParseResult.Valid;
  }

  private static void WriteChecksum(ReadOnlySpan<char> randomSymbols, Span<char> destination)
  {
    if (randomSymbols.Length != RandomSymbols)
    {
      throw new ArgumentException($"Expected {RandomSymbols} symbols.", nameof(randomSymbols));
    }

    // The message is 24 bytes: the four prefix bytes followed by the 20 random symbols.
    Span<byte> message = stackalloc byte[Prefix.Length + RandomSymbols];
    Encoding.ASCII.GetBytes(Prefix.AsSpan(), message);
    Encoding.ASCII.GetBytes(randomSymbols, message.Slice(Prefix.Length));

    Span<byte> digest = stackalloc byte[32];
    SHA256.HashData(message, digest);

    // The 20 leading bits of the digest, big-endian: all of bytes 0 and 1, then the high nibble of
    // byte 2, giving a value in 0..1048575.
    int twentyBits = (digest[0] << 12) | (digest[1] << 4) | (digest[2] >> 4);
    // Each symbol takes five bits, most significant first, so the four symbols spell out the 20
    // bits exactly.
    destination[0] = Alphabet[(twentyBits >> 15) & 31];
    destination[1] = Alphabet[(twentyBits >> 10) & 31];
    destination[2] = Alphabet[(twentyBits >> 5) & 31];
    destination[3] = Alphabet[twentyBits & 31];
  }

  private static string Format(ReadOnlySpan<char> body)
  {
    // Capacity is 4 + 24 + 6 = 34, the exact length of a formatted key.
    var text = new StringBuilder(Prefix.Length + BodySymbols + (BodySymbols / GroupSize));
    text.Append(Prefix);
    for (int index = 0; index < BodySymbols; index += GroupSize)
    {
      text.Append('-').Append(body.Slice(index, GroupSize));
    }

    return text.ToString();
  }
}

public enum LicenseKeyParseResult
{
  Valid = 0,

  /// <summary>Length or alphabet wrong.</summary>
  Malformed = 1,

  /// <summary>Alphabet fine, checksum wrong.</summary>
  ChecksumMismatch = 2,
}
