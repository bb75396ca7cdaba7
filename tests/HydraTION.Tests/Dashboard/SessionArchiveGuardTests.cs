/*
 * The archived-session guard: routes under /api/sessions/{name}/ are checked, except the restore
 * route, and nothing outside that prefix is.
 */
using EvdaVo.HydraTION.Dashboard.Services;

namespace HydraTION.Tests.Dashboard;

public sealed class SessionArchiveGuardTests
{
    [Theory]
    [InlineData("/api/sessions/{name}/tracks")]
    [InlineData("/api/sessions/{name}/archive")]
    [InlineData("/api/sessions/{name}/")]
    public void Session_routes_are_guarded(string route) => Assert.True(SessionArchiveGuard.Applies(route));

    [Theory]
    [InlineData("/api/sessions/{name}/restore")]
    [InlineData("/api/sessions/{name}")]
    [InlineData("/api/sessions")]
    [InlineData("/api/records/{name}/metadata")]
    [InlineData("/API/SESSIONS/{name}/tracks")]
    [InlineData(null)]
    public void Restore_and_other_routes_are_not(string? route) => Assert.False(SessionArchiveGuard.Applies(route));
}
