/*
 * Recognises development signing keys that a release build must not trust. The client holds no
 * key material, and nothing in it names a development public key, so only the "dev-" kid mark that
 * VerdictVerifier checks itself identifies development keys.
 */
namespace EvdaVo.License.Client;

/// <summary>Known development key material.</summary>
public static class DevelopmentMaterial
{
    /// <summary>Whether <paramref name="spki"/> is a known development public key; none is known.</summary>
    public static bool IsDevelopmentPublicKey(byte[] spki) => false;
}
