using System.Buffers.Text;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvdaVo.License.Core;

/// <summary>
/// Wire algorithm identifiers of the verdict payload.
/// </summary>
public static class VerdictAlgorithm
{
  public const string Es256 = "ES256";
  public const string Ed25519 = "Ed25519";
}

/// <summary>
/// The <c>status</c> vocabulary of the verdict payload.
/// </summary>
public static class VerdictStatus
{
  public const string Active = "active";
  public const string Expired = "expired";
  public const string Revoked = "revoked";

  public static bool IsKnown(string value)
  {
    return value == Active || value == Expired || value == Revoked;
  }
}

/// <summary>
/// Signed verdict payload.
/// </summary>
public sealed record VerdictPayload(
  int V,
  string Alg,
  string Kid,
  string Status,
  DateTimeOffset CheckedAt,
  DateTimeOffset ValidUntil,
  string DeviceId,
  IReadOnlyList<string> Entitlements)
{
  public const int CurrentVersion = 1;

  /// <summary>
  /// Format of the wire instants: UTC, whole seconds, trailing 'Z'.
  /// </summary>
  public const string TimeFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";

  /// <summary>
  /// Canonical wire instant, in UTC and whole seconds.
  /// </summary>
  public static string FormatTime(DateTimeOffset value)
  {
    // Sub-second precision is dropped, so a value with fractional seconds does not round-trip
    // exactly.
    return value.UtcDateTime.ToString(TimeFormat, CultureInfo.InvariantCulture);
  }

  /// <summary>
  /// Accepts only the exact <see cref="TimeFormat"/> layout with a trailing 'Z'.
  /// </summary>
  public static bool TryParseTime(string? text, out DateTimeOffset value)
  {
    value = default;
    // The trailing 'Z' is checked before parsing so that only UTC instants are accepted.
    if (text == null || !text.EndsWith('Z'))
    {
      return false;
    }

    if (!DateTime.TryParseExact(
          text, TimeFormat, CultureInfo.InvariantCulture,
          DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
    {
      return false;
    }

    value = new DateTimeOffset(parsed, TimeSpan.Zero);
    return true;
  }

  /// <summary>
  /// The signed bytes, exactly as <see cref="VerdictSignature.SigningInput"/> must
  /// receive them: every member, always present, in a fixed order.
  /// </summary>
  public byte[] ToUtf8Json()
  {
    // The signed bytes depend on this exact member order and formatting; reordering or adding
    // members invalidates existing signatures.
    using var stream = new MemoryStream();
    // The writer is disposed before the array is read, which flushes its buffered output into the
    // stream.
    using (var writer = new Utf8JsonWriter(stream))
    {
      writer.WriteStartObject();
      writer.WriteNumber("v", V);
      writer.WriteString("alg", Alg);
      writer.WriteString("kid", Kid);
      writer.WriteString("status", Status);
      writer.WriteString("checked_at", FormatTime(CheckedAt));
      writer.WriteString("valid_until", FormatTime(ValidUntil));
      writer.WriteString("device_id", DeviceId);

      writer.WriteStartArray("entitlements");
      foreach (var entitlement in Entitlements)
      {
        writer.WriteStringValue(entitlement);
      }

      writer.WriteEndArray();
      writer.WriteEndObject();
    }

    return stream.ToArray();
  }

  /// <summary>
  /// Exactly the eight wire members, no more and no fewer.
  /// </summary>
  public static bool TryParse(ReadOnlySpan<byte> utf8Json, out VerdictPayload? payload)
  {
    payload = null;
    try
    {
      var reader = new Utf8JsonReader(utf8Json);
      using var document = JsonDocument.ParseValue(ref reader);
      var root = document.RootElement;
      if (root.ValueKind != JsonValueKind.Object)
      {
        return false;
      }

      // Unknown or repeated members are rejected, so a payload can carry nothing beyond what the
      // signature covered and interpreted.
      var allowed = new HashSet<string>(StringComparer.Ordinal)
        { "v", "alg", "kid", "status", "checked_at", "valid_until", "device_id", "entitlements" };
      var seen = new HashSet<string>(StringComparer.Ordinal);
      foreach (var property in root.EnumerateObject())
      {
        if (!allowed.Contains(property.Name) || !seen.Add(property.Name))
        {
          return false;
        }
      }

      // With no unknown or duplicate names, an equal count means every allowed member is present.
      if (seen.Count != allowed.Count)
      {
        return false;
      }

      // A non-integral or out-of-range number fails TryGetInt32 and rejects the payload.
      if (root.GetProperty("v").ValueKind != JsonValueKind.Number
        || !root.GetProperty("v").TryGetInt32(out var version))
      {
        return false;
      }

      static string? Text(string name, JsonElement root) =>
        root.GetProperty(name).ValueKind == JsonValueKind.String
          ? root.GetProperty(name).GetString()
          : null;

      var alg = Text("alg", root);
      var kid = Text("kid", root);
      var status = Text("status", root);
      var deviceId = Text("device_id", root);
      if (alg == null || kid == null || status == null || deviceId == null)
      {
        return false;
      }

      if (!TryParseTime(Text("checked_at", root), out var checkedAt)
        || !TryParseTime(Text("valid_until", root), out var validUntil))
      {
        return false;
      }

      var entitlements = root.GetProperty("entitlements");
      if (entitlements.ValueKind != JsonValueKind.Array)
      {
        return false;
      }

      var list = new List<string>();
      foreach (var item in entitlements.EnumerateArray())
      {
        if (item.ValueKind != JsonValueKind.String)
        {
          return false;
        }

        // Each item is already checked to be a string, so GetString cannot return null here.
        list.Add(item.GetString()!);
      }

      payload = new VerdictPayload(version, alg, kid, status, checkedAt, validUntil, deviceId, list);
      return true;
    }
    catch (JsonException)
    {
      return false;
    }
  }
}

/// <summary>
/// The verdict envelope: base64url of the payload bytes and of the signature.
/// </summary>
public sealed record VerdictEnvelope(
  [property: JsonPropertyName("payload")] string Payload,
  [property: JsonPropertyName("sig")] string Sig);

/// <summary>
/// Signs and verifies verdict payloads behind a domain-separation label.
/// </summary>
public static class VerdictSignature
{
  public const string DomainLabel = "MELDALIX-LICENSE-VERDICT-V1";

  /// <summary>ES256 fixes r and s at 32 octets each in this form (r || s, no sequence wrapper).</summary>
  public const int Es256SignatureLength = 64;

  public static byte[] SigningInput(ReadOnlySpan<byte> payload)
  {
    // The payload is signed as the label, one zero byte, then the payload, so these signatures
    // cannot be confused with signatures over other messages from the same key.
    var label = System.Text.Encoding.ASCII.GetBytes(DomainLabel);
    var message = new byte[label.Length + 1 + payload.Length];
    label.CopyTo(message, 0);
    message[label.Length] = 0;
    payload.CopyTo(message.AsSpan(label.Length + 1));
    return message;
  }

  /// <summary>
  /// True only for a key on the named P-256 curve, checked by its OID.
  /// </summary>
  public static bool IsP256(System.Security.Cryptography.ECDsa key)
  {
    // Only public parameters are exported, which is all the curve check needs and works for
    // public-only keys.
    var curve = key.ExportParameters(false).Curve;
    return curve.IsNamed
      && curve.Oid.Value == System.Security.Cryptography.ECCurve.NamedCurves.nistP256.Oid.Value;
  }

  public static byte[] SignEs256(
    System.Security.Cryptography.ECDsa privateKey,
    ReadOnlySpan<byte> payload)
  {
    if (!IsP256(privateKey))
    {
      throw new System.Security.Cryptography.CryptographicException("ES256 requires a P-256 key.");
    }

    return privateKey.SignData(
      SigningInput(payload),
      System.Security.Cryptography.HashAlgorithmName.SHA256,
      System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
  }

  /// <summary>
  /// Checks the signature length and the curve before verifying.
  /// </summary>
  public static bool VerifyEs256(
    System.Security.Cryptography.ECDsa publicKey,
    ReadOnlySpan<byte> payload,
    ReadOnlySpan<byte> signature)
  {
    // The length check runs first, so a wrong-size signature is rejected without any curve or
    // signature work.
    return signature.Length == Es256SignatureLength
      && IsP256(publicKey)
      && publicKey.VerifyData(
        SigningInput(payload),
        signature,
        System.Security.Cryptography.HashAlgorithmName.SHA256,
        System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
  }

  /// <summary>Builds the signed envelope for a payload.</summary>
  public static VerdictEnvelope CreateEnvelope(
    System.Security.Cryptography.ECDsa privateKey,
    VerdictPayload payload)
  {
    // The signature covers these exact bytes, and the envelope carries the same bytes, so a
    // verifier never re-serialises the payload.
    var json = payload.ToUtf8Json();
    return new VerdictEnvelope(
      Base64Url.EncodeToString(json),
      Base64Url.EncodeToString(SignEs256(privateKey, json)));
  }
}
