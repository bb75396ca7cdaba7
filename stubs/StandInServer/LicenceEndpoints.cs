/*
 * Stands in for the licence server (POST /v1/activate, /v1/refresh, /v1/deactivate). It always
 * refuses: every call gets 403 with the error body the licence client reads, {"code":"invalid_key"}.
 * It holds no signing key and never issues a verdict, a refresh token or a 204.
 */
namespace StandInServer;

public static class LicenceEndpoints
{
    public static void MapLicence(this WebApplication app)
    {
        foreach (var operation in new[] { "activate", "refresh", "deactivate" })
        {
            app.MapPost("/v1/" + operation, () =>
                Results.Json(new { code = "invalid_key" }, statusCode: StatusCodes.Status403Forbidden));
        }
    }
}
