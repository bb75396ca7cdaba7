/*
 * Signals an IOException for a settings file that is corrupt and whose backup copy could not be
 * written, keeping the path in the message and a fixed Code string.
 */
using System.IO;

namespace EvdaVo.HydraTION.Models
{
    /// <summary>
    /// Plik ustawień jest uszkodzony, a jego kopii NIE udało się utworzyć.
    /// </summary>
    public sealed class SettingsCorruptBackupException : IOException
    {
        public const string Code = "settings_corrupt_backup_failed";

        public SettingsCorruptBackupException(string path)
            : base($"Plik ustawień jest uszkodzony, a jego kopii nie udało się zapisać: {path}")
        {
        }
    }
}
