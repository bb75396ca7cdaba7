/*
 * Shared ground for the tests: a temporary folder that removes itself, a database in it migrated
 * the way the program opens one, process environment variables put back on Dispose, a small
 * constant-bit-rate MP3 that TagLib reads (320 kbps, 44.1 kHz MPEG-1 Layer III frames with silent
 * payloads) and a mono 16-bit WAV click track at a given tempo.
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

/// <summary>Sets process environment variables; Dispose puts back the values they had before.</summary>
internal sealed class EnvironmentVariables : IDisposable
{
    private readonly Dictionary<string, string?> _saved = [];

    public void Set(string name, string? value)
    {
        _saved.TryAdd(name, Environment.GetEnvironmentVariable(name));
        Environment.SetEnvironmentVariable(name, value);
    }

    public void Dispose()
    {
        foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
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

internal static class Wav
{
    /// <summary>A decaying low click on every beat over a quiet tone, 22 050 Hz mono, 16-bit.</summary>
    public static void Write(string path, double bpm, int seconds)
    {
        const int rate = 22050;
        var samples = rate * seconds;
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write("RIFF"u8); writer.Write(36 + samples * 2); writer.Write("WAVE"u8);
        writer.Write("fmt "u8); writer.Write(16); writer.Write((short)1); writer.Write((short)1);
        writer.Write(rate); writer.Write(rate * 2); writer.Write((short)2); writer.Write((short)16);
        writer.Write("data"u8); writer.Write(samples * 2);
        for (var i = 0; i < samples; i++)
        {
            var t = (double)i / rate;
            var sinceBeat = t % (60 / bpm);
            var x = 0.3 * Math.Sin(2 * Math.PI * 220 * t) + 0.6 * Math.Exp(-sinceBeat * 30) * Math.Sin(2 * Math.PI * 60 * t);
            writer.Write((short)(Math.Clamp(x, -1, 1) * short.MaxValue));
        }
    }
}
