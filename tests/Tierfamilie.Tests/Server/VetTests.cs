using Tierfamilie.Core.Account;
using Xunit;

namespace Tierfamilie.Tests.Server;

public class VetTests
{
    [Fact]
    public async Task SearchFindsPracticesByCityAndTheEmergencyFilterKeepsOnlyEmergencyService()
    {
        await using var server = await StandIn.Start();
        var api = new Api("test");

        // The spaces and lower case here are matched against results whose City reads exactly
        // "Berlin".
        var all = await VetSearch.Search(api, " berlin ", emergency: false);
        var emergency = await VetSearch.Search(api, "berlin", emergency: true);

        Assert.True(all.Count > emergency.Count);
        Assert.All(all, v => Assert.Equal("Berlin", v.City));
        Assert.NotEmpty(emergency);
        Assert.All(emergency, v => Assert.True(v.Emergency));
        // An empty query capped by limit 1 must still return exactly one practice.
        Assert.Single(await VetSearch.Search(api, "", false, limit: 1));
    }
}
