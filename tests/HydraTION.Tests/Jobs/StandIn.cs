/*
 * Starts the stand-in server (stubs/StandInServer) inside the test process, on a free loopback
 * port, once per test run. Job tests point the dashboard's settings at StandIn.Url.
 */
extern alias standin;
using System.Net;
using System.Net.Sockets;

namespace HydraTION.Tests.Jobs;

public static class StandIn
{
    public const string CosineApiKey = "cosine-test-key";
    public const string CreatorMessageKey = "creator-test-key";
    public const string DiscogsToken = "discogs-test-token";
    public const string BeatportUser = "beatport-user";
    public const string BeatportPassword = "beatport-pass";

    public static readonly string ManagerRoot = Directory.CreateTempSubdirectory("standin-manager-").FullName;
    public static readonly string RecordDir = Directory.CreateTempSubdirectory("standin-records-").FullName;

    /// <summary>
    /// Lazy starts the server on the first read of Url and only once. Its default mode is
    /// thread-safe, so parallel first reads still start one server.
    /// </summary>
    private static readonly Lazy<string> Started = new(Start);

    /// <summary>Base address of the running stand-in, e.g. http://127.0.0.1:PORT.</summary>
    public static string Url => Started.Value;

    private static string Start()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        string url = $"http://127.0.0.1:{port}";
        string[] args =
        [
            "--urls", url,
            "--StandIn:ManagerRoot", ManagerRoot,
            "--StandIn:RecordDir", RecordDir,
            "--StandIn:CosineApiKey", CosineApiKey,
            "--StandIn:CreatorMessageKey", CreatorMessageKey,
            "--StandIn:DiscogsToken", DiscogsToken,
            "--StandIn:BeatportUsername", BeatportUser,
            "--StandIn:BeatportPassword", BeatportPassword,
        ];
        var entry = typeof(standin::StandInServer.StandInSettings).Assembly.EntryPoint!;
        var thread = new Thread(() => entry.Invoke(null, [args])) { IsBackground = true };
        thread.Start();
        using var http = new HttpClient();
        // Polls up to 100 times, 100 ms apart (about 10 s). Connection errors and non-success
        // answers both lead to another try.
        for (int i = 0; i < 100; i++)
        {
            try
            {
                if (http.GetAsync(url + "/").GetAwaiter().GetResult().IsSuccessStatusCode) return url;
            }
            catch (HttpRequestException) { }
            Thread.Sleep(100);
        }
        throw new InvalidOperationException("The stand-in server did not start.");
    }
}
