/*
 * Helpers for the dashboard's HTTP endpoints that turn domain results into JSON bodies, status
 * codes and headers. Each is a static member of the partial Program class, and route handlers call
 * it with a value the domain layer has already produced. The migration check opens and disposes
 * its own database context. CSV uploads are base64-decoded and handed to PoolCsv.Parse with row
 * and byte caps. Pool edit outcomes become 200, 404, 400 or 409 responses, keychain and tag-name
 * refusals become error bodies with message keys and params, and scale warnings go both to the
 * console and to a response header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.Dashboard.Services;
using EvdaVo.HydraTION.Export;
using EvdaVo.HydraTION.I18n;
using EvdaVo.HydraTION.Models;
using EvdaVo.HydraTION.Secrets;
using EvdaVo.HydraTION.Services;
using EvdaVo.HydraTION.Tags;

public partial class Program
{
/// <summary>
/// Only reports whether GetPendingMigrations lists anything, and nothing is migrated here.
/// ConfigureConnection runs before the query so the check uses the configured connection, and the
/// context is disposed when the method returns.
/// </summary>
internal static bool ApplyPending(string databasePath)
    {
        using var context = new DownloaderDbContext(databasePath);
        context.ConfigureConnection();
        return context.Database.GetPendingMigrations().Any();
    }
    /// <summary>
    /// Snake_case wire shape for a regeneration outcome. The skipped and token lists are projected
    /// lazily with Select, so they are enumerated only when the serializer writes the body.
    /// </summary>
    internal static object RegenOut(RekordboxXmlRegeneration.Outcome x) =>
        new
        {
            xml_written = x.XmlWritten,
            reason = x.Reason,
            written = x.Written,
            skipped = x.Skipped.Select(t => new { file = t.File, code = t.Code }),
            skipped_total = x.SkippedTotal,
            skipped_by_code = x.SkippedCounts,
            xml_existed_before = x.ExistedBefore,
            tokens = x.TokenReports.Select(t => new { file = t.File, dropped = t.Dropped, skipped = t.Skipped.Select(k => new { kind = k.Kind, name = k.Name, reason = k.Reason }) }),
        };

    /// <summary>
    /// Every path returns 409 with code keychain_refused, and only the message key, textCode and
    /// reason differ. Delete refusals are checked first, so a failed clear gets the clear texts
    /// even when Reason is Locked or Busy. TooLong has no delete variant, so a delete refused as
    /// TooLong falls to keychain_clear_refused_unknown.
    /// </summary>
    internal static IResult KeychainRefused(SecretStoreRefusedException ex)
    {
        // The write result's keychain status is preferred over its general status when present.
        // Without a write, Delete is dereferenced with !, so the exception must carry one of the
        // two.
        var status = ex.Write is { } write ? (write.KeychainStatus?.ToString() ?? write.Status.ToString())
                   : ex.Delete!.Value.Keychain.ToString();
        if (ex.Delete is not null && ex.Reason == RefusalReason.Locked)
        {
            var args = ConsoleText.Args(("name", ex.Name));
            return Results.Json(new { error = ApiText.Pl("msg.api.keychain_clear_refused_locked", args), textCode = "keychain_clear_refused_locked",
                code = "keychain_refused", name = ex.Name, reason = status, @params = args }, statusCode: 409);
        }
        if (ex.Delete is not null && ex.Reason == RefusalReason.Busy)
        {
            var args = ConsoleText.Args(("name", ex.Name));
            return Results.Json(new { error = ApiText.Pl("msg.api.keychain_clear_refused_busy", args), textCode = "keychain_clear_refused_busy",
                code = "keychain_refused", name = ex.Name, reason = status, @params = args }, statusCode: 409);
        }
        // A delete refused for any other reason, TooLong included.
        if (ex.Delete is not null)
        {
            var args = ConsoleText.Args(("name", ex.Name));
            return Results.Json(new { error = ApiText.Pl("msg.api.keychain_clear_refused_unknown", args), textCode = "keychain_clear_refused_unknown",
                code = "keychain_refused", name = ex.Name, reason = status, @params = args }, statusCode: 409);
        }
        if (ex.Reason == RefusalReason.Locked)
        {
            var args = ConsoleText.Args(("name", ex.Name));
            return Results.Json(new { error = ApiText.Pl("msg.api.keychain_refused_locked", args), textCode = "keychain_refused_locked",
                code = "keychain_refused", name = ex.Name, reason = status, @params = args }, statusCode: 409);
        }
        if (ex.Reason == RefusalReason.Busy)
        {
            var args = ConsoleText.Args(("name", ex.Name));
            return Results.Json(new { error = ApiText.Pl("msg.api.keychain_refused_busy", args), textCode = "keychain_refused_busy",
                code = "keychain_refused", name = ex.Name, reason = status, @params = args }, statusCode: 409);
        }
        if (ex.Reason == RefusalReason.TooLong)
        {
            var args = ConsoleText.Args(("name", ex.Name));
            return Results.Json(new { error = ApiText.Pl("msg.api.keychain_refused_too_long", args), textCode = "keychain_refused_too_long",
                code = "keychain_refused", name = ex.Name, reason = status, @params = args }, statusCode: 409);
        }
        // A write refusal whose reason matched none of the cases above.
        var unknownArgs = ConsoleText.Args(("name", ex.Name));
        return Results.Json(new { error = ApiText.Pl("msg.api.keychain_refused_unknown", unknownArgs), textCode = "keychain_refused_unknown",
            code = "keychain_refused", name = ex.Name, reason = status, @params = unknownArgs }, statusCode: 409);
    }

    // Fold a domain exception's catalog key into an error body; the other fields are untouched.
    internal static Dictionary<string, object?> WithErrorText(Dictionary<string, object?> fields, Exception ex)
    {
        // Only adds textKey and params when DomainError.TryGet recognizes the exception. The same
        // dictionary is mutated and returned, so callers can build the body inline.
        if (DomainError.TryGet(ex, out var key, out var p)) { fields["textKey"] = key; fields["params"] = p; }
        return fields;
    }

    // The occurrence's fields for an error body: its code, the catalog title,
    // whether it was shown, and the errorId to look the full record up by.
    internal static Dictionary<string, object?> OccurrenceFields(ErrorOccurrence? o) => new()
    {
        ["code"] = o?.Code,
        ["catalogTitle"] = o?.Title,
        ["shown"] = o?.Modal ?? false,
        ["errorId"] = o?.Id,
    };

    /// <summary>
    /// Null in gives null out, so the body carries a null field. Differs is split on commas with
    /// empty entries dropped, so "rating,,tags" becomes ["rating","tags"] and an empty string
    /// becomes an empty array.
    /// </summary>
    internal static object? OtherOut(EvdaVo.HydraTION.Export.OtherSessionInfo? o) =>
        o is null ? null : new { owner = o.Owner, ownerGone = o.OwnerGone, ownerRating = o.OwnerRating, thisRating = o.ThisRating,
            differs = o.Differs.Split(',', StringSplitOptions.RemoveEmptyEntries), personalTags = o.PersonalTags };

    // camelCase wire shapes for the template endpoints.
    internal static JsonElement ParseJson(string json) => JsonSerializer.Deserialize<JsonElement>(json);

    /// <summary>
    /// Target and Filters are stored as JSON text and parsed into JsonElement so they nest as
    /// objects instead of escaped strings. Stored text that is not valid JSON makes Deserialize
    /// throw JsonException.
    /// </summary>
    internal static object TemplateJson(SessionTemplateService.TemplateWithRunCount t) =>
        new { id = t.Template.Id, name = t.Template.Name, targetKind = t.Template.TargetKind,
              target = ParseJson(t.Template.Target), filters = ParseJson(t.Template.Filters),
              createdAt = t.Template.CreatedAt, updatedAt = t.Template.UpdatedAt, runCount = t.RunCount };

    /// <summary>
    /// FiltersSnapshot is parsed the same way, so it appears as nested JSON and not as a string.
    /// </summary>
    internal static object SessionParentJson(DownloadSession s) =>
        new { id = s.Id, templateId = s.TemplateId, startedAt = s.StartedAt, botVersion = s.BotVersion,
              filtersSnapshot = ParseJson(s.FiltersSnapshot), indexSnapshotHash = s.IndexSnapshotHash,
              derivedFromSessionId = s.DerivedFromSessionId, sessionDirectory = s.SessionDirectory };

    // ---- Request mapping ---------------------------------------------------

    // Every class of bad file is a refusal with its own code, not a 500: too many rows,
    // too large, no recognizable header.
    internal static (PoolCsv.Parsed? Parsed, IResult? Refusal) ParseCsvUpload(CsvUpload body)
        => ParseCsvUpload(body.ContentBase64, body.Encoding, body.Separator, 5000, 5L * 1024 * 1024);

    /// <summary>
    /// Returns exactly one of Parsed or Refusal. Only malformed base64 becomes an immediate 400
    /// here, while size, row and header refusals come back inside Parsed.Refused. Null content
    /// decodes as an empty byte array. The CsvUpload overload passes 5000 rows and 5 * 1024 * 1024
    /// = 5,242,880 bytes.
    /// </summary>
    internal static (PoolCsv.Parsed? Parsed, IResult? Refusal) ParseCsvUpload(string? contentBase64, string? encodingChoice, string? separatorChoice,
        int maxRows, long maxBytes)
    {
        byte[] raw;
        try { raw = Convert.FromBase64String(contentBase64 ?? ""); }
        catch (FormatException) { return (null, Results.BadRequest(new { code = "invalid_file" })); }
        // Any value other than the two exact spellings, null included, falls back to Auto
        // detection.
        var encoding = encodingChoice switch
        {
            "utf-8" => PoolCsv.EncodingChoice.Utf8,
            "windows-1250" => PoolCsv.EncodingChoice.Windows1250,
            _ => PoolCsv.EncodingChoice.Auto,
        };
        // The same rule applies here: only the exact words "comma" and "semicolon" select a
        // separator, and anything else selects Auto.
        var separator = separatorChoice switch
        {
            "comma" => PoolCsv.SeparatorChoice.Comma,
            "semicolon" => PoolCsv.SeparatorChoice.Semicolon,
            _ => PoolCsv.SeparatorChoice.Auto,
        };
        // The caps are passed through, and PoolCsv.Parse decides refusals and rejected lines in
        // its result.
        return (PoolCsv.Parse(raw, encoding, separator, maxRows, maxBytes), null);
    }

    // The typed contract for a read of the file: the encoding and separator used, the
    // refusal if any, the limits, and a preview of the first rows in their shown spellings.
    internal static object CsvReadJson(PoolCsv.Parsed p, int rowLimit, long sizeLimit, IReadOnlyList<PoolCsv.Row> rows, IReadOnlyList<int> duplicates)
        => new
        {
            encoding = p.EncodingUsed == PoolCsv.EncodingChoice.Utf8 ? "utf-8" : "windows-1250",
            separator = p.SeparatorUsed == ';' ? "semicolon" : "comma",
            refused = p.Refused is { } refusal ? CsvRefusalCode(refusal) : null,
            refusedValue = p.RefusedValue,
            rowLimit,
            sizeLimitBytes = sizeLimit,
            count = rows.Count,
            firstRows = rows.Take(10).Select(x => new { title = x.ShownTitle ?? x.Title, artist = x.ShownArtist ?? x.Artist, durationSeconds = x.Duration?.TotalSeconds }),
            duplicates,
            rejected = p.Rejected.Select(x => new { line = x.Line, reason = x.Reason.ToString() }),
            misencodedRows = p.MisencodedRows,
            misencodedExample = p.MisencodedExample,
        };

    /// <summary>
    /// Every refusal other than the two size ones maps to missing_header, so an added Refusal
    /// member would also be reported that way.
    /// </summary>
    internal static string CsvRefusalCode(PoolCsv.Refusal r)
        => r switch
        {
            PoolCsv.Refusal.TooManyRows => "too_many_rows",
            PoolCsv.Refusal.TooLarge => "too_large",
            _ => "missing_header",
        };

    // The session name for an upload: the given one, else the file's name without extension.
    internal static string CsvNameShown(CsvUpload body)
        => ImportNames.SessionName(string.IsNullOrWhiteSpace(body.SessionName)
            ? Path.GetFileNameWithoutExtension(body.FileName ?? "") : body.SessionName);

    // A spotify id matches by id alone; without one, only a track without an id
    // matches, on the folded title and artist key.
    internal static Func<PlaylistTrack, bool> TrackMatcher(string spotifyId, string artist, string title)
    {
        // With an id, comparison is ordinal equality on SpotifyId only, and title and artist are
        // ignored.
        if (!string.IsNullOrEmpty(spotifyId))
            return t => t.SpotifyId == spotifyId;
        // The folded key is computed once and reused for every track the matcher is applied to.
        var key = PoolCsv.EntryKey(title, artist);
        return t => string.IsNullOrEmpty(t.SpotifyId) && PoolCsv.EntryKey(t.Title, t.PrimaryArtist) == key;
    }

    // For pool memory: the track's spotify link ending in the entry's id, or the same
    // folded title and artist key.
    internal static bool SpotifyEntryMatches(SessionTrack t, PoolEntry e)
        => (!string.IsNullOrEmpty(e.SpotifyId) && t.SpotifyUrl.EndsWith("/" + e.SpotifyId, StringComparison.Ordinal)) ||
           PoolCsv.EntryKey(t.Title, t.Artist) == PoolCsv.EntryKey(e.Title, e.Artist);

    /// <summary>
    /// Rounds to the nearest millisecond, so 215.4 s gives 215400 ms, and null stays null. Values
    /// are meant to pass DurationOk first, whose one-day cap keeps the result at 86,400,000 ms or
    /// less, inside int range.
    /// </summary>
    internal static int? DurationMs(double? seconds)
        => seconds is { } s ? (int)Math.Round(s * 1000) : null;

    /// <summary>
    /// Null is accepted as no duration, while zero and negatives are rejected. The cap is 24 * 60 *
    /// 60 = 86,400 s inclusive, so exactly one day passes. NaN fails both comparisons and is
    /// rejected.
    /// </summary>
    internal static bool DurationOk(double? seconds)
        => seconds is null || (seconds > 0 && seconds <= 24 * 60 * 60);

    /// <summary>
    /// On Ok the caller's saved body replaces the default { changed = true }. Every outcome not
    /// listed, duplicates included, becomes a 409 carrying the contract's refusal code.
    /// </summary>
    internal static IResult PoolOutcome(PoolEdit.Outcome outcome, object? saved = null)
        => outcome switch
        {
            PoolEdit.Outcome.Saved => Results.Ok(saved ?? new { changed = true }),
            PoolEdit.Outcome.NoChange => Results.Ok(new { changed = false }),
            PoolEdit.Outcome.NotFound => Results.NotFound(new { code = PoolApiContract.RefusalCode(outcome) }),
            PoolEdit.Outcome.MissingTitle or PoolEdit.Outcome.NotAllowed => Results.BadRequest(new { code = PoolApiContract.RefusalCode(outcome) }),
            _ => Results.Conflict(new { code = PoolApiContract.RefusalCode(outcome) }),
        };

    /// <summary>
    /// Any outcome other than DuplicateDisabled is reported as duplicate_active. The id, title and
    /// artist describe the existing entry the new one collided with.
    /// </summary>
    internal static IResult DuplicateResult(PoolEdit.Outcome outcome, long? id, string title, string artist)
        => Results.Conflict(new
        {
            code = outcome == PoolEdit.Outcome.DuplicateDisabled ? "duplicate_disabled" : "duplicate_active",
            id, title, artist,
        });

    /// <summary>
    /// The duplicate branches rely on ExistingTitle and ExistingArtist being set for those
    /// outcomes, as the ! asserts.
    /// </summary>
    internal static IResult AddResultOut(PoolEdit.AddResult r) => r.Outcome switch
    {
        PoolEdit.Outcome.Saved => Results.Ok(new { id = r.EntryId }),
        PoolEdit.Outcome.DuplicateActive or PoolEdit.Outcome.DuplicateDisabled
            => DuplicateResult(r.Outcome, r.EntryId, r.ExistingTitle!, r.ExistingArtist!),
        _ => PoolOutcome(r.Outcome),
    };

    // A pool entry in the shape of a playlist track; the playlist name and url come from
    // the session directory's info, the directory name standing in for a missing name.
    internal static PlaylistTrack PoolTrackShape(string directory, PoolEntry e)
    {
        // A null SessionInfo is handled field by field. A missing duration becomes a zero-length
        // TimeSpan, and the artist list always has one item, an empty string when the entry has no
        // artist.
        var info = SessionInfo.Read(directory);
        return new PlaylistTrack(e.Title, new[] { e.Artist ?? "" }, TimeSpan.FromMilliseconds(e.DurationMs ?? 0), e.SpotifyId ?? "",
            info?.PlaylistName ?? Path.GetFileName(directory), info?.PlaylistUrl ?? "");
    }

    /// <summary>
    /// Both conditions must hold: the OS check and an exact ordinal match of the detected
    /// environment string as written.
    /// </summary>
    internal static bool IsMacDesktopApp()
        => OperatingSystem.IsMacOS() && SystemSnapshot.DetectEnvironment() == "aplikacja desktopowa";

    /// <summary>
    /// An empty list gives an empty suffix. Otherwise the items are joined with "; " after the
    /// fixed prefix, so ["a","b"] gives "; pominięte: a; b".
    /// </summary>
    internal static string SkippedSuffix(IReadOnlyList<string> skipped)
        => skipped.Count <= 0 ? "" : "; pominięte: " + string.Join("; ", skipped);

    /// <summary>
    /// Every path returns 400 with code tag_name_invalid and the rejection's own Code as reason.
    /// InvalidChars and ReservedPrefix add the offending chars or prefix to params, and any other
    /// problem is reported as symbols-only.
    /// </summary>
    internal static IResult TagNameRejected(TagNameRejection r)
    {
        if (r.Problem == TagNameProblem.InvalidChars)
        {
            var args = ConsoleText.Args(("name", r.Name), ("chars", r.BadChars));
            return Results.BadRequest(new { error = ApiText.Pl("msg.api.tag_name_invalid_chars", args), textCode = "tag_name_invalid_chars",
                code = "tag_name_invalid", reason = r.Code, @params = args });
        }
        if (r.Problem == TagNameProblem.ReservedPrefix)
        {
            var args = ConsoleText.Args(("name", r.Name), ("prefix", r.Reserved));
            return Results.BadRequest(new { error = ApiText.Pl("msg.api.tag_name_reserved_prefix", args), textCode = "tag_name_reserved_prefix",
                code = "tag_name_invalid", reason = r.Code, @params = args });
        }
        var symbolArgs = ConsoleText.Args(("name", r.Name));
        return Results.BadRequest(new { error = ApiText.Pl("msg.api.tag_name_symbols_only", symbolArgs), textCode = "tag_name_symbols_only",
            code = "tag_name_invalid", reason = r.Code, @params = symbolArgs });
    }

    internal static void AddScaleWarnings(HttpResponse response, IReadOnlyList<ScaleWarning> warnings)
    {
        // With no warnings, nothing is logged and the header is left untouched.
        if (warnings.Count == 0)
            return;
        LogScaleWarnings("metadane", warnings);
        // Setting the header replaces any earlier value under this name. It must happen before the
        // response starts, since ASP.NET Core headers are read-only after that.
        response.Headers["X-HydraTION-Warnings"] = ScaleWarningsHeader.Value(warnings);
    }

    /// <summary>
    /// Writes one console line per warning, using the warning's string form with the given location
    /// tag.
    /// </summary>
    internal static void LogScaleWarnings(string where, IReadOnlyList<ScaleWarning> warnings)
    {
        foreach (var warning in warnings)
            Console.WriteLine($"[skale, {where}] {warning}");
    }
}
