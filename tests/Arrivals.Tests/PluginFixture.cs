using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Brarovo.Front.Api.Arrivals;
using Brarovo.Front.Api.StandIn;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace Arrivals.Tests
{
    /// <summary>
    /// One plug-in per test run, started as the host starts it: the plug-in keeps process-wide
    /// state (settings, screen, one-time start-up), so every test that needs it shares this one.
    /// </summary>
    public sealed class PluginFixture : IDisposable
    {
        public PluginFixture()
        {
            Root = Path.Combine(Path.GetTempPath(), "arrivals-tests-" + Guid.NewGuid().ToString("N"));
            // TextWriter.Synchronized lets plug-in threads write to the log while tests read it
            // with ToString.
            Log = new StringWriter();
            Host = new FrontHost(Path.Combine(Root, "configs"), Path.Combine(Root, "data"), TextWriter.Synchronized(Log));
            Host.Install();
            Port = FreePort();
            LegacyPort = FreePort();
            Cloud = new CloudServer($"http://localhost:{FreePort()}");
            Environment.SetEnvironmentVariable("CLOUD_API_ADDRESS", Cloud.Address);
            // The one-second call timeout and one-second update interval are short next to the
            // tests' five-second polling.
            File.WriteAllText(Path.Combine(Root, "configs", "app.config"),
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><appSettings>" +
                $"<add key=\"ServiceAddress\" value=\"http://localhost:{Port}\" />" +
                $"<add key=\"LegacyServiceAddress\" value=\"http://localhost:{LegacyPort}\" />" +
                $"<add key=\"ImagesServiceAddress\" value=\"{Cloud.Address}\" />" +
                "<add key=\"DefaultCallTimeout\" value=\"00:00:01\" />" +
                "<add key=\"UpdateFrequencyInSeconds\" value=\"00:00:01\" />" +
                "<add key=\"PickupCells.IsActive\" value=\"True\" />" +
                "</appSettings></configuration>");
            // A balancer entry left from two days ago, for the cafe session test.
            File.WriteAllText(Path.Combine(Root, "data", "externalData.json"),
                $"[{{\"KitchenOrderId\":\"{OutdatedBalancerEntry}\",\"LastUpdated\":\"{DateTime.Now.AddDays(-2):s}\"}}]");
            // Constructing the plug-in starts it; its HTTP server then answers on Port, which is
            // Http's base address.
            Plugin = new ArrivalsPlugin();
            Http = new HttpClient { BaseAddress = new Uri($"http://localhost:{Port}/") };
        }

        /// <summary>
        /// The property initializer runs before the constructor body, so this id is already set
        /// when the storage file is written.
        /// </summary>
        public Guid OutdatedBalancerEntry { get; } = Guid.NewGuid();

        public string Root { get; }
        public StringWriter Log { get; }
        public FrontHost Host { get; }
        public int Port { get; }
        public int LegacyPort { get; }
        public CloudServer Cloud { get; }
        public ArrivalsPlugin Plugin { get; }
        public HttpClient Http { get; }

        /// <summary>A connection to the screen hub, not started yet, so handlers can be added first.</summary>
        public HubConnection ScreenConnection() =>
            new HubConnectionBuilder().WithUrl($"http://localhost:{Port}/api/hubs/arrivalsScreen").Build();

        /// <summary>
        /// Binding to port 0 makes the OS pick a free port, which is read back and released;
        /// another process could take it before the plug-in binds.
        /// </summary>
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            Http.Dispose();
            Plugin.Dispose();
            Cloud.Dispose();
        }
    }

    /// <summary>
    /// xUnit creates one PluginFixture for every class marked [Collection("plugin")] and does not
    /// run tests of that collection in parallel.
    /// </summary>
    [CollectionDefinition("plugin")]
    public sealed class PluginCollection : ICollectionFixture<PluginFixture>
    {
    }
}
