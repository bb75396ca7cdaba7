/*
 * One public key the client trusts to sign verdicts: its key id, its algorithm and its
 * SubjectPublicKeyInfo bytes. The host supplies the set; nothing here creates or holds keys.
 */
namespace EvdaVo.License.Client;

public sealed record TrustedKey(string Kid, string Alg, byte[] PublicKeySpki);
