/*
 * Immutable settings records for export, the video downloader path and the analyzer, each with
 * defaults and helpers that pull stored string values back into their allowed sets. Modes and
 * choices are checked against static arrays by exact, case-sensitive comparison. NormalizedChoice
 * and Normalized return copies built with with-expressions, so callers must keep the returned
 * record.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvdaVo.HydraTION.Models
{
    // ----- Consent to use a shared tag collection, with the real Rekordbox and shared tag collection paths -----
    public sealed record SharedTagConsent(bool Granted, string? RekordboxRealPath, string? TribaseRealPath);

    // ----- Export settings (the what/how) -----
    public sealed record ExportSettings(
        string? CollectionDirectory = null,
        string KeyFormat = "classic",
        List<string>? Fields = null,                        // which tags to write
        List<string>? CommentParts = null,
        bool GenreIncludesStyles = true,
        string? ManagerBaseUrl = null,
        string? TribaseDirectoryOverride = null,
        string ExportFoldersChoice = ExportSettings.ChoiceNotAsked,
        string? SameFolderAcknowledged = null,
        SharedTagConsent? SharedFileTagConsent = null,
        string? ReimportMode = null)                        // "overwrite" | "safe"
    {
        public const string ReimportOverwrite = "overwrite";
        public const string ReimportSafe = "safe";
        /// <summary>
        /// Holds the same two values that IsValidReimportMode accepts.
        /// </summary>
        public static readonly string[] AllReimportModes = [ReimportOverwrite, ReimportSafe];

        // Which value is the effective re-import mode (null/unknown -> "overwrite").
        public static bool IsValidReimportMode(string? mode) => mode == ReimportOverwrite || mode == ReimportSafe;
        /// <summary>
        /// The null-forgiving operator is needed because the compiler cannot see that a valid mode
        /// is non-null; for example, ReimportMode "Safe" fails the case-sensitive check and yields
        /// "overwrite".
        /// </summary>
        public string EffectiveReimportMode => IsValidReimportMode(ReimportMode) ? ReimportMode! : ReimportOverwrite;
        public const string ChoiceNotAsked = "nie-pytano";
        public const string ChoiceAnswered = "odpowiedziano";
        public const string ChoiceAskLater = "zapytam-pozniej";

        /// <summary>
        /// NormalizedChoice tests membership here, and ChoiceNotAsked is both the constructor
        /// default and the fallback.
        /// </summary>
        public static readonly string[] AllChoices = [ChoiceNotAsked, ChoiceAnswered, ChoiceAskLater];
        /// <summary>
        /// Default() copies this into a fresh list, so editing an instance's Fields leaves the
        /// array untouched.
        /// </summary>
        public static readonly string[] AllFields =
            ["title", "artist", "album", "genre", "bpm", "key", "label", "year", "rating", "comment", "isrc"];
        public static readonly string[] AllCommentParts = ["kreacje", "setTime", "djingStyle", "strengthEnergy", "tags", "notes"];

        /// <summary>
        /// Returns this same instance when the choice is valid; any other value, including null,
        /// yields a copy reset to ChoiceNotAsked.
        /// </summary>
        public ExportSettings NormalizedChoice() =>
            AllChoices.Contains(ExportFoldersChoice) ? this : this with { ExportFoldersChoice = ChoiceNotAsked };

        /// <summary>
        /// Positional arguments fill only the first four parameters, so ReimportMode stays null and
        /// resolves to overwrite.
        /// </summary>
        public static ExportSettings Default() => new(null, "classic", AllFields.ToList(), AllCommentParts.ToList());
    }

    // ----- Cosine app state -----
    public sealed record CosineSettings(
        string? YtDlpPath = null);  // path to yt-dlp

    // ----- Analyzer state: which engine to use (auto, local, cloud, off) -----
    public sealed record AnalyzerSettings(
        string Mode = "auto",          // auto | local | cloud | off
        string? Cli = null,            // path to the analyzer executable
        string? CloudUrl = null)       // optional cloud base URL override
    {
        public static readonly string[] Modes = ["auto", "local", "cloud", "off"];
        public static AnalyzerSettings Default() => new();

        /// <summary>
        /// For example, Cli "  /bin/x " becomes "/bin/x", a whitespace-only CloudUrl becomes null,
        /// and Mode "gpu" becomes "auto".
        /// </summary>
        public AnalyzerSettings Normalized() => this with
        {
            Mode = Modes.Contains(Mode) ? Mode : "auto",
            Cli = string.IsNullOrWhiteSpace(Cli) ? null : Cli.Trim(),
            CloudUrl = string.IsNullOrWhiteSpace(CloudUrl) ? null : CloudUrl.Trim(),
        };
    }
}
