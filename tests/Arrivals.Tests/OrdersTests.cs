using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Arrivals.Tests
{
    [Collection("plugin")]
    public sealed class OrdersTests
    {
        private readonly PluginFixture fixture;

        public OrdersTests(PluginFixture fixture) => this.fixture = fixture;

        [Fact]
        public async Task AHostOrderReachesTheScreenMovesOnWithItsKitchenStatusAndLeavesWhenDeleted()
        {
            fixture.Host.PutOrder(501, OrderStatus.New, "Common", KitchenOrderItemProcessingStatus.Processing1);
            Assert.Equal("Processing1", (string)(await WaitForOrder(501, null, o => o != null))["kitchenStatus"]);

            fixture.Host.PutOrder(501, OrderStatus.New, "Common", KitchenOrderItemProcessingStatus.Processed);
            await WaitForOrder(501, null, o => (string)o?["kitchenStatus"] == "Processed");

            fixture.Host.PutOrder(501, OrderStatus.Deleted, "Common", KitchenOrderItemProcessingStatus.Processed);
            await WaitForOrder(501, null, o => o == null);
        }

        [Fact]
        public async Task AConnectedScreenIsToldThroughTheHubWhenAnOrderChanges()
        {
            var connection = fixture.ScreenConnection();
            var updates = new SemaphoreSlim(0);
            connection.On<JObject>("ArrivalsScreenUpdated", _ => updates.Release());
            await connection.StartAsync();
            try
            {
                Assert.True(await updates.WaitAsync(5000), "no update on connect");
                fixture.Host.PutOrder(504, OrderStatus.New, "Common", KitchenOrderItemProcessingStatus.Processing1);
                Assert.True(await updates.WaitAsync(5000), "no update for the new order");
            }
            finally
            {
                await connection.DisposeAsync();
            }
        }

        [Fact]
        public async Task AnOrderThatTheDisplaysTypeFilterHidesIsLeftOutOfThatDisplay()
        {
            var settings = "{\"displayId\":\"only-delivery\",\"orderTypes\":{\"mode\":\"Show\",\"values\":[\"deliverybycourier\"]}," +
                "\"areas\":[{\"uuid\":\"a1\",\"statusType\":\"Kitchen\",\"statuses\":[\"Processing1\"]}]}";
            var posted = await fixture.Http.PostAsync("api/screenSettings/updateScreenSettings", new StringContent(settings, Encoding.UTF8, "application/json"));
            posted.EnsureSuccessStatusCode();

            fixture.Host.PutOrder(502, OrderStatus.New, "Common", KitchenOrderItemProcessingStatus.Processing1);
            fixture.Host.PutOrder(503, OrderStatus.New, "DeliveryByCourier", KitchenOrderItemProcessingStatus.Processing1);
            await WaitForOrder(503, "only-delivery", o => o != null);
            await WaitForOrder(502, null, o => o != null);
            Assert.Null(await FindOrder(502, "only-delivery"));
        }

        private async Task<JToken> WaitForOrder(int number, string displayId, System.Func<JToken, bool> until)
        {
            JToken order = null;
            for (var i = 0; i < 50; i++)
            {
                order = await FindOrder(number, displayId);
                if (until(order)) return order;
                await Task.Delay(100);
            }
            Assert.Fail($"order {number} never reached the expected state; last seen: {order}");
            return null;
        }

        private async Task<JToken> FindOrder(int number, string displayId)
        {
            var body = await fixture.Http.GetStringAsync("api/orders/getorders" + (displayId == null ? "" : "?displayId=" + displayId));
            return JObject.Parse(body)["orders"]?.FirstOrDefaultNumber(number);
        }
    }

    internal static class OrderJson
    {
        public static JToken FirstOrDefaultNumber(this JToken orders, int number)
        {
            foreach (var order in orders)
                if ((int?)order["number"] == number) return order;
            return null;
        }
    }
}
