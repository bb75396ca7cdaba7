/*
 * The dashboard's route and unit classification: a registered route template gives its class and
 * Known true; an unregistered key (a concrete path, a lower-case method, no pattern) and an
 * unknown unit fall to the state-changing class, the one class the gate checks.
 */
using EvdaVo.HydraTION.Dashboard.Licensing;
using EvdaVo.License.Client;

namespace HydraTION.Tests.Licensing;

public sealed class OperationClassRegistryTests
{
    [Theory]
    [InlineData("GET", "/api/license/status", OperationClass.Odczyt)]
    [InlineData("POST", "/api/license/activate", OperationClass.Licencja)]
    [InlineData("POST", "/api/export/rekordbox", OperationClass.DaneWlasne)]
    [InlineData("POST", "/api/queue/{id}/cancel", OperationClass.Porzadkowanie)]
    [InlineData("POST", "/api/sessions/run", OperationClass.ZmianaStanu)]
    public void A_registered_route_gives_its_class(string method, string pattern, OperationClass expected) =>
        Assert.Equal((expected, true), OperationClassRegistry.ForEndpoint(method, pattern));

    [Theory]
    [InlineData("POST", "/api/queue/42/cancel")]
    [InlineData("post", "/api/sessions/run")]
    [InlineData("GET", "/api/no-such-route")]
    [InlineData("GET", null)]
    public void An_unknown_route_falls_to_the_state_changing_class(string method, string? pattern) =>
        Assert.Equal((OperationClass.ZmianaStanu, false), OperationClassRegistry.ForEndpoint(method, pattern));

    [Fact]
    public void An_unknown_unit_falls_to_the_state_changing_class() =>
        Assert.Equal(OperationClass.ZmianaStanu, OperationClassRegistry.ForUnit("NoSuch.Unit"));
}
