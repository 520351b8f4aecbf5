using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Brarovo.Front.Api.Arrivals.Services;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Arrivals.Tests
{
    [Collection("plugin")]
    public sealed class HostEventsTests
    {
        /// <summary>
        /// The notifications are published under this key, and the log message checked for the
        /// empty body embeds it.
        /// </summary>
        private const string BalancerKey = "Brarovo.Front.Api.KDSBalancePlugin.Data";
        private readonly PluginFixture fixture;

        public HostEventsTests(PluginFixture fixture) => this.fixture = fixture;

        [Fact]
        public async Task ABalancerEntryMarkedClearTakesItsOrderOffTheScreenAtTheNextChangeAndAPlainOneLeavesIt()
        {
            var cleared = fixture.Host.PutOrder(520, OrderStatus.New, "Common", KitchenOrderItemProcessingStatus.Processing1);
            var kept = fixture.Host.PutOrder(521, OrderStatus.New, "Common", KitchenOrderItemProcessingStatus.Processing1);
            // Waiting for the first order to reach the screen means its later disappearance can
            // only come from the Clear entry, not from an order that was never shown.
            await fixture.Http.WaitForOrder(520, null, o => o != null);

            // Balancer entries are keyed by the kitchen order the host created for an order, so
            // that id is looked up from the host rather than taken from the order.
            fixture.Host.PublishExternalNotification(BalancerKey, $"{{\"KitchenOrderId\":\"{fixture.Host.TryGetKitchenOrderByOrder(cleared).Id}\",\"Clear\":true}}");
            fixture.Host.PublishExternalNotification(BalancerKey, $"{{\"KitchenOrderId\":\"{fixture.Host.TryGetKitchenOrderByOrder(kept).Id}\",\"State\":2}}");
            // An empty body is expected to be written to the log together with the key, as the
            // next assertion checks.
            fixture.Host.PublishExternalNotification(BalancerKey, "");
            Assert.Contains("Empty body: " + BalancerKey, fixture.Log.ToString());

            // This unrelated order only triggers the next change; since the clear takes effect
            // only then, 520 would stay on the screen without it.
            fixture.Host.PutOrder(522, OrderStatus.New, "Common", KitchenOrderItemProcessingStatus.Processing1);
            await fixture.Http.WaitForOrder(520, null, o => o == null);
            // 521's entry carried a State but no Clear, so it must still be found after the same
            // change.
            Assert.NotNull(await fixture.Http.FindOrder(521, null));
        }

        [Fact]
        public void AnOpeningCafeSessionDropsOutdatedBalancerEntriesFromTheStorageFileAndKeepsFreshOnes()
        {
            // The notification carries only the id, and the test expects it to be kept as fresh;
            // the fixture seeded the storage file with OutdatedBalancerEntry, which is dated in
            // the past.
            var fresh = Guid.NewGuid();
            fixture.Host.PublishExternalNotification(BalancerKey, $"{{\"KitchenOrderId\":\"{fresh}\"}}");

            fixture.Host.OpenCafeSession();

            // The file is read as soon as OpenCafeSession returns, so the pruned list is expected
            // to be on disk by then; each entry's KitchenOrderId is cast to Guid.
            var stored = JArray.Parse(File.ReadAllText(Path.Combine(fixture.Root, "data", "externalData.json")))
                .Select(entry => (Guid)entry["KitchenOrderId"]).ToList();
            Assert.Contains(fresh, stored);
            Assert.DoesNotContain(fixture.OutdatedBalancerEntry, stored);
        }

        [Fact]
        public async Task DigitalVoiceIsToldTheRevisionAfterCloudSettingsAndAfterAChangedScreenSetting()
        {
            // A BlockingCollection lets the test wait, with a timeout, for calls the plug-in makes
            // from its own threads.
            var calls = new BlockingCollection<string>();
            // The handler records each request body and answers null.
            fixture.Host.RegisterOtherPluginOperation(ExternalOperationService.DigitalVoiceServiceName, ExternalOperationService.ArrivalsSettingsChangedMethod,
                request => { calls.Add(request); return null; });

            fixture.Cloud.PutTerminalSettings(fixture.Host.Terminal.Id, JObject.Parse("{\"revision\":31,\"data\":{},\"files\":[]}"));
            string call;
            // Calls from earlier settings changes by other tests may already be queued, so takes
            // repeat until one carries revision 31; each take waits up to ten seconds and fails
            // the test if nothing arrives.
            do Assert.True(calls.TryTake(out call, 10000), "no call with the cloud settings' revision");
            while ((long)JObject.Parse(call)["revision"] != 31);
            // Draining what is left means the next take can only be the call caused by the
            // screen-settings post.
            while (calls.TryTake(out _)) { }

            // A random displayId guarantees the screen setting really changes on every run.
            await fixture.Http.PostScreenSettings("{\"displayId\":\"voice-" + Guid.NewGuid().ToString("N") + "\",\"areas\":[]}");
            Assert.True(calls.TryTake(out var afterScreen, 10000), "no call after the screen settings");
            // The call made after the screen change still reports the revision of the cloud
            // settings, 31.
            Assert.Equal(31, (long)JObject.Parse(afterScreen)["revision"]);
        }

        [Fact]
        public async Task ADishPriceIsTheProductsOrItsSizesAndEmptyForAnUnknownOrMalformedId()
        {
            Guid product = Guid.NewGuid(), large = Guid.NewGuid(), small = Guid.NewGuid();
            fixture.Host.PutProduct(product, "Latte", 4.5m);
            fixture.Host.PutProductSize(large, "Large");
            fixture.Host.PutProductSize(small, "Small");
            fixture.Host.PutSizePrice(product, large, 5.25m);

            // This route answers a plain string rather than JSON.
            Task<string> Price(string query) => fixture.Http.GetStringAsync("api/resources/getDishPrice?" + query);
            Assert.Equal("4.5", await Price($"itemId={product}"));
            // A size given with its product as parentId gets the size's own price, 5.25.
            Assert.Equal("5.25", await Price($"itemId={large}&parentId={product}"));
            // No price was put for Small on this product, so the product's own 4.5 is expected.
            Assert.Equal("4.5", await Price($"itemId={small}&parentId={product}"));
            Assert.Equal("", await Price($"itemId={Guid.NewGuid()}"));
            // An id that is not a Guid also gives an empty answer instead of an error.
            Assert.Equal("", await Price("itemId=latte"));
        }
    }
}
