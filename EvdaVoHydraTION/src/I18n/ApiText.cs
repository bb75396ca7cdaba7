namespace EvdaVo.HydraTION.I18n;

/// <summary>Texts rendered in Polish from the active language pack.</summary>
public static class ApiText
{
    /// <summary>Render a key with its parameters in Polish.</summary>
    public static string Pl(string key, IReadOnlyDictionary<string, object?>? args = null) =>
        Translator.Render(I18nPacks.ActiveOrDefault("pl", _ => { }), key, args ?? new Dictionary<string, object?>());

}
