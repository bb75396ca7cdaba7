/*
 * The plaintext secrets file as AccountSecretFlow uses it: load the whole name-to-value map, and
 * save a whole map back in its place.
 */
namespace EvdaVo.HydraTION.Secrets;

public interface ISecretsFile
{
    Dictionary<string, string>? Load();

    void Save(IReadOnlyDictionary<string, string> values);
}
