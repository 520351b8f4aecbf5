using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Brarovo.Front.Api.StandIn;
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

            var answer = Call("PlaySound", JsonConvert.SerializeObject(new { SoundFilePath = file, Code = "d1", OrderId = "o1" }));
            Assert.True((bool)answer["accepted"]);

            var audioId = Regex.Match(fixture.Log.ToString(), @"registered audioId=([^,]+), url=[^,]+, file=" + Regex.Escape(file)).Groups[1].Value;
            var served = await fixture.Http.GetAsync("api/sound/" + audioId);
            Assert.Equal(HttpStatusCode.OK, served.StatusCode);
            Assert.Equal(bytes, await served.Content.ReadAsByteArrayAsync());
            Assert.Equal(HttpStatusCode.NotFound, (await fixture.Http.GetAsync("api/sound/unknown")).StatusCode);
        }

        [Fact]
        public void PlaySoundRefusesAnEmptyRequestOrAMissingFile()
        {
            Assert.Equal("InvalidRequest", (string)Call("PlaySound", "{}")["errorCode"]);
            Assert.Equal("InvalidRequest", (string)Call("PlaySound", "null")["errorCode"]);
            Assert.Equal("PlayFailed", (string)Call("PlaySound", "{\"SoundFilePath\":\"/no/such/file.mp3\"}")["errorCode"]);
        }

        [Fact]
        public void PlaySoundSettingsReturnsTheSettingsAsJson()
        {
            var settings = Call("PlaySoundSettings", "{}");
            Assert.Null(settings["errorCode"]);
            Assert.NotNull(settings["displays"]);
        }
    }
}
