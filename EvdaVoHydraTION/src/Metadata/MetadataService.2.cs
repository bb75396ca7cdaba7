/*
 * Collects metadata fragments for one track from each configured provider and merges them field by
 * field into a TrackMetadata. The provider named "local" starts on the thread pool at once. The
 * others are awaited one after another in list order, and each can add an ISRC or album hint to
 * the query for those that follow. A per-field priority list then decides which fragment supplies
 * each value, and MusicBrainz is demoted when its album disagrees with the hint.
 */
using EvdaVo.HydraTION.Models;

namespace EvdaVo.HydraTION.Metadata;

/// <summary>
/// Merges TrackMetadata from all providers according to field priority list.
/// </summary>
public sealed class MetadataService
{
    /// <summary>
    /// Without explicit priorities, AppSettings.DefaultPriorities() supplies them; a field missing
    /// from the map is never filled.
    /// </summary>
    public MetadataService(IReadOnlyList<IMetadataProvider> providers, IReadOnlyDictionary<string, List<string>>? fieldPriorities = null)
    {
        _providers = providers;
        _priorities = fieldPriorities ?? AppSettings.DefaultPriorities();
    }

    public async Task<TrackMetadata> FetchAsync(MetadataQuery query, CancellationToken ct = default)
    {
        var results = new Dictionary<string, ProviderResult>();
        var fragments = new Dictionary<string, MetadataFragment>();

        // Local file first - server probing is sequential and can be slow.
        var local = _providers.FirstOrDefault(p => p.Name == "local");
        var localSw = System.Diagnostics.Stopwatch.StartNew();
        var localTask = local is null ? null : Task.Run(() => local.FetchAsync(query, ct), ct);

        // Remote providers run in sequence so that each can write an ISRC or album into query for
        // the next. Only fields still null are written, so the earliest provider to supply one
        // wins, and provider order matters. Local results never enrich the query.
        foreach (var provider in _providers.Where(p => p.Name != "local"))
        {
            ct.ThrowIfCancellationRequested();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var f = await provider.FetchAsync(query, ct);
                results[provider.Name] = new ProviderResult(f is null ? "NoMatch" : "Ok", null, sw.ElapsedMilliseconds, f);
                if (f is not null)
                {
                    fragments[provider.Name] = f;
                    if (f.Isrc is not null && query.Isrc is null)
                        query = query with { Isrc = f.Isrc };
                    if (f.Album is not null && query.AlbumHint is null)
                        query = query with { AlbumHint = f.Album };
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // A cancelled token propagates. Any other exception, including a cancellation not
                // caused by the token, only marks this provider as Error with its innermost
                // message, and the loop goes on.
                results[provider.Name] = new ProviderResult("Error", ex.GetBaseException().Message, sw.ElapsedMilliseconds, null);
            }
        }

        if (localTask is not null)
        {
            try
            {
                var f = await localTask;
                // localSw has been running since before the remote loop, so the recorded time
                // lasts until this await returns, not until the local fetch finished.
                results["local"] = new ProviderResult(f is null ? "NoMatch" : "Ok", null, localSw.ElapsedMilliseconds, f);
                if (f is not null) fragments["local"] = f;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                results["local"] = new ProviderResult("Error", ex.GetBaseException().Message, localSw.ElapsedMilliseconds, null);
            }
        }

        // Safety: MB dostarczyła wydanie wyraźnie spoza naszego aktywnego wydania
        // (np. zły dopasowany rekord) - nie ufamy mu dla pól ogólnych.
        bool mbUntrusted = fragments.TryGetValue("musicbrainz", out var mb) && query.AlbumHint is not null
            && (mb.Album is null || !MetadataHttp.TitlesMatch(mb.Album, query.AlbumHint));

        var sources = new Dictionary<string, string>();

        // Walks the field's priority list and returns the first non-null value from a provider
        // that produced a fragment, or default otherwise. An untrusted MusicBrainz is moved to the
        // end, not dropped, so ["musicbrainz","spotify"] becomes ["spotify","musicbrainz"] and
        // MusicBrainz can still fill a label Spotify lacks.
        T? Pick<T>(string field, Func<MetadataFragment, T?> select)
        {
            var priority = _priorities.TryGetValue(field, out var l) ? l : [];
            if (mbUntrusted && priority.Contains("musicbrainz"))
                priority = priority.Where(n => n != "musicbrainz").Append("musicbrainz").ToList();
            foreach (var name in priority)
            {
                if (!fragments.TryGetValue(name, out var f)) continue;
                var value = select(f);
                if (value is not null)
                {
                    sources[field] = name;
                    return value;
                }
            }
            return default;
        }

        // Picked once up front because it feeds both Key and KeyCamelot.
        string? key = Pick("key", f => f.Key);

        // Identity fields come from the query, so Isrc may be one learned from a provider. Every
        // Pick runs as an argument before construction, so sources is complete when stored.
        return new TrackMetadata(
            Artist: query.Artist,
            Title: query.Title,
            SpotifyTrackId: query.SpotifyTrackId,
            Isrc: query.Isrc,
            FetchedAt: DateTimeOffset.UtcNow,
            Genres: Pick("genres", f => f.Genres),
            Styles: Pick("styles", f => f.Styles),
            Bpm: Pick("bpm", f => f.Bpm),
            Key: key,
            KeyCamelot: MusicalKey.ToCamelot(key),
            Label: Pick("label", f => f.Label),
            CatalogNumber: Pick("catalogNumber", f => f.CatalogNumber),
            Year: Pick("year", f => f.Year),
            Album: Pick("album", f => f.Album),
            Country: Pick("country", f => f.Country),
            Sources: sources,
            ProviderResults: results);
    }

    private IReadOnlyList<IMetadataProvider> _providers;
    private readonly IReadOnlyDictionary<string, List<string>> _priorities;
}
