using System;
using System.IO;
using Brarovo.Front.Api.Arrivals.Settings;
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
            var configs = Directory.CreateDirectory(Path.Combine(fixture.Root, "fresh-" + Guid.NewGuid().ToString("N"))).FullName;
            var created = AppSettingsProvider.Load(configs);
            var file = Path.Combine(configs, "app.config");
            Assert.Equal("http://*:9114", created.ServiceAddress);
            Assert.Contains("key=\"LogDebug\" value=\"False\"", File.ReadAllText(file));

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
            File.WriteAllText(file, "<configuration><appSettings>");

            var settings = AppSettingsProvider.Load(configs);

            Assert.Equal("http://*:9114", settings.ServiceAddress);
            Assert.Equal("<configuration><appSettings>", File.ReadAllText(file + ".bak"));
            Assert.Contains("ServiceAddress", File.ReadAllText(file));
        }
    }
}
