namespace EvdaVo.HydraTION.Export;

/// <summary>
/// Klucz pary folderów exportu (Rekordbox + backend).
/// </summary>
public static class ExportFolderPair
{
    /// <summary>Obie ścieżki rozdzielone znakiem nowej linii; <c>null</c>, gdy którejś brak.</summary>
    public static string? Key(string? rekordboxReal, string? tribaseReal)
        => !string.IsNullOrEmpty(rekordboxReal) && !string.IsNullOrEmpty(tribaseReal)
            ? rekordboxReal + "\n" + tribaseReal
            : null;
}
