/*
 * Stands in, on this machine, for the outside web services the program calls: the licence server
 * (it always refuses), the Cosine API, the manager backend, the MusicBrainz, Discogs and Beatport
 * web APIs and the creator-message endpoint. It binds only to loopback addresses given with --urls
 * and reads its settings from the "StandIn" section (command line --StandIn:Name=value or
 * environment StandIn__Name). Each service sits under its own path, as listed at GET /.
 */
using System.Net;
using StandInServer;

var builder = WebApplication.CreateBuilder(args);
var urls = (builder.Configuration["urls"] ?? "http://127.0.0.1:5299")
    .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
foreach (var url in urls)
{
    // Only loopback hosts are accepted, so the stand-in never listens on the network.
    var host = new Uri(url.Replace("*", "0.0.0.0").Replace("+", "0.0.0.0")).Host.Trim('[', ']');
    if (host != "localhost" && !(IPAddress.TryParse(host, out var ip) && IPAddress.IsLoopback(ip)))
    {
        Console.Error.WriteLine($"Refusing to bind {url}: only localhost addresses are allowed.");
        return 2;
    }
}
builder.WebHost.UseUrls(urls);
builder.Services.ConfigureHttpJsonOptions(o =>
    o.SerializerOptions.DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull);

var settings = StandInSettings.From(builder.Configuration.GetSection("StandIn"));
var catalogue = Catalogue.Load(settings.CataloguePath);
var records = new Records(settings.RecordDir);

var app = builder.Build();

app.MapGet("/", () => Results.Json(new
{
    service = "stand-in for outside web services",
    licence = "/v1/{activate|refresh|deactivate}",
    cosine = CosineEndpoints.Prefix,
    manager = "/api/import",
    musicbrainz = MetadataEndpoints.MusicBrainzPrefix,
    discogs = MetadataEndpoints.DiscogsPrefix,
    beatport = MetadataEndpoints.BeatportPrefix,
    creatorMessage = "/api/creator-message",
    catalogueTracks = catalogue.Tracks.Count,
}));

app.MapLicence();
app.MapCosine(catalogue, settings);
app.MapManager(settings, records);
app.MapMetadata(catalogue, settings);
app.MapCreatorMessage(settings, records);

app.Run();
return 0;
