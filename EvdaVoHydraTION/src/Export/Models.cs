/*
 * Records that hold each field's folder findings, split into errors and warnings, and the folder
 * state reported for the export settings.
 */
using System.Collections.Generic;

namespace EvdaVo.HydraTION.Export;

public sealed record FieldFindings(string Field, IReadOnlyList<FolderFinding> Findings);

public sealed record ExportSettingsCheck(IReadOnlyList<FieldFindings> Errors, IReadOnlyList<FieldFindings> Warnings);

public sealed record ExportFoldersInfo(string State, string RootHint, string? EffectiveTribaseFolder,
    bool SameFolderAcknowledged, bool SharedTagConsentValid);
