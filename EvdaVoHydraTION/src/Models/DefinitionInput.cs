namespace EvdaVo.HydraTION.Models
{
    /// <summary>
    /// Dane wejściowe definicji (SetTime/Style/Tag).
    /// </summary>
    /// <param name="ClientKey">Klucz wysyłany przez klienta dla zaznaczonego wiersza.</param>
    public sealed record DefinitionInput(
        string? Name,
        string? Description,
        string? Color,
        string? ClientKey = null);

    /// <summary>
    /// Kolejność definicji: klient wysyła Id w kolejności menu.
    /// </summary>
    public sealed record DefinitionOrderInput(List<string?>? Ids);
}
