/*
 * Reads an ID3v2.3 or v2.4 tag straight from the file bytes and returns the text of every frame
 * with the given four-character id. Each frame's text is split on nulls into separate values. If
 * the file has no tag, or a read fails with an IOException, the result is an empty list.
 */
using System.Text;

namespace EvdaVo.HydraTION.Export;

/// <summary>
/// The raw text of ID3v2 text frames, every frame with the given id and every
/// null-separated value in it.
/// </summary>
internal static class RawId3
{
    public static IReadOnlyList<string> TextFrames(string path, string frameId)
    {
        List<string> values = [];
        try
        {
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var head = new byte[10];
            // The 10-byte header must start with "ID3", and byte 3 holds the major version. Only
            // versions 3 and 4 are parsed.
            if (file.Read(head, 0, 10) != 10 || head[0] != 'I' || head[1] != 'D' || head[2] != '3'
                || head[3] is < 3 or > 4)
                return values;
            // The tag size leaves out the 10-byte header.
            int size = SyncSafe(head, 6);
            var body = new byte[size];
            int filled = 0;
            // A truncated file leaves filled below size, and frames are then read only from the
            // bytes that arrived.
            while (filled < size)
            {
                int read = file.Read(body, filled, size - filled);
                if (read <= 0) break;
                filled += read;
            }
            // With flag bit 0x40 set, an extended header comes before the frames. Its size counts
            // itself in version 4 but leaves out its own 4-byte size field in version 3.
            int start = 0;
            if ((head[5] & 0x40) != 0 && filled >= 4)
                start = head[3] == 4
                    ? SyncSafe(body, 0)
                    : ((body[0] << 24) | (body[1] << 16) | (body[2] << 8) | body[3]) + 4;
            if (start < 0) return values;
            // A zero byte where a frame id should start marks padding, so the loop stops there.
            for (int pos = start; pos + 10 <= filled && body[pos] != 0;)
            {
                string id = Encoding.Latin1.GetString(body, pos, 4);
                // Version 4 frame sizes are synchsafe. Version 3 sizes are plain 32-bit
                // big-endian, which goes negative when the top bit is set and is then rejected
                // below.
                int frameSize = head[3] == 4
                    ? SyncSafe(body, pos + 4)
                    : (body[pos + 4] << 24) | (body[pos + 5] << 16) | (body[pos + 6] << 8) | body[pos + 7];
                int data = pos + 10;
                if (frameSize < 0 || data + frameSize > filled) break;
                if (id == frameId && frameSize >= 1)
                {
                    // The first data byte selects the text encoding, and the remaining frameSize -
                    // 1 bytes are the text.
                    string decoded = Decode(body[data], body.AsSpan(data + 1, frameSize - 1));
                    values.AddRange(decoded.Split('\0', StringSplitOptions.RemoveEmptyEntries));
                }
                pos = data + frameSize;
            }
        }
        catch (IOException)
        {
        }
        return values;
    }

    /// <summary>
    /// Uses 7 bits per byte, so the bytes 00 00 02 01 give 2*128 + 1 = 257.
    /// </summary>
    private static int SyncSafe(byte[] b, int o) => (b[o] << 21) | (b[o + 1] << 14) | (b[o + 2] << 7) | b[o + 3];

    private static string Decode(byte enc, ReadOnlySpan<byte> data) => enc switch
    {
        1 => DecodeUtf16(data),
        2 => Encoding.BigEndianUnicode.GetString(data),
        3 => Encoding.UTF8.GetString(data),
        _ => Encoding.Latin1.GetString(data),
    };

    /// <summary>
    /// Without a byte-order mark the text is read as little-endian.
    /// </summary>
    private static string DecodeUtf16(ReadOnlySpan<byte> data)
    {
        var parts = new List<string>();
        int start = 0;
        // Each null-separated value carries its own byte-order mark.
        for (int i = 0; i + 1 < data.Length; i += 2)
        {
            if (data[i] == 0 && data[i + 1] == 0)
            {
                parts.Add(DecodeUtf16Value(data[start..i]));
                start = i + 2;
            }
        }
        parts.Add(DecodeUtf16Value(data[start..]));
        return string.Join('\0', parts);
    }

    private static string DecodeUtf16Value(ReadOnlySpan<byte> data)
    {
        if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF)
            return Encoding.BigEndianUnicode.GetString(data[2..]);
        if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
            return Encoding.Unicode.GetString(data[2..]);
        return Encoding.Unicode.GetString(data);
    }
}
