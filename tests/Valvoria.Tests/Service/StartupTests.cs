/*
 * Boots the service with default settings and checks three responses: /health answers anonymously,
 * /admin/licenses gives 401 without the admin header, and with the header it returns an object
 * whose licenses property is an array.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Valvoria.Tests.Service;

public class StartupTests
{
    [Fact]
    public async Task Main_Boots_Health_AndAdminNeedsTheToken()
    {
        using var factory = new ServiceFactory();
        var anon = factory.CreateClient();
        Assert.Equal(HttpStatusCode.OK, (await anon.GetAsync("/health")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anon.GetAsync("/admin/licenses")).StatusCode);

        var list = await factory.Admin().GetAsync("/admin/licenses");
        Assert.Equal(HttpStatusCode.OK, list.StatusCode);
        Assert.Equal(JsonValueKind.Array, (await list.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("licenses").ValueKind);
    }
}
