using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Brarovo.Front.Api.Arrivals.Settings;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Arrivals.Tests
{
    [Collection("plugin")]
    public sealed class SettingsTests
    {
        private readonly PluginFixture fixture;

        public SettingsTests(PluginFixture fixture) => this.fixture = fixture;

        [Fact]
        public void TheSettingsFileIsCreatedWithDefaultsThenReadBackWithItsChangedValues()
        {
            // The folder starts with no app.config, so Load is expected to create one holding the
            // defaults.
            var configs = Directory.CreateDirectory(Path.Combine(fixture.Root, "fresh-" + Guid.NewGuid().ToString("N"))).FullName;
            var created = AppSettingsProvider.Load(configs);
            var file = Path.Combine(configs, "app.config");
            Assert.Equal("http://*:9114", created.ServiceAddress);
            // The created file spells out each key with its default, which allows the values to be
            // edited by plain text replacement below.
            Assert.Contains("key=\"LogDebug\" value=\"False\"", File.ReadAllText(file));

            // Both values are changed in the raw text, and the second Load must read the new
            // values back.
            File.WriteAllText(file, File.ReadAllText(file)
                .Replace("http://*:9114", "http://localhost:9200")
                .Replace("key=\"LogDebug\" value=\"False\"", "key=\"LogDebug\" value=\"True\""));
            var changed = AppSettingsProvider.Load(configs);
            Assert.Equal("http://localhost:9200", changed.ServiceAddress);
            Assert.True(changed.LogDebug);
        }

        [Fact]
        public void ABrokenSettingsFileIsBackedUpAndDefaultsAreUsed()
        {
            var configs = Directory.CreateDirectory(Path.Combine(fixture.Root, "broken-" + Guid.NewGuid().ToString("N"))).FullName;
            var file = Path.Combine(configs, "app.config");
            // Cut-off XML that cannot be parsed.
            File.WriteAllText(file, "<configuration><appSettings>");

            var settings = AppSettingsProvider.Load(configs);

            Assert.Equal("http://*:9114", settings.ServiceAddress);
            // The broken text is kept unchanged in app.config.bak, and a new file with the
            // defaults takes its place.
            Assert.Equal("<configuration><appSettings>", File.ReadAllText(file + ".bak"));
            Assert.Contains("ServiceAddress", File.ReadAllText(file));
        }

        [Fact]
        public async Task TerminalSettingsFromTheCloudAreSavedToDataJsonWithTheirResources()
        {
            var image = new byte[] { 137, 80, 78, 71, 7, 7, 7 };
            (await fixture.Http.PutAsync(fixture.Cloud.Address + "upload/theme/background.png", new ByteArrayContent(image))).EnsureSuccessStatusCode();
            fixture.Cloud.PutTerminalSettings(fixture.Host.Terminal.Id, JObject.Parse(
                $"{{\"revision\":7,\"data\":{{\"theme\":\"night\"}},\"files\":[\"{fixture.Cloud.Address}files/theme/background.png\"]}}"));

            var dataJson = Path.Combine(fixture.Root, "data", "data.json");
            JObject saved = null;
            // data.json is polled up to 100 times at 100 ms until its Revision is 7; an empty
            // file, as seen while it is being rewritten, counts as not saved yet.
            for (var i = 0; i < 100 && (long?)saved?["Revision"] != 7; i++)
            {
                await Task.Delay(100);
                var text = File.ReadAllText(dataJson);
                saved = text.Length > 0 ? JObject.Parse(text) : null;
            }

            // The stored keys are capitalised, Revision and Data, unlike the cloud's revision and
            // data.
            Assert.Equal("night", (string)saved["Data"]["theme"]);
            // The resource id is the file's path on the cloud, so the downloaded file is served
            // back under that path.
            var resource = await fixture.Http.GetAsync("api/resources/getResourceById?resourceId=/files/theme/background.png");
            Assert.Equal(image, await resource.Content.ReadAsByteArrayAsync());
        }
    }
}
