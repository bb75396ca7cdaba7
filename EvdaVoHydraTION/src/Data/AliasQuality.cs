namespace EvdaVo.HydraTION.Data
{
    /// <summary>
    /// The (format, quality) pairs an alias row may store: a quality is valid
    /// only when it is one of the threshold formats followed by one of the rules.
    /// </summary>
    public static class AliasQuality
    {
        /// <summary>The formats the bitrate rules apply to.</summary>
        public static readonly System.Collections.Generic.IReadOnlyList<string> ThresholdFormats =
            new[] { "mp3", "m4a", "aac", "wma" };

        /// <summary>The bitrate rules: above 191, above 255, and exactly 320.</summary>
        public static readonly System.Collections.Generic.IReadOnlyList<string> Rules =
            new[] { ">191", ">255", "=320" };

        /// <summary>True when <paramref name="format"/> is a threshold format and
        /// <paramref name="quality"/> is that format followed by one of the rules.</summary>
        public static bool IsValid(string format, string quality)
            => ThresholdFormats.Contains(format)
               && System.Linq.Enumerable.Any(Rules, r => quality == format + r);
    }
}
