namespace EvdaVo.HydraTION.Metadata;

/// <summary>
/// Wspólny kontrakt dla źródeł metadanych, żeby można je było traktować jednakowo.
/// </summary>
public interface IMetadataProvider
{
    string Name { get; }

    /// <summary>
    /// A null fragment means this source had nothing for the query.
    /// </summary>
    Task<Models.MetadataFragment?> FetchAsync(Models.MetadataQuery query, CancellationToken cancellationToken);
}
