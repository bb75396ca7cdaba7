/*
 * The dashboard's command-line values as Program.11.cs's start (another version, out of the build)
 * reads them: the session paths, where it binds and listens, the page's public origin, the server
 * certificate and the one-shot modes.
 */
/// <summary>
/// Holds the parsed command-line values. SecureTransport is the --https or --http choice, with null
/// meaning neither was given. GeneratePasswordHash carries the value that follows that flag.
/// </summary>
sealed record DashboardArgs(
    List<string> Paths,
    string Bind,
    int? Port,
    string? PublicOrigin,
    string? Certificate,
    bool? SecureTransport,
    bool LaunchSpotify,
    bool CheckOnly,
    string? GeneratePasswordHash);
