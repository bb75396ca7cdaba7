/*
 * Keeps the highest issued track number in a small text file beside the database, apart from the
 * database's own rows. Read accepts only the exact form Write produces, which is digits followed
 * by a single newline. It treats any other content, or an I/O or access failure, as unreadable.
 * RaiseTo only ever moves the stored value upward.
 */
using System.Globalization;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Data;

/// <summary>
/// Where the highest track number ever issued is kept, outside the database. It is a
/// floor the issuer never issues at or below, not a mapping of tracks to numbers.
/// </summary>
public static class IdentityCounter
{
    public const string FileName = "identity-counter";

    /// <summary>Next to the database file. Null when there is no database on disk —
    /// an empty path or a :memory: database — so nothing is kept.</summary>
    public static string? PathFor(string databasePath) => databasePath is "" or ":memory:"
        ? null
        : Path.Combine(Path.GetDirectoryName(Path.GetFullPath(databasePath))!, FileName);

    /// <summary>
    /// The highest number ever issued, or null when this library has never issued one.
    /// <paramref name="unreadable"/> is true when the file is there but cannot be read
    /// or says nothing usable.
    /// </summary>
    public static long? Read(string path, out bool unreadable)
    {
        unreadable = false;
        // A missing file is not reported as unreadable, because it means nothing has been issued
        // yet.
        if (!File.Exists(path))
        {
            return null;
        }
        try
        {
            var text = File.ReadAllText(path);
            // NumberStyles.None rejects signs, whitespace and separators, so "42\n" reads as 42,
            // while " 42\n", "42" and "42\r\n" are all unreadable.
            if (text.EndsWith('\n') &&
                long.TryParse(text.AsSpan(0, text.Length - 1), NumberStyles.None,
                    CultureInfo.InvariantCulture, out var value))
            {
                return value;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
        // This is reached on a parse failure or on a caught I/O or access error; any other
        // exception propagates to the caller.
        unreadable = true;
        return null;
    }

    /// <summary>Written atomically: the number followed by a newline.</summary>
    public static void Write(string path, long value) =>
        AtomicFile.WriteText(path, value.ToString(CultureInfo.InvariantCulture) + "\n");

    /// <summary>
    /// Raise the floor to <paramref name="value"/> if it is below that, reading a
    /// file that cannot be read as none. Nothing is written when the value is not
    /// above zero, so a library with nothing issued keeps no file.
    /// </summary>
    public static void RaiseTo(string path, long value)
    {
        // An unreadable or missing file counts as 0. For example, with 10 stored, RaiseTo 7 writes
        // nothing and RaiseTo 12 writes 12.
        if (value > 0 && (Read(path, out _) ?? 0) < value)
        {
            Write(path, value);
        }
    }
}
