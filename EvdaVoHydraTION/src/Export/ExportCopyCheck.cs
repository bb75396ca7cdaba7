/*
 * Records a copy's size and last write time after export, and later decides whether the copy is
 * still the same file. A matching stamp answers at once. A missing, unreadable or differing stamp
 * falls back to hashing the whole file with AudioStreamHash.FileHash and comparing the result
 * against TargetHash.
 */
using EvdaVo.HydraTION.Data;

namespace EvdaVo.HydraTION.Export;

/// <summary>
/// Szybka weryfikacja kopii exportu: stempel (rozmiar + mtime UTC w ticks), a gdy się nie
/// zgadza lub go brak — pełny hash pliku.
/// </summary>
public static class ExportCopyCheck
{
    /// <summary>Rozmiar i czas ostatniego zapisu (UTC, ticks) pliku.</summary>
    public static (long Size, long MtimeUtcTicks) Stamp(string finalPath)
    {
        var fi = new FileInfo(finalPath);
        return (fi.Length, fi.LastWriteTimeUtc.Ticks);
    }

    /// <summary>Zapisuje stempel pliku w <paramref name="record"/>.</summary>
    public static void ApplyStamp(ExportRecord record, string finalPath)
    {
        var (size, mtime) = Stamp(finalPath);
        record.TargetSize = size;
        record.TargetMtimeUtcTicks = mtime;
    }

    /// <summary>
    /// <c>true</c> = kopia bez zmian: zgodny stempel albo zgodny pełny hash.
    /// <paramref name="onFullHash"/> jest wołane przed liczeniem pełnego hasha.
    /// </summary>
    public static bool Unchanged(ExportRecord record, string path, Action? onFullHash = null)
    {
        // Both stamp fields must be present; a record with only one of them goes straight to
        // hashing.
        if (record.TargetSize is { } ts && record.TargetMtimeUtcTicks is { } tm)
        {
            try
            {
                var (size, mtime) = Stamp(path);
                // A differing stamp is not taken as a change; in that case only the hash decides.
                if (size == ts && mtime == tm) return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Stempel nieczytelny: przejście do pełnego hasha.
            }
        }

        onFullHash?.Invoke();
        return AudioStreamHash.FileHash(path) == record.TargetHash;
    }
}
