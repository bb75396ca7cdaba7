/*
 * Validates the collection folder and the companion tool's folder against each other and against
 * the companion's reported root hint. It also keeps the stored same-folder acknowledgement and
 * tagging consent in step with where both folders really resolve. The methods get the companion's
 * folder state from the injected reader and build a fresh validator, whose other folder is the
 * counterpart of the folder being checked. Acknowledgement and consent are tied to the resolved
 * real paths of both folders. If either folder moves, InfoAsync reports them as invalid and
 * ReconcileConsentsAsync drops them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Paths;

namespace EvdaVo.HydraTION.Export;

public sealed class ExportFoldersService
{
    /// <summary>
    /// Settings are read and written only through these delegates, and the service keeps no copy
    /// between calls.
    /// </summary>
    private readonly Func<AppSettings> _load;
    private readonly Action<AppSettings> _save;
    /// <summary>
    /// Given the manager base URL, which may be null, this yields the companion's state. Its
    /// RootHint is the default companion folder.
    /// </summary>
    private readonly Func<string?, CancellationToken, Task<TribaseFolderState>> _readTribase;
    private readonly string _sessionRoot;
    private readonly string _homeDirectory;
    private readonly IReadOnlyList<string> _systemFolders;
    /// <summary>
    /// Serializes the save calls made by this instance.
    /// </summary>
    private readonly object _gate = new();

    public ExportFoldersService(Func<AppSettings> load, Action<AppSettings> save,
        Func<string?, CancellationToken, Task<TribaseFolderState>> readTribase,
        string sessionRoot, string homeDirectory, IReadOnlyList<string> systemFolders)
    {
        _load = load;
        _save = save;
        _readTribase = readTribase;
        _sessionRoot = sessionRoot;
        _homeDirectory = homeDirectory;
        _systemFolders = systemFolders;
    }

    /// <summary>
    /// The validator compares the checked folder with otherFolder. It also gets the session root,
    /// the home directory, the system folders and the data directories that SystemFolderList lists
    /// for home.
    /// </summary>
    private FolderValidator ValidatorFor(string? otherFolder, string? rootHint) =>
        new(new FolderValidationContext(_sessionRoot, _homeDirectory, _systemFolders,
            SystemFolderList.RekordboxDataDirectories(_homeDirectory), otherFolder, rootHint, false));

    /// <summary>
    /// Maps null, empty and whitespace-only input to null and trims anything else, so "  /music "
    /// becomes "/music".
    /// </summary>
    private static string? Blank(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    /// <summary>
    /// A non-blank override wins; otherwise the companion's root hint is used, and that hint may
    /// itself be null.
    /// </summary>
    private static string? EffectiveTribase(ExportSettings export, TribaseFolderState state) =>
        Blank(export.TribaseDirectoryOverride) ?? state.RootHint;

    /// <summary>
    /// Returns null for blank or relative paths, so a relative setting never forms a pair key.
    /// Otherwise it uses RealPath.Resolve, and the absolute form when that returns null.
    /// </summary>
    private static string? Real(string? path)
    {
        var value = Blank(path);
        if (value == null || !Path.IsPathFullyQualified(value)) return null;
        bool linked;
        return RealPath.Resolve(value, out linked) ?? Path.GetFullPath(value);
    }

    public async Task<FolderValidation> ValidateAsync(string? path, FolderRole role, bool probeWrite,
        string? otherPath, CancellationToken ct)
    {
        var export = _load().Export ?? ExportSettings.Default();
        var tribase = await _readTribase(export.ManagerBaseUrl, ct);
        // An explicit otherPath wins even when it trims to null. Otherwise a collection folder is
        // compared with the effective companion folder, and any other role with the stored
        // collection folder.
        var other = otherPath != null ? Blank(otherPath)
            : role == FolderRole.Rekordbox ? EffectiveTribase(export, tribase) : Blank(export.CollectionDirectory);
        return ValidatorFor(other, tribase.RootHint).Validate(path, role, probeWrite);
    }

    public async Task<ExportFoldersInfo> InfoAsync(CancellationToken ct)
    {
        var export = _load().Export ?? ExportSettings.Default();
        var tribase = await _readTribase(export.ManagerBaseUrl, ct);
        // The acknowledgement counts only while it equals the key built from the current real
        // paths, so moving either folder voids it without rewriting settings.
        var key = ExportFolderPair.Key(Real(export.CollectionDirectory), Real(EffectiveTribase(export, tribase)));
        return new ExportFoldersInfo(tribase.State, tribase.RootHint, EffectiveTribase(export, tribase),
            key != null && export.SameFolderAcknowledged == key,
            ConsentValid(export.SharedFileTagConsent, Real(export.CollectionDirectory),
                Real(EffectiveTribase(export, tribase))));
    }

    /// <summary>
    /// Requires a granted consent whose two recorded real paths equal the current ones ordinally; a
    /// missing real path on either side voids it.
    /// </summary>
    private static bool ConsentValid(SharedTagConsent? consent, string? rekordboxReal, string? tribaseReal) =>
        consent is { Granted: true } && rekordboxReal != null && tribaseReal != null
        && consent.RekordboxRealPath == rekordboxReal && consent.TribaseRealPath == tribaseReal;

    public async Task<ExportSettingsCheck> CheckChangeAsync(ExportSettings stored, ExportSettings incoming,
        CancellationToken ct)
    {
        // Uses the incoming base URL, so the root hint matches the settings about to be saved
        // rather than the stored ones.
        var tribase = await _readTribase(Blank(incoming.ManagerBaseUrl), ct);
        var collection = Blank(incoming.CollectionDirectory);
        var otherTribase = Blank(incoming.TribaseDirectoryOverride);
        var errors = new List<FieldFindings>();
        var warnings = new List<FieldFindings>();
        void Check(string field, string? value, string? storedValue, FolderRole role, string? other)
        {
            // Unchanged fields are skipped: a blank value, or one ordinally equal to the trimmed
            // stored value, gives no findings, so clearing a field is never reported.
            if (value == null || string.Equals(value, Blank(storedValue), StringComparison.Ordinal)) return;
            var findings = ValidatorFor(other, tribase.RootHint).Validate(value, role, false).Findings;
            // Findings of any other severity are dropped, and a field appears in a list only when
            // it has findings of that kind.
            var hard = findings.Where(f => f.Severity == "error").ToList();
            if (hard is { Count: > 0 }) errors.Add(new FieldFindings(field, hard));
            var soft = findings.Where(f => f.Severity == "warning").ToList();
            if (soft is { Count: > 0 }) warnings.Add(new FieldFindings(field, soft));
        }
        // The collection folder is checked against the incoming override, or against the root hint
        // when there is none. The override is checked against the incoming collection folder.
        Check("collectionDirectory", collection, stored.CollectionDirectory, FolderRole.Rekordbox, otherTribase ?? tribase.RootHint);
        Check("tribaseDirectoryOverride", otherTribase, stored.TribaseDirectoryOverride, FolderRole.Tribase, collection);
        return new ExportSettingsCheck(errors, warnings);
    }

    public async Task<ExportSettings> ReconcileConsentsAsync(ExportSettings stored, ExportSettings incoming, CancellationToken ct)
    {
        // Acknowledgement and consent always come from the stored settings, so incoming values for
        // them are ignored; the other fields take the incoming values, trimmed.
        var merged = incoming with
        {
            CollectionDirectory = Blank(incoming.CollectionDirectory),
            TribaseDirectoryOverride = Blank(incoming.TribaseDirectoryOverride),
            ManagerBaseUrl = Blank(incoming.ManagerBaseUrl),
            SameFolderAcknowledged = stored.SameFolderAcknowledged,
            SharedFileTagConsent = stored.SharedFileTagConsent
        };
        var settings = merged.NormalizedChoice();
        // With neither one to re-check, the companion state is never read.
        if (settings.SameFolderAcknowledged == null && settings.SharedFileTagConsent == null) return settings;
        var tribase = await _readTribase(settings.ManagerBaseUrl, ct);
        var rekordboxReal = Real(settings.CollectionDirectory);
        var tribaseReal = Real(EffectiveTribase(settings, tribase));
        // For example, if the collection folder is pointed somewhere else, its real path changes.
        // The key no longer matches, so both the acknowledgement and the consent are cleared.
        var key = ExportFolderPair.Key(rekordboxReal, tribaseReal);
        return settings with
        {
            SameFolderAcknowledged = key != null && settings.SameFolderAcknowledged == key ? key : null,
            SharedFileTagConsent = ConsentValid(settings.SharedFileTagConsent, rekordboxReal, tribaseReal)
                ? settings.SharedFileTagConsent : null
        };
    }

    /// <summary>
    /// Succeeds only when the collection folder has no errors and is reported as the same as the
    /// effective companion folder; it then stores the current pair key.
    /// </summary>
    public async Task<(bool, string)> AcknowledgeSameFolderAsync(CancellationToken ct)
    {
        var settings = _load();
        var export = settings.Export ?? ExportSettings.Default();
        var tribase = await _readTribase(export.ManagerBaseUrl, ct);
        var otherFolder = EffectiveTribase(export, tribase);
        var rek = ValidatorFor(otherFolder, tribase.RootHint)
            .Validate(export.CollectionDirectory, FolderRole.Rekordbox, false);
        if (rek.HasError) return (false, "folder_has_errors");
        if (!rek.Has("same_as_other_folder")) return (false, "folders_differ");
        var key = ExportFolderPair.Key(Real(export.CollectionDirectory), Real(otherFolder))!;
        lock (_gate)
            _save(settings with { Export = export with { SameFolderAcknowledged = key } });
        return (true, "ok");
    }

    public async Task<(bool, string)> SetSharedTagConsentAsync(bool granted, CancellationToken ct)
    {
        var settings = _load();
        var export = settings.Export ?? ExportSettings.Default();
        // Revoking needs no checks and always succeeds.
        if (!granted)
        {
            lock (_gate)
                _save(settings with { Export = export with { SharedFileTagConsent = null } });
            return (true, "ok");
        }
        var tribase = await _readTribase(export.ManagerBaseUrl, ct);
        var otherFolder = EffectiveTribase(export, tribase);
        var rek = ValidatorFor(otherFolder, tribase.RootHint)
            .Validate(export.CollectionDirectory, FolderRole.Rekordbox, false);
        if (rek.HasError) return (false, "folder_has_errors");
        if (!rek.Has("same_as_other_folder")) return (false, "folders_differ");
        // Records the real paths at grant time, so ConsentValid rejects the consent once either
        // folder resolves elsewhere.
        lock (_gate)
            _save(settings with
            {
                Export = export with
                {
                    SharedFileTagConsent = new SharedTagConsent(true,
                        Real(export.CollectionDirectory), Real(otherFolder))
                }
            });
        return (true, "ok");
    }
}
