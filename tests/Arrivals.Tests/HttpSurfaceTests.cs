using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Arrivals.Tests
{
    [Collection("plugin")]
    public sealed class HttpSurfaceTests
    {
        private readonly PluginFixture fixture;

        public HttpSurfaceTests(PluginFixture fixture) => this.fixture = fixture;

        [Fact]
        public async Task AResourceOfTheDataFolderIsServedByteForByteAndServiceFilesAreNot()
        {
            // The bytes are compared exactly, so any text handling or re-encoding on the way would
            // fail the test.
            var bytes = new byte[] { 137, 80, 78, 71, 1, 2, 3, 250 };
            File.WriteAllBytes(Path.Combine(fixture.Root, "data", "logo.png"), bytes);

            var found = await fixture.Http.GetAsync("api/resources/getResourceById?resourceId=logo.png");
            Assert.Equal(HttpStatusCode.OK, found.StatusCode);
            // The media type is expected to follow from the .png extension.
            Assert.Equal("image/png", found.Content.Headers.ContentType.MediaType);
            Assert.Equal(bytes, await found.Content.ReadAsByteArrayAsync());

            // data.json sits in the same folder but must not be served; a file that does not exist
            // also gives 404 rather than an error.
            Assert.Equal(HttpStatusCode.NotFound, (await fixture.Http.GetAsync("api/resources/getResourceById?resourceId=data.json")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await fixture.Http.GetAsync("api/resources/getResourceById?resourceId=missing.png")).StatusCode);
        }

        [Fact]
        public async Task TheBareApiRouteAnswers()
        {
            var mex = await fixture.Http.GetAsync("api");
            Assert.Equal(HttpStatusCode.OK, mex.StatusCode);
            // The answer is only checked for the plug-in's namespace in its body.
            Assert.Contains("Brarovo.Front.Api.Arrivals", await mex.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task AClientLogPostLandsInThePluginLog()
        {
            var posted = await fixture.Http.PostAsync("api/clientLogger/log",
                new StringContent("{\"level\":\"error\",\"data\":\"client says hello\"}", Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.OK, posted.StatusCode);
            // The fixture captures the plug-in log in a StringWriter, so the posted data text can
            // be searched for directly.
            Assert.Contains("client says hello", fixture.Log.ToString());
        }

        [Fact]
        public async Task AScreenshotWithoutDataIsRefused()
        {
            // A screenshotId with no screenshot field must be refused with 400.
            var posted = await fixture.Http.PostAsync("api/screenshot/save",
                new StringContent("{\"screenshotId\":\"s1\"}", Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.BadRequest, posted.StatusCode);
        }

        [Fact]
        public async Task APostedScreenshotIsStoredOnTheImageHostAndItsLinkSentToTheCloud()
        {
            var image = new byte[] { 137, 80, 78, 71, 4, 5, 6 };
            // The image travels as a data URL carrying base64 content, together with the display
            // code that the cloud payload must repeat.
            var posted = await fixture.Http.PostAsync("api/screenshot/save", new StringContent(
                $"{{\"screenshotId\":\"s2\",\"screenshot\":\"data:image/png;base64,{Convert.ToBase64String(image)}\",\"resolution\":\"1920x1080\",\"displayCode\":\"d1\"}}",
                Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.OK, posted.StatusCode);

            // Single also asserts that exactly one post went to the screenshot route.
            var sent = JObject.Parse(fixture.Cloud.Posted.Single(p => p.Route == "api/internal/arrivals/terminal/screenshot").Body);
            Assert.Equal("d1", (string)sent["displayCode"]);
            // screenshotUrl is absolute, so HttpClient ignores BaseAddress and fetches the stored
            // bytes from the image host.
            Assert.Equal(image, await fixture.Http.GetByteArrayAsync((string)sent["screenshotUrl"]));
        }

        [Fact]
        public async Task ScreenSettingsWithoutABodyGetTheErrorTheControllerGives()
        {
            var posted = await fixture.Http.PostAsync("api/screenSettings/updateScreenSettings",
                new StringContent("", Encoding.UTF8, "application/json"));
            // An empty body gives 500 from the controller, not 400, and the test pins that
            // behaviour.
            Assert.Equal(HttpStatusCode.InternalServerError, posted.StatusCode);
        }
    }
}
