/*
 * Checks, through the shared plugin fixture, that two web hosts start, registered cloud services
 * survive the second start, and the orders route answers both on the fixture's client and on a
 * separate legacy port that also serves the arrivals screen page.
 */
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Brarovo.Front.Api.CloudApi.Client;
using Xunit;

namespace Arrivals.Tests
{
    [Collection("plugin")]
    public sealed class StartTests
    {
        private readonly PluginFixture fixture;

        public StartTests(PluginFixture fixture) => this.fixture = fixture;

        [Fact]
        public async Task BothHostsStartAndTheApiRoutesAnswer()
        {
            // Exactly two start messages are expected, one per host.
            Assert.Equal(2, Occurrences(fixture.Log.ToString(), "Web.api host successfully started."));
            // The second host's start leaves the cloud services that the first registered in place.
            Assert.NotNull(CloudContext.Factory);

            var orders = await fixture.Http.GetAsync("api/orders/getorders");
            Assert.Equal(HttpStatusCode.OK, orders.StatusCode);
            // Lower-casing the body lets the check pass whatever casing the JSON key uses.
            Assert.Contains("\"orders\"", (await orders.Content.ReadAsStringAsync()).ToLowerInvariant());

            using var legacy = new HttpClient();
            // A fresh client is used because the legacy host listens on its own port, outside the
            // fixture client's base address.
            var legacyOrders = await legacy.GetAsync($"http://localhost:{fixture.LegacyPort}/api/orders/getorders");
            Assert.Equal(HttpStatusCode.OK, legacyOrders.StatusCode);
            Assert.Contains("<title>Arrivals screen</title>", await legacy.GetStringAsync($"http://localhost:{fixture.LegacyPort}/"));
            Assert.Contains("ArrivalsScreenApp launch disabled.", fixture.Log.ToString());
        }

        /// <summary>
        /// Counts non-overlapping matches from the length removed, e.g. text "abab" and part "ab"
        /// give (4 − 0) / 2 = 2.
        /// </summary>
        private static int Occurrences(string text, string part) => (text.Length - text.Replace(part, "").Length) / part.Length;
    }
}
