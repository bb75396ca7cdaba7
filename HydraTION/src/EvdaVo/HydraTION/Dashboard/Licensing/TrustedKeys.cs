/*
 * Loads the ECDSA public keys embedded as manifest resources, keeping only names with the prefix
 * and suffix and sorting them ordinally. Each key becomes a TrustedKey with kid, ES256 and SPKI
 * bytes re-exported from the parsed PEM. SpkiSha256 hashes those bytes into a lowercase hex
 * fingerprint.
 */
using System.Reflection;
using System.Security.Cryptography;

using EvdaVo.License.Client;

namespace EvdaVo.HydraTION.Dashboard.Licensing;

/// <summary>
/// Klucze publiczne podpisu zaufane przez Dashboard — osadzone w buildzie jako
/// embedded resources <c>license-key/&lt;kid&gt;.public.pem</c>.
/// </summary>
public static class TrustedKeys
{
    private const string Prefix = "license-key/";
    private const string Suffix = ".public.pem";

    /// <summary>
    /// Osadzone klucze — wszystkie <c>license-key/*.public.pem</c> z manifestu, w stabilnej
    /// kolejności porządkowej nazw.
    /// </summary>
    public static IReadOnlyList<TrustedKey> Embedded(Assembly? assembly = null)
    {
        assembly ??= typeof(TrustedKeys).Assembly;

        var keys = new List<TrustedKey>();
        // Ordinal filtering and sorting keep the key list identical whatever the machine's
        // culture.
        foreach (string name in assembly.GetManifestResourceNames()
                     .Where(n => n.StartsWith(Prefix, StringComparison.Ordinal)
                                 && n.EndsWith(Suffix, StringComparison.Ordinal))
                     .Order(StringComparer.Ordinal))
        {
            using Stream stream = assembly.GetManifestResourceStream(name)!;
            using var reader = new StreamReader(stream);
            using ECDsa ec = ECDsa.Create();
            // A resource that holds no valid PEM key throws here and aborts the whole load.
            ec.ImportFromPem(reader.ReadToEnd());

            // Reszta nazwy bez sufiksu = kid.
            string file = name[(name.LastIndexOf('/') + 1)..];
            // For example, "license-key/k1.public.pem" gives file "k1.public.pem" and kid "k1".
            keys.Add(new TrustedKey(file[..^Suffix.Length], "ES256", ec.ExportSubjectPublicKeyInfo()));
        }

        // With no matching resources the list is empty rather than an error.
        return keys;
    }

    /// <summary>SHA-256 SPKI klucza jako hex małymi literami.</summary>
    public static string SpkiSha256(TrustedKey key) =>
        Convert.ToHexStringLower(SHA256.HashData(key.PublicKeySpki));
}
