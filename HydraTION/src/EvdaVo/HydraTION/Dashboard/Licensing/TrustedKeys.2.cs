/*
 * Reads public keys from the assembly's manifest resources whose names match a fixed prefix and
 * suffix, taking them in ordinal name order. Each PEM is parsed as ECDSA and re-exported as SPKI
 * bytes labelled ES256, keyed by its file name. SpkiSha256 gives a lowercase hex fingerprint of
 * those bytes.
 */
using System.Reflection;
using System.Security.Cryptography;
using EvdaVo.License.Client;
using EvdaVo.License.Core;

namespace EvdaVo.HydraTION.Dashboard.Licensing;

/// <summary>
/// Klucze licencyjne wkompilowane w zespół jako zasoby — <b>jedna</b> definicja
/// <see cref="Embedded"/>.
/// </summary>
public static class TrustedKeys
{
    private const string Prefix = "license-key/";
    private const string Suffix = ".public.pem";

    public static IReadOnlyList<TrustedKey> Embedded(Assembly? assembly = null)
    {
        assembly ??= typeof(TrustedKeys).Assembly;
        List<TrustedKey> keys = new();

        // Ordinal sorting keeps the key order the same on every run and culture.
        IEnumerable<string> names = assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith(Prefix, StringComparison.Ordinal) && n.EndsWith(Suffix, StringComparison.Ordinal))
            .Order(StringComparer.Ordinal);

        foreach (string name in names)
        {
            using Stream? stream = assembly.GetManifestResourceStream(name);
            using StreamReader reader = new(stream!);
            using ECDsa ecdsa = ECDsa.Create();
            // A resource that is not a valid EC PEM throws here and aborts the whole call.
            ecdsa.ImportFromPem(reader.ReadToEnd());

            // Identyfikator klucza = nazwa pliku zasobu <b>bez</b> rozszerzenia.
            string file = name[(name.LastIndexOf('/') + 1)..];
            // For example, "license-key/k1.public.pem" gives file "k1.public.pem" and kid "k1".
            string kid = file[..^Suffix.Length];
            keys.Add(new TrustedKey(kid, "ES256", ecdsa.ExportSubjectPublicKeyInfo()));
        }

        // When no resource matches, the result is an empty list, not null.
        return keys;
    }

    /// <summary>SHA-256 SPKI klucza, zapisany szesnastkowo małymi literami.</summary>
    public static string SpkiSha256(TrustedKey key) => Convert.ToHexStringLower(SHA256.HashData(key.PublicKeySpki));
}
