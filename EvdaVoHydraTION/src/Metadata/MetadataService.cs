/*
 * Queries every provider for one track and merges the fragments field by field, following
 * per-field priority lists. Remote providers run one after another so that each can pass an ISRC
 * and album hint on to the next, while the local analysis runs in parallel from the start. Each
 * provider's outcome goes into ProviderResults and the winning source of each field into Sources.
 * FetchIntoSidecarAsync wraps this with a read of the existing sidecar and a write of the merged
 * result.
 */
using EvdaVo.HydraTION.Models;

namespace EvdaVo.HydraTION.Metadata;

/// <summary>
/// Composición multi-fuente: ejecuta los proveedores y aplica la prioridad de campo de
/// AppSettings.FieldPriorities. FetchAsync no toca disco ni red por su cuenta, lo que la hace
/// trivialmente testable con proveedores falsos.
/// </summary>
public sealed class MetadataService(
    IReadOnlyList<IMetadataProvider> providers,
    IReadOnlyDictionary<string, List<string>>? fieldPriorities = null)
{
    /// <summary>
    /// Null priorities fall back to the defaults from AppSettings.
    /// </summary>
    private readonly IReadOnlyDictionary<string, List<string>> _priorities = fieldPriorities ?? AppSettings.DefaultPriorities();

    /// <summary>
    /// Flujo de lote completo: compone, conserva las ediciones manuales que ya tenía el sidecar,
    /// y persiste el resultado. Devuelve lo persistido para que el llamador siga llevándolo en
    /// memoria sin releer disco.
    /// </summary>
    public async Task<TrackMetadata> FetchIntoSidecarAsync(MetadataQuery query, string sidecarPath,
        CancellationToken ct = default)
    {
        // The old sidecar is read before it is overwritten, so its manual values can be carried
        // over into the new result.
        var composed = (await FetchAsync(query, ct)).KeepManualFrom(TrackMetadata.Read(sidecarPath));
        composed.Write(sidecarPath);
        return composed;
    }

    public async Task<TrackMetadata> FetchAsync(MetadataQuery query, CancellationToken ct = default)
    {
        var results = new Dictionary<string, ProviderResult>();
        var fragments = new Dictionary<string, MetadataFragment>();

        // ── Archivo local: vuela solo. No consulta a nadie, así que no debe esperar a
        //    MusicBrainz ni a Spotify; su coste queda oculto detrás de ellos.
        var local = providers.FirstOrDefault(p => p.Name == "local");
        var localSw = System.Diagnostics.Stopwatch.StartNew();
        // Started before the remote loop so that its time overlaps theirs; if ct is already
        // cancelled, Task.Run does not start it.
        var localTask = local is null ? null : Task.Run(() => local.FetchAsync(query, ct), ct);

        // Order matters: only providers after the one that found an ISRC or album receive it in
        // their query.
        foreach (var provider in providers.Where(p => p.Name != "local"))
        {
            ct.ThrowIfCancellationRequested();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var fragment = await provider.FetchAsync(query, ct);
                // A null fragment is recorded as "NoMatch"; only non-null fragments take part in
                // the merge.
                results[provider.Name] = new ProviderResult(fragment == null ? "NoMatch" : "Ok", null, sw.ElapsedMilliseconds, fragment);
                if (fragment != null)
                {
                    fragments[provider.Name] = fragment;
                    // El ISRC de Spotify es determinista para el mismo master: con él,
                    // MusicBrainz salta su fase de búsqueda por texto. El álbum es la otra
                    // mitad del disambigüe — en un remix, la release equivocada trae el
                    // género de las releases de verdad, aunque el BPM sea correcto.
                    if (fragment.Isrc != null && query.Isrc == null)
                        query = query with { Isrc = fragment.Isrc };
                    // Hints are filled only while empty, so values supplied by the caller and the
                    // first provider's values are never replaced.
                    if (fragment.Album != null && query.AlbumHint == null)
                        query = query with { AlbumHint = fragment.Album };
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // Any other failure, including a cancellation not caused by ct such as a client
                // timeout, is recorded as "Error" with the innermost message, and the loop
                // continues.
                results[provider.Name] = new ProviderResult("Error", ex.GetBaseException().Message, sw.ElapsedMilliseconds, null);
            }
        }

        if (localTask is not null)
        {
            try
            {
                var fragment = await localTask;
                // localSw started before the remote loop, so the recorded time is the wall time
                // until both the remote loop and the local task have finished.
                results["local"] = new ProviderResult(fragment == null ? "NoMatch" : "Ok", null, localSw.ElapsedMilliseconds, fragment);
                if (fragment != null) fragments["local"] = fragment;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                results["local"] = new ProviderResult("Error", ex.GetBaseException().Message, localSw.ElapsedMilliseconds, null);
            }
        }

        // Si el álbum de MusicBrainz falta o no casa con el de la consulta, MusicBrainz pasa al
        // final del orden de prioridad en todos los campos: la release equivocada de un remix
        // trae género y estilos que no son los de la canción.
        var mbUntrusted = fragments.TryGetValue("musicbrainz", out var mb)
                          && query.AlbumHint != null
                          && (mb.Album == null || !MetadataHttp.TitlesMatch(mb.Album, query.AlbumHint));

        var sources = new Dictionary<string, string>();
        // Walks the field's provider order and returns the first non-null value, recording its
        // provider in sources. A field with no priority list returns default and gets no source;
        // an empty but non-null value still wins.
        T? Pick<T>(string field, Func<MetadataFragment, T?> select)
        {
            var order = _priorities.TryGetValue(field, out var o) ? o : [];
            // Example: ["musicbrainz","spotify","local"] becomes
            // ["spotify","local","musicbrainz"], so MusicBrainz still fills fields nobody else
            // has. Without an AlbumHint, mbUntrusted is false and the order stays unchanged.
            if (mbUntrusted && order.Contains("musicbrainz"))
            {
                var demoted = new List<string>();
                demoted.AddRange(order.Where(n => n != "musicbrainz"));   // MB se desplaza al final
                demoted.Add("musicbrainz");
                order = demoted;
            }
            foreach (var name in order)
            {
                if (!fragments.TryGetValue(name, out var f)) continue;
                var v = select(f);
                if (v == null) continue;
                sources[field] = name;
                return v;
            }
            return default;
        }

        // The key is picked once so that Camelot is derived from the same chosen value; an
        // unparseable key leaves Camelot null.
        var key = Pick("key", f => f.Key);
        return new TrackMetadata(
            Artist: query.Artist,
            Title: query.Title,
            SpotifyTrackId: query.SpotifyTrackId,
            Isrc: query.Isrc,
            FetchedAtUtc: DateTimeOffset.UtcNow,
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
            Providers: results);
    }
}
