/*
 * Request bodies of the settings and export-folder routes: shared-tag consent, pinning a kreacja,
 * the interface language, the re-import mode and the folder check. Each record carries only the
 * fields its handler reads.
 */
namespace EvdaVo.HydraTION.Dashboard;

/// <summary>Body for granting or withdrawing shared-tag consent (POST /api/export/shared-tag-consent).</summary>
internal sealed record SharedTagConsentBody(bool Granted);

/// <summary>Body for pinning a kreacja (PUT /api/settings/kreacje-pinned/{id}).</summary>
internal sealed record KreacjaPinnedBody(bool Pinned);

/// <summary>Body for the interface language (PUT /api/settings/language).</summary>
internal sealed record LanguageBody(string? Language);

/// <summary>Body for the export re-import mode (PUT /api/settings/export/reimport-mode).</summary>
internal sealed record ReimportModeBody(string? Mode);

/// <summary>Body for checking a folder (POST /api/export/validate-folder): <paramref name="Role"/>
/// is rekordbox or tribase, <paramref name="OtherPath"/> the folder of the other role.</summary>
internal sealed record ValidateFolderBody(string? Path, string? Role, bool ProbeWrite = false, string? OtherPath = null);
