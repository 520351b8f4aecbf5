using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.Arrivals.Settings;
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
            // The answer carries the kitchen status as the enum's name.
            Assert.Equal("Processing1", (string)(await fixture.Http.WaitForOrder(501, null, o => o != null))["kitchenStatus"]);

            fixture.Host.PutOrder(501, OrderStatus.New, "Common", KitchenOrderItemProcessingStatus.Processed);
            // Putting the same number again updates the existing order; the change reaches the
            // screen asynchronously, so it is polled for.
            await fixture.Http.WaitForOrder(501, null, o => (string)o?["kitchenStatus"] == "Processed");

            fixture.Host.PutOrder(501, OrderStatus.Deleted, "Common", KitchenOrderItemProcessingStatus.Processed);
            // A deleted order drops out of the answer rather than being shown with a deleted
            // status.
            await fixture.Http.WaitForOrder(501, null, o => o == null);
        }

        [Fact]
        public async Task AConnectedScreenIsToldThroughTheHubWhenAnOrderChanges()
        {
            // Handlers are added before StartAsync so that no message arrives before they exist.
            var connection = fixture.ScreenConnection();
            // Each message releases one permit and each WaitAsync consumes one, so the two waits
            // count two separate updates.
            var updates = new SemaphoreSlim(0);
            connection.On<JObject>("ArrivalsScreenUpdated", _ => updates.Release());
            await connection.StartAsync();
            try
            {
                // The update sent on connect has to be consumed first; otherwise the second wait
                // could pass on it without any update for the new order.
                Assert.True(await updates.WaitAsync(5000), "no update on connect");
                fixture.Host.PutOrder(504, OrderStatus.New, "Common", KitchenOrderItemProcessingStatus.Processing1);
                Assert.True(await updates.WaitAsync(5000), "no update for the new order");
            }
            finally
            {
                // Runs in finally so the connection stops even when an assertion fails.
                await connection.DisposeAsync();
            }
        }

        [Fact]
        public async Task AnOrderThatTheDisplaysTypeFilterHidesIsLeftOutOfThatDisplay()
        {
            // In Show mode with one value, only matching order types stay on this display; the
            // value is lower case while the order's type is DeliveryByCourier, so the test expects
            // the match to ignore case.
            var settings = "{\"displayId\":\"only-delivery\",\"orderTypes\":{\"mode\":\"Show\",\"values\":[\"deliverybycourier\"]}," +
                "\"areas\":[{\"uuid\":\"a1\",\"statusType\":\"Kitchen\",\"statuses\":[\"Processing1\"]}]}";
            await fixture.Http.PostScreenSettings(settings);

            fixture.Host.PutOrder(502, OrderStatus.New, "Common", KitchenOrderItemProcessingStatus.Processing1);
            fixture.Host.PutOrder(503, OrderStatus.New, "DeliveryByCourier", KitchenOrderItemProcessingStatus.Processing1);
            // Both orders are awaited first, 503 on the filtered display and 502 on all displays,
            // so a null for 502 afterwards means it was filtered out, not just late.
            await fixture.Http.WaitForOrder(503, "only-delivery", o => o != null);
            await fixture.Http.WaitForOrder(502, null, o => o != null);
            Assert.Null(await fixture.Http.FindOrder(502, "only-delivery"));
        }

        [Fact]
        public async Task ADeliveryOrderShowsItsDeliveryDataAndMovesBetweenAreasOfDeliveryStatuses()
        {
            // Two areas keyed by delivery status, so the order should move from one to the other
            // as its delivery status changes.
            await fixture.Http.PostScreenSettings("{\"displayId\":\"by-delivery\",\"areas\":[" +
                "{\"uuid\":\"cooking\",\"statusType\":\"Delivery\",\"statuses\":[\"CookingStarted\"]}," +
                "{\"uuid\":\"onway\",\"statusType\":\"Delivery\",\"statuses\":[\"OnWay\"]}]}");
            // The assertions below expect delivery, client, phone and courier to show as
            // deliveryStatus, clientName, clientPhoneNumber and courierName.
            var details = new Dictionary<string, string> { ["delivery"] = "CookingStarted", ["client"] = "Ann", ["phone"] = "+100", ["courier"] = "Bob" };
            fixture.Host.PutOrder(510, OrderStatus.Bill, "DeliveryByCourier", details, KitchenOrderItemProcessingStatus.Processing1);

            var order = await fixture.Http.WaitForOrder(510, null, o => o != null);
            Assert.True((bool)order["isDelivery"]);
            Assert.Equal(("CookingStarted", "Ann", "+100", "Bob"),
                ((string)order["deliveryStatus"], (string)order["clientName"], (string)order["clientPhoneNumber"], (string)order["courierName"]));
            // Area membership is polled because the areas are filled only after the order arrives.
            await OrderJson.Eventually(async () => (await AreaNumbers("by-delivery", "cooking")).Contains(510), () => "order 510 never reached the cooking area");

            // This put gives only the delivery status, and the test expects that to be enough to
            // move the order.
            fixture.Host.PutOrder(510, OrderStatus.Bill, "DeliveryByCourier", new Dictionary<string, string> { ["delivery"] = "OnWay" }, KitchenOrderItemProcessingStatus.Processing1);
            await OrderJson.Eventually(async () => (await AreaNumbers("by-delivery", "onway")).Contains(510), () => "order 510 never reached the on-way area");
            // Once the order is in onway it must also have left cooking, so an order sits in one
            // area at a time.
            Assert.DoesNotContain(510, await AreaNumbers("by-delivery", "cooking"));
        }

        [Fact]
        public async Task TableSourceAndExternalNumberShowAndADisplayOfOneTableLeavesOtherOrdersOut()
        {
            // The table filter in Show mode keeps only orders of table 7 on this display.
            await fixture.Http.PostScreenSettings("{\"displayId\":\"table-7\",\"tables\":{\"mode\":\"Show\",\"values\":[\"7\"]}," +
                "\"areas\":[{\"uuid\":\"a1\",\"statuses\":[\"Processing1\"]}]}");
            var details = new Dictionary<string, string> { ["table"] = "7", ["source"] = "kiosk", ["externalNumber"] = "E12" };
            fixture.Host.PutOrder(511, OrderStatus.New, "Common", details, KitchenOrderItemProcessingStatus.Processing1);
            fixture.Host.PutOrder(512, OrderStatus.New, "Common", KitchenOrderItemProcessingStatus.Processing1);

            var shown = await fixture.Http.WaitForOrder(511, "table-7", o => o != null);
            // table, source and externalNumber are expected to show as tableNumber, sourceName and
            // externalNumber.
            Assert.Equal(("7", "kiosk", "E12"), ((string)shown["tableNumber"], (string)shown["sourceName"], (string)shown["externalNumber"]));
            // As with the type filter, 512 is awaited on all displays before its absence from
            // table-7 is checked.
            await fixture.Http.WaitForOrder(512, null, o => o != null);
            Assert.Null(await fixture.Http.FindOrder(512, "table-7"));
        }

        [Fact]
        public async Task AnOrderOfACustomerShowsTheCustomersNameAndMainPhone()
        {
            // Of the two listed phones, the test expects 222, the one with the trailing star, to
            // be shown without the star even though it comes second.
            fixture.Host.PutOrder(513, OrderStatus.New, "Common", new Dictionary<string, string> { ["customer"] = "Carl", ["customerPhones"] = "111,222*" });

            var order = await fixture.Http.WaitForOrder(513, null, o => o != null);
            Assert.Equal(("Carl", "222"), ((string)order["clientName"], (string)order["clientPhoneNumber"]));
        }

        [Fact]
        public async Task AnOrderWithPickupCellDataShowsItsBoxAndCabinet()
        {
            // The cells text is JSON stored under PickupCellsSettings.DefaultExternalDataKey; num
            // and cabinet_num should show as boxNum and cabinetNum, with PickupCells.IsActive set
            // to True in the fixture's app.config.
            var cells = "{\"cells\":[{\"num\":\"3\",\"cabinet_num\":\"A1\"}]}";
            fixture.Host.PutOrder(514, OrderStatus.New, "Common", new Dictionary<string, string> { [PickupCellsSettings.DefaultExternalDataKey] = cells });

            var order = await fixture.Http.WaitForOrder(514, null, o => o != null);
            Assert.Equal(("3", "A1"), ((string)order["boxNum"], (string)order["cabinetNum"]));
        }

        [Fact]
        public async Task AKitchenOrderOfAnotherGroupStaysOffTheScreenWhileShowKitchenOrderFromAllGroupIsFalse()
        {
            // 515 exists only as a kitchen order, of another group, with no front order put for
            // it.
            fixture.Host.PutKitchenOrder(515, KitchenOrderItemProcessingStatus.Processing2);
            fixture.Host.PutOrder(516, OrderStatus.New, "Common", KitchenOrderItemProcessingStatus.Processing1);

            // Awaiting 516 makes sure the host's changes were processed before 515 is checked for
            // absence.
            await fixture.Http.WaitForOrder(516, null, o => o != null);
            Assert.Null(await fixture.Http.FindOrder(515, null));
        }

        /// <summary>
        /// Reads the display's areas object, keyed by area uuid, and lists the order numbers in the
        /// given area; a missing areas object or area makes it throw rather than return an empty
        /// list.
        /// </summary>
        private async Task<List<int>> AreaNumbers(string displayId, string area) =>
            (await fixture.Http.GetOrders(displayId))["areas"][area].Select(o => (int)o["number"]).ToList();
    }

    /// <summary>
    /// Extension helpers over HttpClient and JToken, used by the test classes of the collection.
    /// </summary>
    internal static class OrderJson
    {
        /// <summary>
        /// Scans the orders in sequence and returns the first whose number equals the given one, or
        /// null; an order without a number reads as null and never matches.
        /// </summary>
        public static JToken FirstOrDefaultNumber(this JToken orders, int number)
        {
            foreach (var order in orders)
                if ((int?)order["number"] == number) return order;
            return null;
        }

        /// <summary>
        /// EnsureSuccessStatusCode makes a refused settings post fail the test at once.
        /// </summary>
        public static async Task PostScreenSettings(this HttpClient http, string settings) =>
            (await http.PostAsync("api/screenSettings/updateScreenSettings", new StringContent(settings, Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();

        /// <summary>The orders answer of a display, or of all displays when displayId is null.</summary>
        public static async Task<JObject> GetOrders(this HttpClient http, string displayId = null) =>
            JObject.Parse(await http.GetStringAsync("api/orders/getorders" + (displayId == null ? "" : "?displayId=" + displayId)));

        /// <summary>
        /// The null-conditional covers an answer with no orders array, which then reads as not
        /// found.
        /// </summary>
        public static async Task<JToken> FindOrder(this HttpClient http, int number, string displayId) =>
            (await http.GetOrders(displayId))["orders"]?.FirstOrDefaultNumber(number);

        /// <summary>Polls the condition for five seconds; the failure names what never happened.</summary>
        public static async Task Eventually(Func<Task<bool>> condition, Func<string> never)
        {
            // 50 tries separated by 100 ms delays give the five seconds, plus the time the
            // condition calls themselves take.
            for (var i = 0; i < 50; i++)
            {
                if (await condition()) return;
                await Task.Delay(100);
            }
            // The message is built only on failure, so it can describe the last state seen.
            Assert.Fail(never());
        }

        public static async Task<JToken> WaitForOrder(this HttpClient http, int number, string displayId, Func<JToken, bool> until)
        {
            // Each poll assigns its value to order, so success returns the value that met the
            // condition and a failure message shows the last one polled.
            JToken order = null;
            await Eventually(async () => until(order = await http.FindOrder(number, displayId)),
                () => $"order {number} never reached the expected state; last seen: {order}");
            return order;
        }
    }
}
