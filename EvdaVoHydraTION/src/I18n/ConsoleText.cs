/*
 * Builds named parameters for text keys and renders keys in Polish through the translator.
 */
namespace EvdaVo.HydraTION.I18n;

/// <summary>Texts for the operator console: keys with named parameters, rendered from the active language pack.</summary>
public static class ConsoleText
{
    /// <summary>Build named parameters; a <c>null</c> value becomes an empty string.</summary>
    public static IReadOnlyDictionary<string, object?> Args(params (string Name, object? Value)[] args)
    {
        var d = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var (name, value) in args)
        {
            // Later duplicates overwrite earlier ones, and null becomes an empty string, so
            // rendering never receives a null value.
            d[name] = value ?? "";
        }

        return d;
    }

    /// <summary>Render a key with its parameters.</summary>
    public static string Render(string key, IReadOnlyDictionary<string, object?> args) =>
        Translator.Render(I18nPacks.ActiveOrDefault("pl", _ => { }), key, args);
}
