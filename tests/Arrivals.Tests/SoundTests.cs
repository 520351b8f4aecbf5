using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Brarovo.Front.Api.StandIn;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Arrivals.Tests
{
    [Collection("plugin")]
    public sealed class SoundTests
    {
        private const string Service = "Brarovo.Front.Api.DigitalSignage.Arrivals";
        private readonly PluginFixture fixture;

        public SoundTests(PluginFixture fixture) => this.fixture = fixture;

        private JObject Call(string method, string request) =>
            JObject.Parse(fixture.Host.CallExternalOperation<string, string>(FrontHost.PluginModuleId, Service, method, request));

        [Fact]
        public async Task PlaySoundSendsTheFileToTheScreensAndTheSoundRouteServesIt()
        {
            var file = Path.Combine(fixture.Root, "data", "ready.mp3");
            var bytes = new byte[] { 73, 68, 51, 4, 0, 9, 8, 7 };
            File.WriteAllBytes(file, bytes);
            var connection = fixture.ScreenConnection();
            // The first hub message completes the task; TrySetResult ignores any later ones.
            var played = new TaskCompletionSource<(string DisplayCode, string Url, string OrderId)>();
            // The message has five string arguments; audioId and kitchenOrderId are not checked.
            connection.On<string, string, string, string, string>("PlaySound",
                (audioId, displayCode, url, orderId, kitchenOrderId) => played.TrySetResult((displayCode, url, orderId)));
            await connection.StartAsync();
            try
            {
                // The request's Code is expected to come back as the message's displayCode, and
                // its OrderId as orderId.
                var answer = Call("PlaySound", JsonConvert.SerializeObject(new { SoundFilePath = file, Code = "d1", OrderId = "o1" }));
                Assert.True((bool)answer["accepted"]);

                // WaitAsync throws a timeout after five seconds if no message came.
                var sent = await played.Task.WaitAsync(TimeSpan.FromSeconds(5));
                Assert.Equal(("d1", "o1"), (sent.DisplayCode, sent.OrderId));
                // The leading slash is trimmed so the URL is resolved as a relative path under
                // BaseAddress.
                var served = await fixture.Http.GetAsync(sent.Url.TrimStart('/'));
                Assert.Equal(HttpStatusCode.OK, served.StatusCode);
                Assert.Equal(bytes, await served.Content.ReadAsByteArrayAsync());
                // A sound id the plug-in does not know gives 404.
                Assert.Equal(HttpStatusCode.NotFound, (await fixture.Http.GetAsync("api/sound/unknown")).StatusCode);
            }
            finally
            {
                await connection.DisposeAsync();
            }
        }

        [Fact]
        public void PlaySoundRefusesAnEmptyRequestOrAMissingFile()
        {
            Assert.Equal("InvalidRequest", (string)Call("PlaySound", "{}")["errorCode"]);
            // A JSON null request is refused the same way as an empty object.
            Assert.Equal("InvalidRequest", (string)Call("PlaySound", "null")["errorCode"]);
            // A well-formed request whose file does not exist fails with PlayFailed rather than
            // InvalidRequest.
            Assert.Equal("PlayFailed", (string)Call("PlaySound", "{\"SoundFilePath\":\"/no/such/file.mp3\"}")["errorCode"]);
        }

        [Fact]
        public void PlaySoundSettingsReturnsTheSettingsAsJson()
        {
            var settings = Call("PlaySoundSettings", "{}");
            // A successful answer carries no errorCode.
            Assert.Null(settings["errorCode"]);
            Assert.NotNull(settings["displays"]);
        }
    }
}
