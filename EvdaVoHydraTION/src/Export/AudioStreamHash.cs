/*
 * Two fingerprints of an audio file, both SHA-256 in lower-case hex. Compute hashes only the audio
 * stream: the byte range TagLib# reports as left unchanged by tag writing (between the leading and
 * trailing tag blocks, or the media data box of an MP4 file), so a copy that was retagged still
 * hashes the same as its source. It never throws for a bad file; the result carries an error code
 * instead (format_not_supported, corrupt_file, unreadable). FileHash hashes the whole file byte for
 * byte and lets I/O errors through to the caller.
 */
using System.Security.Cryptography;

namespace EvdaVo.HydraTION.Export;

/// <summary>
/// Odcisk strumienia audio (bez tagów) i odcisk całego pliku.
/// </summary>
public static class AudioStreamHash
{
    /// <summary>
    /// Ok with Hash set, or not Ok with ErrorCode set.
    /// </summary>
    public sealed record Result(bool Ok, string? Hash, string? ErrorCode);

    /// <summary>Hash of the audio stream alone, tags left out.</summary>
    public static Result Compute(string path)
    {
        long start, end;
        try
        {
            using (var file = TagLib.File.Create(path))
            {
                start = file.InvariantStartPosition;
                end = file.InvariantEndPosition;
            }
            // A format whose reader does not mark the untouched range cannot be fingerprinted.
            if (start < 0 || end <= start)
                return new Result(false, null, "format_not_supported");

            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (end > stream.Length)
                return new Result(false, null, "corrupt_file");
            stream.Position = start;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[81920];
            var left = end - start;
            while (left > 0)
            {
                var read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                if (read == 0)
                    return new Result(false, null, "corrupt_file");
                hash.AppendData(buffer, 0, read);
                left -= read;
            }
            return new Result(true, Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant(), null);
        }
        catch (TagLib.UnsupportedFormatException)
        {
            return new Result(false, null, "format_not_supported");
        }
        catch (TagLib.CorruptFileException)
        {
            return new Result(false, null, "corrupt_file");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new Result(false, null, "unreadable");
        }
    }

    /// <summary>Hash of every byte of the file, tags included.</summary>
    public static string FileHash(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}
