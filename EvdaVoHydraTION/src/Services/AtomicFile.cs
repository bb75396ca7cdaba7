/*
 * Writes text as UTF-8 without a BOM to a uniquely named temporary file in the same directory,
 * flushes it to disk, and then moves it over the target. A crash therefore leaves either the old
 * file or the new one. A read-only target is refused before anything is written. Discard removes
 * the temporary file whenever the move did not happen.
 */
using System.IO;
using System.Text;

namespace EvdaVo.HydraTION.Services;

/// <summary>
/// Zapis przez plik tymczasowy w tym samym katalogu i podmianę celu:
/// przerwany zapis nie uszkadza istniejącego pliku. Tmp na tym samym
/// dysku — na innym rename nie istnieje.
/// </summary>
internal static class AtomicFile
{
    /// <summary>Przyrostek plików tymczasowych.</summary>
    public const string TemporarySuffix = ".hydration-tmp";

    /// <summary>Testowy przerywnik między połową a końcem bufora.</summary>
    internal static Action<string>? HalfWritten { get; set; }

    public static void WriteText(string path, string content)
    {
        if (File.Exists(path)
            && (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0)
        {
            // Cel tylko do odczytu nie jest nadpisywany.
            throw new UnauthorizedAccessException(path);
        }
        byte[] bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(content);
        string temporary = TemporaryPath(path);
        try
        {
            using (FileStream stream = new(temporary, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                // The buffer is written in two halves so the HalfWritten hook can run between
                // them: 10 bytes are written as 5 and 5, 7 bytes as 3 and 4.
                stream.Write(bytes, 0, bytes.Length / 2);
                HalfWritten?.Invoke(path);
                stream.Write(bytes, bytes.Length / 2, bytes.Length - bytes.Length / 2);
                stream.Flush(flushToDisk: true);
            }
            // Once the move succeeds the temporary file no longer exists, so Discard in finally
            // does nothing.
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            Discard(temporary);
        }
    }

    /// <summary>
    /// The name is a dot, the first 8 hex digits of a new GUID and the suffix. CreateNew fails
    /// instead of overwriting if that name is already taken. A path with no directory part gives
    /// "", which places the file in the current directory.
    /// </summary>
    public static string TemporaryPath(string path) =>
        Path.Combine(Path.GetDirectoryName(path) ?? "",
            "." + Guid.NewGuid().ToString("N")[..8] + TemporarySuffix);

    /// <summary>
    /// Usuwa plik tymczasowy, jeśli został; błędy wejścia-wyjścia i dostępu pomija.
    /// </summary>
    public static void Discard(string temporary)
    {
        try
        {
            if (File.Exists(temporary))
            {
                // Removal goes through AudioRemoval.RemoveTemporary together with a Polish reason
                // text.
                AudioRemoval.RemoveTemporary(temporary, "niedokończony zapis obok pliku docelowego");
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Nie maskuj pierwotnego wyjątku.
        }
    }
}
