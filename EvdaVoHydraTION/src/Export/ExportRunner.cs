/*
 * Exports one downloaded track into a target folder and records each step as an export row in the
 * local database. RunAsync holds the per-runner exclusion for the whole run. RunExclusiveAsync
 * checks the source and builds the artist–title destination, then takes a static gate per track
 * and folder. Under that gate, GuardAsync cancels rows whose copy has vanished, the main leg runs
 * under a static gate per destination, and the alias legs run the same way. RunLockedAsync either
 * returns a decision, re-tags an existing row through Retag, or copies or hard-links into a temp,
 * verifies it, tags it and moves it into place. The process-wide gate dictionaries are static and
 * shared by every runner instance, while Exclusion belongs to each instance.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Export;

/// <summary>
/// Eksport do Rekordboksa: kopia (nigdy move) ze sprawdzeniem sumy przed i
/// po, tagi, jeden plik artysta/tytuł per docelowy folder, kroki zapisane
/// w bazie, jeden eksport naraz.
/// </summary>
public sealed partial class ExportRunner(Func<DownloaderDbContext> newDb)
{
    /// <summary>
    /// Temp files are named this marker plus the 32-digit export id plus ".tmp" plus the source
    /// extension, for example ".hydration-export-&lt;id&gt;.tmp.mp3". DeleteTemp refuses any name
    /// that does not match this pattern.
    /// </summary>
    private const string TempMarker = ".hydration-export-";
    /// <summary>
    /// Role of a final file that is its own byte copy. Retag swaps it for FinalLink, or back,
    /// depending on how the new temp was produced.
    /// </summary>
    private const string FinalCopy = "final";
    /// <summary>
    /// Role of a final file that is a hard link to the main copy. IsLinked looks for this role, and
    /// RunAliasesAsync uses it to count only real copies in AliasCopied.
    /// </summary>
    private const string FinalLink = "final_link";

    /// <summary>
    /// RunAsync holds this for the whole run, so one runner instance does one export at a time. The
    /// static gates below also serialise across runner instances.
    /// </summary>
    public ExportExclusion Exclusion { get; } = new();

    /// <summary>Test hook for deterministic crash checkpoints.</summary>
    internal Action<string>? Checkpoint { get; set; }

    /// <summary>How an alias leg hard-links the main copy; replaceable for tests.</summary>
    internal Func<string, string, bool> HardLink { get; set; } = StyleEntries.TryHardLink;

    /// <summary>True when the record's final file is a hard link rather than its own copy.</summary>
    private static bool IsLinked(ExportRecord r) =>
        ParseFiles(r.CreatedFiles).Any(f => f.Role == FinalLink);

    /// <summary>
    /// Per destination path. One writer per destination keeps the file and
    /// the database rows that name it consistent.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new();

    /// <summary>
    /// Per track and target folder, held across the whole run.
    /// </summary>
    /// <remarks>
    /// All of a track's work, the main leg and its alias legs, must run
    /// inside one hold, so two runs never work one track at once.
    /// </remarks>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> TrackGates = new();

    public async Task<ExportOutcome> RunAsync(
        ExportItem item, ExportRequest req, CancellationToken ct = default)
    {
        // The lease is disposed only when the method returns, so ForgetOlderCopy also runs under
        // the exclusion.
        using var running = await Exclusion.ExportAsync(ct);
        var outcome = await RunExclusiveAsync(item, req, ct);

        // Only a copy really made clears the older-copy flag on its source;
        // any other outcome leaves the flag standing.
        if (outcome.Ok)
        {
            // The flag is cleared only when the new copy's audio stream matches the source. Other
            // outcomes such as failed or needs_decision never reach this call.
            ForgetOlderCopy(item.SourcePath, outcome.Destination);
        }

        return outcome;
    }

    /// <summary>
    /// Clears the source's older-copy flag when the copy just made carries
    /// exactly the source's audio stream.
    /// </summary>
    private static void ForgetOlderCopy(string sourcePath, string? copyPath)
    {
        // A source with no directory part, or an outcome without a destination, leaves the sidecar
        // state untouched.
        var directory = Path.GetDirectoryName(sourcePath);
        if (directory is null || copyPath is null)
        {
            return;
        }

        // The sidecar state file sits next to the source and is named from StatePrefix.BaseNameOf
        // of the source path.
        var stateFile = TrackMetadata.SidecarPath(
            directory, StatePrefix.BaseNameOf(sourcePath));
        var state = TrackMetadata.Read(stateFile);
        // A missing state file, or one whose ExportCopyOlder is null or false, needs no work.
        if (state is not { ExportCopyOlder: true })
        {
            return;
        }

        try
        {
            // Only the audio-stream hashes are compared, so a copy whose tags differ from the
            // source still counts as carrying the same audio. If the source hash fails, the flag
            // stays as it is.
            var source = AudioStreamHash.Compute(sourcePath);
            if (source.Ok && File.Exists(copyPath)
                && AudioStreamHash.Compute(copyPath).Hash == source.Hash)
            {
                // Setting the flag to null, rather than false, removes it from the record written
                // back.
                state = state with
                {
                    ExportCopyOlder = null,
                };
                state.Write(stateFile);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Indeterminate read: the flag stands, which only ever means asking.
        }
    }

    /// <summary>
    /// The single-track export behind <see cref="RunAsync"/>, under the
    /// exclusion that method holds (krok 7.3).
    /// </summary>
    private async Task<ExportOutcome> RunExclusiveAsync(
        ExportItem item, ExportRequest req, CancellationToken ct)
    {
        // The checks that follow run in order and the first failure wins. None of them creates a
        // database row, so every one returns with no export id and no destination.
        if (!File.Exists(item.SourcePath))
        {
            return new ExportOutcome("missing_file", null, null, null, null, null, null, null, null, null);
        }

        // Eksportowalne jest wyłącznie to, co przechodzi przegląd sesji
        // (krok 6.6). Decyzja zapada raz, na samym wejściu.
        if (!new SessionReview(newDb).IsExportable(item.SourcePath))
        {
            return new ExportOutcome(
                "not_exportable_prefix", null, null, null, null, null, null, null, null, null);
        }

        // The source's audio-stream hash is computed once here. It is then passed to the guard,
        // the main leg and every alias leg as the baseline that later copies must match.
        var sourceStream = AudioStreamHash.Compute(item.SourcePath);
        if (!sourceStream.Ok)
        {
            // An unsupported format gets its own outcome code. Any other hash error becomes the
            // detail of a plain failed outcome.
            return sourceStream.ErrorCode == "format_not_supported"
                ? new ExportOutcome(
                    "format_not_supported", null, null, null,
                    null, null, null, null, null, null)
                : new ExportOutcome(
                    "failed", sourceStream.ErrorCode, null, null,
                    null, null, null, null, null, null);
        }

        // The destination name is TrackBaseName(artist, title) plus the source's extension. A FLAC
        // source therefore gives a .flac destination, and alias legs later filter their rows by
        // this extension.
        var destination = Path.Combine(
            req.TargetDirectory,
            DownloaderPaths.TrackBaseName(item.Artist, item.Title) + Path.GetExtension(item.SourcePath));

        // Checked before any gate is taken or row written, so a missing folder costs nothing.
        if (!Directory.Exists(req.TargetDirectory))
        {
            return new ExportOutcome(
                "failed", "target_directory_missing", null, null,
                null, null, null, null, null, null);
        }

        // This normalised form is both the key into Gates and the LocationNorm stored on the row.
        var locationNorm = ExportLocation.Normalize(destination);

        // Źródło leżące w tym samym folderze co cel byłoby samo swoim celem.
        if (ExportLocation.Normalize(
                Path.GetDirectoryName(Path.GetFullPath(item.SourcePath)) ?? "")
            == ExportLocation.Normalize(req.TargetDirectory))
        {
            // Same-folder detection compares normalised directory paths. For example, source
            // X/a.mp3 with target directory X is refused.
            return new ExportOutcome(
                "failed", "source_in_export_folder", null, null,
                null, null, null, null, null, null);
        }

        // Krok 7.2.1: jedna ścieżka naraz na pojedynczy utwór w danym folderze.
        var gateKey = ExportTrackGuard.TrackKey(item.SpotifyTrackId, item.Artist, item.Title)
            + "\n" + ExportLocation.Normalize(req.TargetDirectory);
        // WaitAsync comes before the try block, so a wait cancelled by ct throws without reaching
        // the Release in the finally.
        var trackGate = TrackGates.GetOrAdd(gateKey, _ => new SemaphoreSlim(1, 1));
        await trackGate.WaitAsync(ct);
        try
        {
            ExportOutcome main;
            try
            {
                // The guard runs under the track gate but before the destination gate, so its
                // cancellations and verdict cannot race another run of this track in this folder.
                var blocked = await GuardAsync(item, req, destination, sourceStream.Hash, ct);
                if (blocked is not null)
                {
                    return blocked;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Nieczytelny stan zatrzymuje tylko ten utwór.
                return new ExportOutcome(
                    "failed", "exception:" + ex.GetType().Name, null, null,
                    null, null, null, null, null, null);
            }

            // The track gate is always taken before the destination gate, here and in
            // RunAliasesAsync, so both legs acquire locks in the same order.
            var gate = Gates.GetOrAdd(locationNorm, _ => new SemaphoreSlim(1, 1));
            await gate.WaitAsync(ct);
            try
            {
                // The main leg runs with the main view of the metadata and Slot.Main, which has
                // alias id 0, an empty style key and nothing to link from.
                main = await RunLockedAsync(
                    item with { Meta = StyleEntries.MainView(item.Meta) }, req,
                    destination, locationNorm, sourceStream.Hash, Slot.Main, ct);
            }
            finally
            {
                gate.Release();
            }

            // Alias legs run only after a successful main leg with personal tags on and a recorded
            // row. Their hard links and hashes depend on that row.
            if (!main.Ok || !req.PersonalTags || main.ExportId is null)
            {
                return main;
            }

            // The track gate is still held here, so the main leg and all alias legs form one
            // uninterrupted hold.
            return await RunAliasesAsync(item, req, destination, sourceStream.Hash, main, ct);
        }
        finally
        {
            trackGate.Release();
        }
    }

    // --- krok 7.2.1: guard ----------------------------------------------------

    /// <summary>
    /// Judges the planned export against this track's existing rows in the
    /// target folder, under a serializable transaction. Rows whose copy is
    /// gone are cancelled. Returns the blocking outcome, or null to go on.
    /// </summary>
    private async Task<ExportOutcome?> GuardAsync(
        ExportItem item, ExportRequest req, string destination, string sourceAudioHash, CancellationToken ct)
    {
        // Temps of rows cancelled here are deleted only after the commit.
        var staleTemps = new List<string>();
        // Declared outside the using block so the verdict survives disposal of the context and
        // transaction and can be returned after the temps are deleted.
        ExportOutcome? blocked;
        using (var db = newDb())
        using (var tx = db.Database.BeginTransaction(System.Data.IsolationLevel.Serializable))
        {
            // When the track has no row yet, there is nothing to judge. The early return disposes
            // the transaction without committing, which rolls it back.
            var trackId = await ExportTrackGuard.FindTrackIdAsync(
                db, item.SpotifyTrackId, item.Artist, item.Title, ct);
            if (trackId is null)
            {
                return null;
            }

            // The planned export mirrors what the run will do: the same destination and audio
            // hash, aliases only when personal tags are on, and the main-view snapshot with the
            // artist and title fallback.
            var planned = new ExportTrackGuard.Planned(destination, sourceAudioHash,
                req.PersonalTags ? StyleEntries.Aliases(item.Meta) : [],
                ExportSnapshot.Compute(
                    StyleEntries.MainView(item.Meta).WithIdentityFallback(
                        item.Artist, item.Title),
                    req));
            // The verdict carries both the rows to cancel (Gone) and an optional blocking outcome
            // (Blocked). The cancellations are saved even when the run is blocked.
            var verdict = ExportTrackGuard.Evaluate(
                ExportTrackGuard.Rows(db.ExportRecords, trackId.Value,
                    ExportLocation.Normalize(req.TargetDirectory)),
                planned, item, req);
            // A row whose own copy is gone is history.
            foreach (var r in verdict.Gone)
            {
                Cancel(r, "copy_missing", staleTemps);
            }
            // Saving and committing happen even when nothing was cancelled, which simply ends the
            // serializable transaction.
            db.SaveChanges();
            tx.Commit();
            blocked = verdict.Blocked;
        }

        // Temps are deleted only once the cancellation is durable. If the commit throws, the rows
        // still list their temps for a later run.
        foreach (var temp in staleTemps)
        {
            DeleteTemp(temp);
        }
        return blocked;
    }

    /// <summary>
    /// Runs every alias profile of the track as its own leg next to the main
    /// copy, which a leg hard-links to when it can, then retires the rows of
    /// styles that are gone.
    /// </summary>
    private async Task<ExportOutcome> RunAliasesAsync(
        ExportItem item, ExportRequest req,
        string mainDestination, string sourceAudioHash,
        ExportOutcome main, CancellationToken ct)
    {
        // Each alias carries an AliasId, a StyleKey and a Profile whose Style names the path and
        // the entry style.
        var aliases = StyleEntries.Aliases(item.Meta);
        var folderNorm = ExportLocation.Normalize(req.TargetDirectory);

        // One trunk's file serves every leg (krok 7's hard link): the track's
        // TrackId and the finished file's hash are fixed before any leg runs.
        long trackId;
        string mainHash;
        List<ExportRecord> existing;
        // A short-lived context reads the main row just written, so the track id, the finished
        // file hash and the existing alias rows are fixed before any leg changes them.
        using (var db = newDb())
        {
            var mainRecord = db.ExportRecords.Find(main.ExportId)
                ?? throw new InvalidOperationException("brak wiersza eksportu " + main.ExportId);
            trackId = mainRecord.TrackId;
            mainHash = mainRecord.TargetHash!;
            // This in-memory list is read once. Repin updates both the database and the matching
            // item in this list, so later iterations see the new key.
            existing = AliasRows(db, trackId, folderNorm);
        }

        ExportOutcome? problem = null;
        int ready = 0, copied = 0;
        var changed = false;
        foreach (var a in aliases)
        {
            // Only rows carrying the extension of the main copy.
            var row = existing.Where(r => string.Equals(
                Path.GetExtension(r.Location), Path.GetExtension(mainDestination),
                StringComparison.OrdinalIgnoreCase)).ToList();
            // A row already keyed to this alias wins. Otherwise a row still under the profile's
            // old name-only key is re-keyed and reused, and otherwise the alias gets a new path.
            var own  = row.FirstOrDefault(r => r.StyleKey == a.StyleKey)
                    ?? Repin(row, a, aliases);
            // Reusing the row's own location makes repeated runs hit the same alias file instead
            // of numbering a fresh one.
            var destination = own?.Location
                       ?? FreeAliasPath(trackId, a, mainDestination);
            var locationNorm = ExportLocation.Normalize(destination);

            // Each alias leg serialises on its own destination, as the main
            // leg does.
            var slot = new Slot(a.AliasId, a.StyleKey,
                a.Profile.Style.Trim(),
                mainDestination, mainHash);
            // The slot carries the main destination and its hash, so RunLockedAsync can try a hard
            // link and verify its bytes against the main copy.
            var gate = Gates.GetOrAdd(locationNorm, _ => new SemaphoreSlim(1, 1));
            await gate.WaitAsync(ct);
            ExportOutcome leg;
            try
            {
                // Each leg renders the metadata through its own profile view, while the audio
                // baseline stays the source's audio hash.
                leg = await RunLockedAsync(
                    item with { Meta = StyleEntries.View(item.Meta, a.Profile) }, req,
                    destination, locationNorm, sourceAudioHash, slot, ct);
            }
            finally
            {
                gate.Release();
            }

            // A failing leg does not stop the others. Only the first failure is kept, to be
            // reported once all legs have run.
            if (!leg.Ok)
            {
                problem ??= leg;
                continue;
            }

            // ready counts successful legs, whether new, adopted or re-tagged. changed becomes
            // true when any leg produced a new ready_for_import code.
            ready++;
            changed |= leg.Code == "ready_for_import";
            // A separate context re-reads the leg's row to see whether its final file is a link.
            // For example, three legs with two links give ready 3 and copied 1.
            using (var rdb = newDb())
            {
                var r0 = rdb.ExportRecords.Find(leg.ExportId);
                if (r0 is not null && !IsLinked(r0))
                {
                    copied++;
                }
            }
        }

        // Orphans are closed even when a leg failed, using the full set of current style keys.
        var orphans = CloseOrphans(trackId, folderNorm,
            aliases.Select(a => a.StyleKey).ToHashSet(StringComparer.Ordinal), item);

        if (problem is not null)
        {
            // A failure keeps its own code and detail but also reports the main copy's destination
            // and the alias counts, so the caller sees how far the run got.
            return problem with
            {
                MainDestination = main.Destination,
                AliasEntries = ready,
                AliasCopied = copied,
                Orphans = orphans
            };
        }

        // When nothing changed and no orphan was closed, the main leg's code, for example
        // already_exported, stands unchanged.
        return main with
        {
            Code = changed || orphans.Count > 0 ? "ready_for_import" : main.Code,
            AliasEntries = ready,
            AliasCopied = copied,
            Orphans = orphans
        };
    }

    /// <summary>
    /// A row still keyed by the profile's name-only key, which no current
    /// alias uses, is re-keyed to this alias and reused; null when there is
    /// none.
    /// </summary>
    private ExportRecord? Repin(List<ExportRecord> existing, StyleEntries.Alias a,
        IReadOnlyList<StyleEntries.Alias> aliases)
    {
        // Repin skips three cases: the name-only key equals the current key, another current alias
        // owns that key, or no row carries it. The assignment to ghost happens only when the first
        // two tests are false.
        var old = StyleEntries.NameOnlyKey(a.Profile);
        ExportRecord? ghost;
        if (old == a.StyleKey || aliases.Any(x => x.StyleKey == old)
            || (ghost = existing.FirstOrDefault(r => r.StyleKey == old)) is null)
        {
            return null;
        }

        using (var db = newDb())
        {
            // The row is re-read in its own context so the re-key is saved at once, outside any
            // leg's transaction.
            var r = db.ExportRecords.Find(ghost.ExportId)!;
            r.StyleKey = a.StyleKey;
            r.AliasStyleId = a.AliasId;
            r.UpdatedAt = DateTimeOffset.UtcNow;
            db.SaveChanges();
            ghost.StyleKey = a.StyleKey;
            ghost.AliasStyleId = a.AliasId;
        }
        return ghost;
    }

    /// <summary>
    /// The first alias path, by the style's numbering, that no other active
    /// row of this track holds. A replaced row keeps its path reserved for as
    /// long as its file exists.
    /// </summary>
    private string FreeAliasPath(long trackId, StyleEntries.Alias a, string mainDestination)
    {
        using var db = newDb();
        // The database filter runs first. File.Exists can only run in memory after ToList, which
        // is why the second filter comes after it. Rows of the same alias id are excluded, so an
        // alias never blocks its own earlier paths.
        var taken = db.ExportRecords.AsNoTracking()
            .Where(r => r.TrackId == trackId && r.Target == "rekordbox"
                     && r.AliasStyleId != a.AliasId).ToList()
            .Where(r => ExportState.Active.Contains(r.State)
                        || (r.State == "replaced" && File.Exists(r.Location)))
            .Select(r => r.LocationNorm).ToHashSet(StringComparer.Ordinal);
        // Numbering starts at 1 and counts up until a free path appears. For example, if paths 1
        // and 2 are held, the alias gets number 3.
        int n = 1;
        string destination;
        do
        {
            destination = StyleEntries.AliasPath(mainDestination, a.Profile.Style, n++);
        }
        while (taken.Contains(ExportLocation.Normalize(destination)));

        return destination;
    }

    /// <summary>
    /// Marks this track's ready-for-import alias rows in the folder whose
    /// style is no longer kept as replaced -- only rows of this session,
    /// unless taking over -- and returns their paths.
    /// </summary>
    private List<string> CloseOrphans(long trackId, string folderNorm,
        HashSet<string> keep, ExportItem item)
    {
        // Only ready_for_import rows whose style key is not in keep are closed. Rows of another
        // session are spared unless the run takes over, has no session, or the row has no owner.
        using var db = newDb();
        var rows = AliasRows(db, trackId, folderNorm)
            .Where(r => r.State == "ready_for_import"
                        && !keep.Contains(r.StyleKey))
            .Where(r => item.TakeOver || item.Session is null
                        || r.SourceSession is null || r.SourceSession == item.Session)
            .ToList();
        foreach (var r in rows)
        {
            // The file itself is not deleted. As long as it exists, FreeAliasPath keeps its path
            // reserved.
            r.State = "replaced";
            r.Decision = "style_removed";
            r.UpdatedAt = DateTimeOffset.UtcNow;
        }

        db.SaveChanges();

        // The returned paths are what the caller reports as orphans.
        return [.. rows.Select(r => r.Location)];
    }

    // --- heals ---------------------------------------------------------------

    /// <summary>
    /// True when the file carries a non-blank title and at least one
    /// non-blank performer. An unreadable file reads as false.
    /// </summary>
    internal static bool HasIdentityTags(string path)
    {
        try
        {
            // Disposing the TagLib file releases its handle before the temp is hashed or moved.
            using var tf = TagLib.File.Create(path);
            return !string.IsNullOrWhiteSpace(tf.Tag.Title)
                   && tf.Tag.Performers.Any(p => !string.IsNullOrWhiteSpace(p));
        }
        catch (Exception ex) when (ex is TagLib.CorruptFileException
                                       or TagLib.UnsupportedFormatException
                                       or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Personal tags are off when the tribase folder is the collection folder
    /// itself, unless a shared-tag consent stands. A blank tribase folder
    /// matches nothing.
    /// </summary>
    public static bool PersonalTagsAllowed(ExportFoldersInfo folders, string collectionDirectory)
    {
        // For example, with tribase folder "D:\Music" and collection folder "d:\music\", the two
        // normalise to the same value, so consent decides. Any other pair, or a blank tribase
        // folder, allows personal tags.
        if (!string.IsNullOrEmpty(folders.EffectiveTribaseFolder)
            && ExportLocation.Normalize(folders.EffectiveTribaseFolder)
                == ExportLocation.Normalize(collectionDirectory))
        {
            return folders.SharedTagConsentValid;
        }
        return true;
    }

    // --- run -----------------------------------------------------------------

    /// <param name="slot">Identifies the alias row being run (default: main);
    /// an alias row must recognise its own copies as its own.</param>
    private async Task<ExportOutcome> RunLockedAsync(
        ExportItem item, ExportRequest req, string destination, string locationNorm, string sourceAudioHash, Slot slot, CancellationToken ct)
    {
        string targetHash;
        var extension = Path.GetExtension(item.SourcePath);
        // The same id names the row and its temp file, which links a leftover temp back to the row
        // that created it.
        var exportId = Guid.NewGuid().ToString("N");
        // The temp is created in the target folder itself, so the final File.Move is a rename
        // within one folder.
        var temp = Path.Combine(req.TargetDirectory, $"{TempMarker}{exportId}.tmp{extension}");

        // Suma źródła czytana przed oknem bazy: w oknie zostaje sam zapis.
        string sourceHash;
        try
        {
            // This is the whole-file hash, which the copy must match byte for byte. The
            // audio-stream hash passed in is the separate baseline that survives tagging.
            sourceHash = AudioStreamHash.FileHash(item.SourcePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new ExportOutcome("failed", "source_unreadable", null, null,
                null, null, null, null, null, null);
        }

        try
        {
            using var db = newDb();
            // The track is resolved, or created, before the serializable transaction opens.
            var track = await ResolveTrackAsync(db, item, ct);
            var created = new List<string>();
            // The snapshot is computed from the same fallback metadata the tag writer will use,
            // plus the slot's entry style. Alias rows are therefore judged against their own
            // style.
            var meta = item.Meta.WithIdentityFallback(item.Artist, item.Title);
            var snapshot = ExportSnapshot.Compute(meta, req, slot.EntryStyle);

            // Strefa A (krok 7.2.1): odczyt, decyzja i zapis są JEDNĄ
            // transakcją szeregowalną.
            ExportOutcome? decision;
            string? headToRetag;
            bool claimOwner;
            using (var tx = db.Database.BeginTransaction(System.Data.IsolationLevel.Serializable))
            {
                // Decide can return a finished outcome, or name an existing row to re-tag, and it
                // fills created with temp paths of rows it resolved. When both outputs are null, a
                // new planned row is inserted.
                decision = Decide(db, track.Id, slot, locationNorm, destination, created,
                    snapshot,
                    item, req, out headToRetag, out claimOwner);

                if (decision is null && headToRetag is null)
                {
                    // The planned row lists its temp and planned destination before anything
                    // touches disk. A crash from here on leaves a row naming every file the run
                    // might have created.
                    db.ExportRecords.Add(new ExportRecord
                    {
                        ExportId = exportId, TrackId = track.Id, Target = "rekordbox",
                        Location = destination, LocationNorm = locationNorm, SourceHash = sourceHash,
                        SourceAudioHash = sourceAudioHash, State = "planned", TagRuleVersion = "6",
                        SourceSession = item.Session,
                        AliasStyleId = slot.AliasId, StyleKey = slot.StyleKey,
                        CreatedFiles = JsonSerializer.Serialize(new CreatedFile[]
                        {
                            new(temp, "temp"),
                            new(destination, "planned")
                        }),
                        CreatedAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow
                    });
                }

                // The commit also persists whatever Decide changed, even when it returned a
                // decision.
                db.SaveChanges();
                tx.Commit();
            }

            // Temp work files of rows the decision resolved go only after
            // the commit.
            foreach (var path in created)
            {
                // Deletion happens after the commit, so a rolled-back decision never loses files
                // its rows still list.
                DeleteTemp(path);
            }

            // A decision returns before any temp is created, so this row's temp path was never
            // used.
            if (decision is not null)
            {
                return decision;
            }

            if (headToRetag is not null)
            {
                // Retag reuses the same context and works on the existing row. The new exportId is
                // discarded because no new row was added.
                return Retag(db, headToRetag, item, req, meta, snapshot, destination, slot, claimOwner);
            }

            // Test checkpoints fire in order: planned, copied, tagged, premove and moved, or
            // retag_tagged and retag_moved in Retag.
            Checkpoint?.Invoke("planned");

            // An alias leg hard-links the main copy when it can; otherwise it
            // gets its own copy.
            var linked = slot.LinkFrom is not null && HardLink(slot.LinkFrom, temp);
            // A linked leg writes no tags, so it reports an empty tag result.
            var tags = new AudioTagWriter.Result([], [], null, null, null, null, null);
            if (linked)
            {
                // The link shares the main copy's bytes, already tagged:
                // verify them and record the row as tagged.
                targetHash = AudioStreamHash.FileHash(temp);
                // The link must carry exactly the main copy's finished bytes. Any other content
                // means the link did not point where expected.
                if (targetHash != slot.LinkHash)
                {
                    return Fail(db, exportId, temp, "link_verify_failed");
                }

                // The audio hash is not recomputed because the bytes are the main copy's. The
                // source's audio hash stands for them.
                SetState(db, exportId, "tagged", r =>
                {
                    r.TargetHash = targetHash;
                    r.TargetAudioHash = sourceAudioHash;
                    ApplySnapshot(r, snapshot);
                });
                Checkpoint?.Invoke("tagged");
            }
            else
            {
                // 6.1: binary copy only, never over an existing file.
                using (var source = new FileStream(
                    item.SourcePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var copy = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
                {
                    // CreateNew makes the copy fail instead of overwriting if a file with the
                    // temp's name already exists.
                    await source.CopyToAsync(copy, ct);
                }

                // 6.8: verify the temp against the hash already in the database,
                // before anything else touches it.
                if (AudioStreamHash.FileHash(temp) != sourceHash)
                {
                    // A mismatch against the whole-file hash recorded in the planned row fails
                    // this track only, and Fail removes the temp.
                    return Fail(db, exportId, temp, "copy_verify_failed");
                }

                // The copied state records that a verified byte copy exists before tagging changes
                // it.
                SetState(db, exportId, "copied");
                Checkpoint?.Invoke("copied");

                try
                {
                    // Tag writing works on the temp only, so the destination is never touched
                    // before verification.
                    tags = AudioTagWriter.Write(
                        temp, meta, req.Options, req.Names, req.PersonalTags,
                        true, req.BlockMaxBytesUtf8, req.CommentsBudgetChars);
                }
                catch (Exception ex) when (ex is not ExportKilledException)
                {
                    // An ExportKilledException is not caught here. It propagates so a killed
                    // process leaves the row in its last recorded state.
                    return Fail(db, exportId, temp, "tag_write_failed");
                }

                // 6.15: re-read the freshly written tags before the file may
                // become ReadyForImport.
                if (!HasIdentityTags(temp))
                {
                    return Fail(db, exportId, temp, "tags_missing");
                }

                // Tagging may change the file, but the audio stream must still hash the same as
                // the source's.
                var copyStream = AudioStreamHash.Compute(temp);
                if (!copyStream.Ok || copyStream.Hash != sourceAudioHash)
                {
                    return Fail(db, exportId, temp, "audio_stream_changed");
                }

                // The post-tag whole-file hash becomes TargetHash. Settle, Retag and the alias
                // links all compare against it.
                targetHash = AudioStreamHash.FileHash(temp);
                SetState(db, exportId, "tagged", r =>
                {
                    r.TargetHash = targetHash;
                    r.TargetAudioHash = copyStream.Hash;
                    ApplySnapshot(r, snapshot);
                });
                Checkpoint?.Invoke("tagged");
            }

            // The final role tells a hard link from a real copy.
            var role = linked ? FinalLink : FinalCopy;

            // A null result means the temp now sits at the destination. Anything else is the
            // outcome for an occupied destination.
            var settled = Settle(db, exportId, temp, destination, targetHash, tags);
            if (settled is not null)
            {
                return settled;
            }

            // The file is already in place but the row is not yet ready_for_import. This
            // checkpoint marks that gap.
            Checkpoint?.Invoke("moved");
            // CreatedFiles shrinks to the single final entry, so the temp and planned entries no
            // longer count as work to clean up.
            SetState(db, exportId, "ready_for_import",
                r =>
                {
                    r.CreatedFiles = JsonSerializer.Serialize(new CreatedFile[]
                    {
                        new(destination, role)
                    });
                    ExportCopyCheck.ApplyStamp(r, destination);
                });

            // The counts of tags written, skipped and block-dropped come from the tag writer, and
            // the counts of dropped and skipped tokens come from the snapshot.
            return new ExportOutcome("ready_for_import", null, exportId, destination,
                tags.Written, tags.Skipped, tags.BlockDropped, snapshot.TokensDropped,
                snapshot.TokensSkipped, null);
        }
        catch (Exception ex) when (ex is not ExportKilledException)
        {
            // Process exit is not a per-track failure: a killed export leaves
            // its row where it was.
            MarkFailedBestEffort(exportId, temp, "exception");
            // The using context in the try has already been disposed when this catch runs, so
            // MarkFailedBestEffort opens its own context.
            return new ExportOutcome("failed", "exception:" + ex.GetType().Name, exportId, null, null, null, null, null, null, null);
        }
    }

    // --- ownership -----------------------------------------------------------

    /// <summary>How an existing export row stands against the running session.</summary>
    internal enum OwnerVerdict
    {
        /// <summary>The row is this session's, or already matches the render.</summary>
        Same,
        /// <summary>The row has no owner to defend: take it over.</summary>
        Claim,
        /// <summary>Another session's differing row: the user decides.</summary>
        Other,
    }

    /// <summary>
    /// Decides who owns the row: no running session or the same session is
    /// <see cref="OwnerVerdict.Same"/>, an unowned or unrecorded row is a
    /// claim, and another session's differing row is left to the user
    /// unless taking over.
    /// </summary>
    internal static OwnerVerdict JudgeOwner(
        ExportRecord r, string? session, ExportSnapshot snapshot, bool takeOver)
    {
        // The order of checks matters: owner identity is tested before snapshot equality. For
        // example, a row of session A checked by session B with an equal key is Same, with a
        // different key it is Other, and with takeOver it is Claim.
        if (session is null)
        {
            return OwnerVerdict.Same;
        }

        if (r.SourceSession is null)
        {
            return OwnerVerdict.Claim;
        }

        if (string.Equals(r.SourceSession, session, StringComparison.Ordinal))
        {
            return OwnerVerdict.Same;
        }

        if (r.XmlSnapshotKey is null)
        {
            return OwnerVerdict.Claim;
        }

        // Rows that stored groups in the legacy form are compared against the snapshot's legacy
        // key, so a stored legacy format alone does not count as a difference.
        if (r.XmlSnapshotKey == (ExportSnapshot.Groups.IsLegacyStored(r.XmlGroups)
                ? snapshot.LegacyKey : snapshot.Key))
        {
            return OwnerVerdict.Same;
        }

        return takeOver ? OwnerVerdict.Claim : OwnerVerdict.Other;
    }

    /// <summary>The owner info shown when another session's row stands in the
    /// way: its rating against the render's, and the fields that differ.</summary>
    internal static OtherSessionInfo DescribeOwner(
        ExportRecord r, ExportSnapshot snapshot, ExportRequest req)
        => new(r.SourceSession,
            req.OwnerGone?.Invoke(r.SourceSession),
            r.XmlRating,
            snapshot.Rating,
            req.PersonalTags ? string.Join(',', DifferingFields(r, snapshot)) : "",
            req.PersonalTags);

    /// <summary>Names the snapshot fields in which the row's recorded values
    /// differ from the render.</summary>
    internal static IEnumerable<string> DifferingFields(
        ExportRecord r, ExportSnapshot snapshot)
    {
        // This is a lazy iterator, and DescribeOwner joins its names with commas, for example
        // "rating,groups".
        if (r.XmlRating != snapshot.Rating)
        {
            yield return "rating";
        }

        if (!string.Equals(r.XmlColour, snapshot.Colour, StringComparison.Ordinal))
        {
            yield return "colour";
        }

        if (!string.Equals(r.XmlComments, snapshot.Comments, StringComparison.Ordinal))
        {
            yield return "comments";
        }

        // The groups are compared in the same form the row stored them, legacy or current,
        // matching JudgeOwner.
        var legacyTarget = ExportSnapshot.Groups.IsLegacyStored(r.XmlGroups);
        var target = legacyTarget ? snapshot.PlaylistGroups.Legacy() : snapshot.PlaylistGroups;
        if (!ExportSnapshot.Groups.Parse(r.XmlGroups).SameAs(target))
        {
            yield return "groups";
        }
    }

    /// <summary>True when the row trails the current render and must be tagged
    /// again: no recorded key, an older tag rule version, or a different key.</summary>
    internal static bool NeedsRetag(ExportRecord r, ExportSnapshot snapshot)
        => r.XmlSnapshotKey is null
            || r.TagRuleVersion != "6"
            || r.XmlSnapshotKey != snapshot.Key;

    /// <summary>
    /// Writing rule version "6" here keeps it in step with NeedsRetag, so a row updated with an
    /// equal key no longer needs a retag.
    /// </summary>
    internal static void ApplySnapshot(ExportRecord r, ExportSnapshot snapshot)
    {
        r.XmlSnapshotKey = snapshot.Key;
        r.XmlComments = snapshot.Comments;
        r.XmlRating = snapshot.Rating;
        r.XmlColour = snapshot.Colour;
        r.XmlTokenReport = snapshot.ReportJson();
        r.XmlGroups = snapshot.PlaylistGroups.ToStoredJson();
        r.TagRuleVersion = "6";
    }

    /// <summary>
    /// Re-tags an existing export: a fresh temp from the destination (or a
    /// new hard link), verified, then moved over the destination only if it
    /// still holds what the row recorded.
    /// </summary>
    private ExportOutcome Retag(
        DownloaderDbContext db, string exportId, ExportItem item,
        ExportRequest req, TrackMetadata meta, ExportSnapshot snapshot, string destination,
        Slot slot, bool claimOwner)
    {
        // The row is tracked by this context, so every change below is saved by the SaveChanges
        // calls that follow.
        var record = db.ExportRecords.Find(exportId)
                     ?? throw new InvalidOperationException("brak wiersza eksportu " + exportId);

        // Nowy temp dla przebiegu, zapisany w wierszu przed jakimkolwiek zapisem na dysk.
        var newTemp = Path.Combine(
            req.TargetDirectory, $"{TempMarker}{Guid.NewGuid():N}.tmp{Path.GetExtension(destination)}");
        // Any older temp entry is replaced. The row lists at most one temp, and it is written
        // before the file exists.
        record.CreatedFiles = JsonSerializer.Serialize(
            ParseFiles(record.CreatedFiles).Where(f => f.Role != "temp")
                .Append(new CreatedFile(newTemp, "temp")).ToList());
        db.SaveChanges();

        // Set only on ExportKilledException, to keep the temp listed in the finally.
        var cancelled = false;
        try
        {
            // A link whose bytes are still the main copy's needs only the
            // record updated.
            var linked = IsLinked(record);
            // When the link still holds the main copy's finished bytes, only the row is updated.
            // No temp is made, and the finally just strips the temp entry.
            if (linked && record.TargetHash == slot.LinkHash && File.Exists(destination)
                && AudioStreamHash.FileHash(destination) == record.TargetHash)
            {
                ApplySnapshot(record, snapshot);
                if (claimOwner)
                {
                    record.SourceSession = item.Session;
                }

                record.Decision = "retagged";
                record.UpdatedAt = DateTimeOffset.UtcNow;
                db.SaveChanges();
                return new ExportOutcome("ready_for_import", "retagged",
                    exportId, destination, null, null, null, null, null, null);
            }

            // A link is made again only for a row that was already linked and has a main copy to
            // link from. Otherwise the destination itself is copied and re-tagged.
            var reMergeLink = linked && slot.LinkFrom is not null && HardLink(slot.LinkFrom, newTemp);
            var reTags = new AudioTagWriter.Result([], [], null, null, null, null, null);
            if (!reMergeLink)
            {
                // The temp starts from the bytes now at the destination, not from the source.
                // overwrite false makes an existing temp name fail.
                File.Copy(destination, newTemp, overwrite: false);
                try
                {
                    reTags = AudioTagWriter.Write(
                        newTemp, meta, req.Options, req.Names, req.PersonalTags,
                        true, req.BlockMaxBytesUtf8, req.CommentsBudgetChars);
                }
                catch (Exception ex) when (ex is not ExportKilledException)
                {
                    DeleteTemp(newTemp);
                    return new ExportOutcome("failed", "tag_write_failed",
                        exportId, null, null, null, null, null, null, null);
                }

                // 6.3 parity: the retag temp is a fresh TagLib save too, read it back
                // before it may replace the destination.
                if (!HasIdentityTags(newTemp))
                {
                    DeleteTemp(newTemp);
                    return new ExportOutcome("failed", "tags_missing",
                        exportId, null, null, null, null, null, null, null);
                }
            }

            // The baseline is the recorded target audio hash, else the source's. When both are
            // null, only a successful hash is required.
            var reHashResult = AudioStreamHash.Compute(newTemp);
            var baseline = record.TargetAudioHash ?? record.SourceAudioHash;
            if (!reHashResult.Ok || (baseline is not null && reHashResult.Hash != baseline))
            {
                DeleteTemp(newTemp);
                return new ExportOutcome("failed", "audio_stream_changed",
                    exportId, null, null, null, null, null, null, null);
            }

            // The whole-file hash of the new temp becomes the row's TargetHash once the move
            // succeeds.
            var tagged = AudioStreamHash.FileHash(newTemp);
            Checkpoint?.Invoke("retag_tagged");

            // Krok 6.11 #2b: before the move, not after. Nothing until now
            // touched the destination, so a refused file leaves nothing behind.
            if (!File.Exists(destination) || AudioStreamHash.FileHash(destination) != record.TargetHash)
            {
                // The destination no longer holds the recorded bytes, so the user decides. The
                // destination itself is left untouched.
                DeleteTemp(newTemp);
                return new ExportOutcome("needs_decision",
                    "target_modified", record.ExportId, destination, null, null, null, null, null, null);
            }

            // overwrite true is allowed only because the previous check showed the destination
            // still holds the row's own recorded file.
            File.Move(newTemp, destination, overwrite: true);
            Checkpoint?.Invoke("retag_moved");
            record.TargetHash = tagged;

            record.TargetAudioHash = reHashResult.Hash;
            ApplySnapshot(record, snapshot);
            // Whichever final entry existed is replaced by one whose role matches how the new temp
            // was made.
            record.CreatedFiles = JsonSerializer.Serialize(
                ParseFiles(record.CreatedFiles)
                    .Where(f => f.Role is not (FinalCopy or FinalLink))
                    .Append(new CreatedFile(destination, reMergeLink ? FinalLink : FinalCopy)).ToList());
            // A claimed row takes the running session as its owner.
            if (claimOwner)
            {
                record.SourceSession = item.Session;
            }

            record.Decision = "retagged";
            record.UpdatedAt = DateTimeOffset.UtcNow;
            ExportCopyCheck.ApplyStamp(record, destination);
            db.SaveChanges();
            return new ExportOutcome("ready_for_import", "retagged",
                exportId, destination, reTags.Written, reTags.Skipped, reTags.BlockDropped,
                snapshot.TokensDropped, snapshot.TokensSkipped, null);
        }
        catch (ExportKilledException)
        {
            // The kill is rethrown unchanged. The flag keeps the finally from removing the temp
            // entry.
            cancelled = true;
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An IO failure, such as File.Copy meeting an existing temp, fails only this retag and
            // leaves the destination as it was.
            DeleteTemp(newTemp);
            return new ExportOutcome("failed", "retag_io:" + ex.GetType().Name,
                exportId, null, null, null, null, null, null, null);
        }
        finally
        {
            // Unless cancelled, the temp goes and is struck from the row; a
            // cancellation keeps it listed for the next start to hand back.
            if (!cancelled)
            {
                // This also runs after a successful move, when the temp no longer exists, so
                // deletion finds nothing and only the row entry is removed.
                DeleteTemp(newTemp);
                try
                {
                    record.CreatedFiles = JsonSerializer.Serialize(
                        ParseFiles(record.CreatedFiles).Where(f => f.Role != "temp").ToList());
                    db.SaveChanges();
                }
                catch (Exception ex) when (ex is DbUpdateException or InvalidOperationException)
                {
                    // a record the store lost leaves nothing to scrub -- and a
                    // second failure here would mask the one already returned
                }
            }
        }
    }

    // --- helpers -------------------------------------------------------------

    private static void Cancel(ExportRecord r, string decision, List<string> staleTemps)
    {
        // Give up on the record; its temp files are collected for deletion
        // after the commit.
        CollectTemp(r, staleTemps);
        // The row's files are not touched. Only temps gathered by CollectTemp are removed, by the
        // caller, after its commit.
        r.State = "cancelled";
        r.Decision = decision;
        r.UpdatedAt = DateTimeOffset.UtcNow;
    }

    private static void CollectTemp(ExportRecord r, List<string> staleTemps)
    {
        // Only entries with role temp are gathered, so planned and final files of a cancelled row
        // stay on disk.
        foreach (var f in ParseFiles(r.CreatedFiles).Where(f => f.Role == "temp"))
        {
            staleTemps.Add(f.Path);
        }
    }

    /// <summary>
    /// Moves the temp onto the destination. If a file is already there, the
    /// outcome comes from <see cref="ExistingAtDestination"/>. Null when the
    /// move succeeded.
    /// </summary>
    private ExportOutcome? Settle(
        DownloaderDbContext db, string exportId, string temp, string destination,
        string targetHash, AudioTagWriter.Result tags)
    {
        // This checks for a file already at the destination before moving. The catch below covers
        // a file that appears after this check.
        if (File.Exists(destination))
        {
            return ExistingAtDestination(db, exportId, temp, destination, targetHash, tags);
        }

        Checkpoint?.Invoke("premove");
        try
        {
            // overwrite false means a file created between the check and the move is never
            // replaced.
            File.Move(temp, destination, overwrite: false);
            return null;
        }
        catch (IOException) when (File.Exists(destination))
        {
            // External race between the check above and the move: same fork.
            return ExistingAtDestination(db, exportId, temp, destination, targetHash, tags);
        }
    }

    private ExportOutcome ExistingAtDestination(
        DownloaderDbContext db, string exportId, string temp, string destination,
        string targetHash, AudioTagWriter.Result tags)
    {
        // The temp is deleted in both branches. Either the existing file is adopted or the user
        // decides, so the temp has no further use.
        DeleteTemp(temp);

        // Someone else's file may already be exactly what we would have
        // written: identical bytes are not a conflict (Krok 5.2.3).
        if (AudioStreamHash.FileHash(destination) == targetHash)
        {
            // Identical whole-file bytes make the existing file this row's final copy.
            SetState(db, exportId, "ready_for_import", r =>
            {
                r.Decision = "adopted_existing";
                r.CreatedFiles = JsonSerializer.Serialize(new CreatedFile[]
                {
                    new(destination, FinalCopy)
                });
                // An adopted file is still a copy under our name, so it reads
                // as complete from here on.
                ExportCopyCheck.ApplyStamp(r, destination);
            });
            return new ExportOutcome("already_exported", null, exportId, destination,
                tags.Written, tags.Skipped, null, null, null, null);
        }

        // The foreign file is not listed in CreatedFiles, so no later cleanup counts it as this
        // export's own.
        SetState(db, exportId, "needs_decision", r =>
        {
            r.Decision = "destination_exists_foreign";
            r.CreatedFiles = "[]";
        });
        return new ExportOutcome("needs_decision", "destination_exists_foreign",
            exportId, destination, null, null, null, null, null, null);
    }

    private ExportOutcome Fail(
        DownloaderDbContext db, string exportId, string temp, string reason)
    {
        // The temp goes first and the row then drops every created file, since nothing it made
        // remains.
        DeleteTemp(temp);
        SetState(db, exportId, "failed", r =>
        {
            r.Decision = reason;
            r.CreatedFiles = "[]";
        });
        return new ExportOutcome("failed", reason, exportId, null, null, null, null, null, null, null);
    }

    /// <summary>Best effort: deletes the temp and marks the row failed. Any
    /// error here is swallowed, so it never masks the run's own outcome.</summary>
    private void MarkFailedBestEffort(string exportId, string? temp, string reason)
    {
        try
        {
            // The row is marked even when there is no temp to delete.
            if (temp is not null)
            {
                DeleteTemp(temp);
            }

            // A fresh context is used because the caller's context may be disposed or failed.
            using var db = newDb();
            SetState(db, exportId, "failed", r =>
            {
                r.Decision = reason;
                r.CreatedFiles = "[]";
            });
        }
        catch (Exception)
        {
            // Mark-failed must never mask the process's own outcome.
        }
    }

    private static void SetState(
        DownloaderDbContext db, string exportId, string state,
        Action<ExportRecord>? edit = null)
    {
        // The edit runs after the state and time are set, so it can change any other column,
        // including Decision and CreatedFiles, before the single save.
        var record = db.ExportRecords.Find(exportId)
                     ?? throw new InvalidOperationException("brak wiersza eksportu " + exportId);
        record.State = state;
        record.UpdatedAt = DateTimeOffset.UtcNow;
        edit?.Invoke(record);
        db.SaveChanges();
    }

    private static async Task<Track> ResolveTrackAsync(
        DownloaderDbContext db, ExportItem item, CancellationToken ct)
    {
        // With no external id, an exact match on title and artist with a null SpotifyId is reused.
        // Only if none exists does EnsureTrackAsync run.
        if (item.SpotifyTrackId is null)
        {
            // EnsureTrack would mint a fresh track; reuse one without a
            // Spotify id and with this exact spelling.
            var owned = await db.Tracks.FirstOrDefaultAsync(
                t => t.SpotifyId == null && t.Title == item.Title && t.Artist == item.Artist, ct);
            if (owned is not null)
            {
                return owned;
            }
        }

        // Tracks that have an external id always go through EnsureTrackAsync.
        return await TrackPersistenceService.EnsureTrackAsync(
            db, item.SpotifyTrackId, item.Title, item.Artist, null, ct: ct);
    }

    /// <summary>Tolerates a corrupted JSON column: a row that cannot say what
    /// it created is exactly an export that cannot be cleaned up.</summary>
    internal static IReadOnlyList<CreatedFile> ParseFiles(string json)
    {
        try
        {
            // A column holding the JSON literal null deserialises to null and reads as an empty
            // list, just as malformed JSON does.
            return JsonSerializer.Deserialize<List<CreatedFile>>(json) ?? [];
        }
        catch (JsonException)
        {
            // Uszkodzona kolumna: uciekającym plikom lepiej nie gonić naślepo.
            return [];
        }
    }

    /// <summary>Deletes only names that carry the temp marker and a ".tmp."
    /// part.</summary>
    private static void DeleteTemp(string path)
    {
        // The name check means a path listed as temp but named like a final file is never removed
        // here.
        var name = Path.GetFileName(path);
        if (!name.StartsWith(TempMarker, StringComparison.Ordinal)
            || !name.Contains(".tmp.", StringComparison.Ordinal))
        {
            return;
        }

        if (File.Exists(path))
        {
            // A missing file is skipped quietly. An existing one goes through
            // AudioRemoval.RemoveTemporary with a fixed reason string.
            AudioRemoval.RemoveTemporary(path, "porzucona kopia robocza eksportu");
        }
    }

    /// <summary>The row an export leg runs for: main (alias 0) or one alias
    /// profile, with the main copy to link from.</summary>
    private sealed record Slot(
        int AliasId, string StyleKey, string? EntryStyle = null,
        string? LinkFrom = null, string? LinkHash = null)
    {
        /// <summary>
        /// The main slot has no link source, so RunLockedAsync always makes a real copy for it.
        /// </summary>
        public static readonly Slot Main = new(0, "");
    }

    /// <summary>A file an export created, with its role (temp, planned, final, final_link).</summary>
    internal sealed record CreatedFile(string Path, string Role);
}
