/*
 * Track lengths as text. Format writes m:ss, or h:mm:ss from one hour up, dropping fractions of a
 * second; FormatMs does the same for milliseconds. TryParse reads the same forms back: two or
 * three colon-separated whole numbers, each read in base 60.
 */
using System.Globalization;

namespace EvdaVo.HydraTION.Services;

public static class DurationText
{
    public static string Format(TimeSpan duration)
    {
        var seconds = (long)Math.Max(0, Math.Floor(duration.TotalSeconds));
        var h = seconds / 3600;
        var m = seconds / 60 % 60;
        var s = seconds % 60;
        return h > 0
            ? string.Create(CultureInfo.InvariantCulture, $"{h}:{m:00}:{s:00}")
            : string.Create(CultureInfo.InvariantCulture, $"{m}:{s:00}");
    }

    public static string FormatMs(int milliseconds) => Format(TimeSpan.FromMilliseconds(milliseconds));

    public static bool TryParse(string? text, out TimeSpan duration)
    {
        duration = TimeSpan.Zero;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var parts = text.Trim().Split(':');
        if (parts.Length is < 2 or > 3) return false;
        long seconds = 0;
        foreach (var part in parts)
        {
            if (!long.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
                || seconds > int.MaxValue)
                return false;
            seconds = seconds * 60 + value;
        }
        duration = TimeSpan.FromSeconds(seconds);
        return true;
    }
}
