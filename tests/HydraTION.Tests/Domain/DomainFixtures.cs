/*
 * Shared ground for the domain tests: a temporary folder that removes itself, a database in it
 * migrated the way the program opens one, and a small constant-bit-rate MP3 that TagLib reads
 * (320 kbps, 44.1 kHz MPEG-1 Layer III frames with silent payloads).
 */
using EvdaVo.HydraTION.Data;
using Microsoft.Data.Sqlite;

namespace HydraTION.Tests.Domain;

internal sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("hydration-tests-").FullName;

    public string Sub(params string[] parts)
    {
        var path = System.IO.Path.Combine([Path, .. parts]);
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>A migrated database file in this folder, and a context open on it.</summary>
    public DownloaderDbContext Database(out string databasePath)
    {
        databasePath = System.IO.Path.Combine(Path, "downloader.db");
        var db = new DownloaderDbContext(databasePath);
        db.ConfigureConnection();
        DownloaderDatabase.Migrate(db);
        return db;
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}

internal static class Mp3
{
    private const int FrameBytes = 1044; // 144 * 320000 / 44100, no padding
    private const double FrameSeconds = 1152.0 / 44100;

    public static string Write(string path, double seconds = 5)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        var frames = (int)Math.Ceiling(seconds / FrameSeconds);
        var bytes = new byte[frames * FrameBytes];
        for (var i = 0; i < frames; i++)
        {
            bytes[i * FrameBytes] = 0xFF;
            bytes[i * FrameBytes + 1] = 0xFB; // MPEG-1, Layer III, no CRC
            bytes[i * FrameBytes + 2] = 0xE0; // 320 kbps, 44.1 kHz
            bytes[i * FrameBytes + 3] = 0x00; // stereo
        }
        File.WriteAllBytes(path, bytes);
        return path;
    }
}
