/*
 * Runs the example host as its own dotnet process in a fresh temp folder, after writing its
 * app.config and a broken externalData.json, and collects everything it prints into one shared
 * buffer. Tests drive the host by typing commands into its standard input, then wait either by
 * polling that buffer for text or by querying the plug-in's HTTP service at Port. Through
 * IClassFixture, xUnit shares one fixture and one host process among all three tests in the class,
 * so orders typed by one test stay visible to the others.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Arrivals.Tests
{
    /// <summary>
    /// The example host run as the README starts it, in its own process, for what the plug-in
    /// reads once at start: the customer screen window and kitchen orders of all groups settings,
    /// and a balancer data file that cannot be read.
    /// </summary>
    public sealed class ExampleHostFixture : IDisposable
    {
        private readonly Process process;
        /// <summary>
        /// OutputDataReceived fills this on another thread, so every read and write locks on it.
        /// </summary>
        private readonly StringBuilder output = new StringBuilder();

        public ExampleHostFixture()
        {
            // The GUID in "N" format gives each run its own folder, so repeated or parallel runs
            // share no files.
            Root = Path.Combine(Path.GetTempPath(), "arrivals-host-" + Guid.NewGuid().ToString("N"));
            Data = Path.Combine(Root, "data");
            Port = PluginFixture.FreePort();
            Directory.CreateDirectory(Path.Combine(Root, "configs"));
            Directory.CreateDirectory(Data);
            // Written before the host starts, so the plug-in meets an unreadable balancer data
            // file at startup.
            File.WriteAllText(Path.Combine(Data, "externalData.json"), BrokenExternalData);
            // ServiceAddress points at Port, which Http also targets. The first test expects
            // DisplayNumber 2 and AllowSingleDisplayForCustomerScreen back as the "2
            // --single-display" window arguments.
            File.WriteAllText(Path.Combine(Root, "configs", "app.config"),
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><appSettings>" +
                $"<add key=\"ServiceAddress\" value=\"http://localhost:{Port}\" />" +
                $"<add key=\"LegacyServiceAddress\" value=\"http://localhost:{PluginFixture.FreePort()}\" />" +
                "<add key=\"ShowCustomerScreenWindow\" value=\"True\" /><add key=\"DisplayNumber\" value=\"2\" />" +
                "<add key=\"AllowSingleDisplayForCustomerScreen\" value=\"True\" />" +
                "<add key=\"ShowKitchenOrderFromAllGroup\" value=\"True\" />" +
                "</appSettings></configuration>");
            // Redirecting standard input and output requires UseShellExecute to be false.
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                WorkingDirectory = Root,
            };
            // Finds ExampleHost.dll by swapping the tests/Arrivals.Tests segment of this test's
            // output folder for stubs/ExampleHost; for example,
            // .../tests/Arrivals.Tests/bin/Debug/ becomes .../stubs/ExampleHost/bin/Debug/. Both
            // projects must therefore build into parallel folders.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "Arrivals.Tests"), Path.Combine("stubs", "ExampleHost")), "ExampleHost.dll"));
            start.ArgumentList.Add(Path.Combine(Root, "configs"));
            start.ArgumentList.Add(Data);
            start.Environment["CLOUD_API_ADDRESS"] = $"http://localhost:{PluginFixture.FreePort()}/";
            process = Process.Start(start);
            // The handler is attached before BeginOutputReadLine, so no line is lost. When the
            // stream closes, e.Data is null and AppendLine adds only a line break.
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            // Without AutoFlush, typed commands could sit in the writer's buffer instead of
            // reaching the host.
            process.StandardInput.AutoFlush = true;
            // If the start message never appears, the constructor fails, and with it every test in
            // the class.
            WaitFor("Example host: plug-in started");
            Http = new HttpClient { BaseAddress = new Uri($"http://localhost:{Port}/") };
        }

        /// <summary>
        /// Incomplete JSON that the second test expects to find kept verbatim in
        /// externalData.json.bak.
        /// </summary>
        public const string BrokenExternalData = "[{\"KitchenOrderId\":";

        public string Root { get; }
        public string Data { get; }
        public int Port { get; }
        public HttpClient Http { get; }

        public string Output { get { lock (output) return output.ToString(); } }

        public void Type(string line) => process.StandardInput.WriteLine(line);

        public void WaitFor(string text)
        {
            // Polls every 100 ms, at most 300 times (about 30 s). The search covers all output so
            // far, so text printed before the call, or during an earlier test, also counts.
            for (var i = 0; i < 300 && !Output.Contains(text); i++)
                Thread.Sleep(100);
            // Checked once more after the loop, so a timeout fails with the full output in the
            // message.
            Assert.True(Output.Contains(text), $"the example host never printed '{text}':\n{Output}");
        }

        public void Dispose()
        {
            Http?.Dispose();
            // If the host has not exited after 10 s, Kill(true) ends its whole process tree.
            Type("quit");
            if (!process.WaitForExit(10000))
                process.Kill(true);
        }
    }

    public sealed class ExampleHostTests : IClassFixture<ExampleHostFixture>
    {
        private readonly ExampleHostFixture host;

        public ExampleHostTests(ExampleHostFixture host) => this.host = host;

        [Fact]
        public void TheScreenWindowIsLaunchedWithTheAddressDisplayAndSingleDisplayAndPackedIntoTheDataFolder()
        {
            // These lines can already have been printed at startup; WaitFor searches all output so
            // far.
            host.WaitFor($"ArrivalsScreenApp launched: ");
            host.WaitFor($"arrivalsScreen stand-in: arguments: http://localhost:{host.Port} 2 --single-display");
            host.WaitFor("arrivalsScreen stand-in: orders: {\"orders\":");
            // OpenRead throws if the archive is missing, which fails the test.
            using var archive = ZipFile.OpenRead(Path.Combine(host.Data, "ArrivalsScreenApp.zip"));
            Assert.Contains("arrivalsScreen", archive.Entries.Select(e => e.FullName));
        }

        [Fact]
        public void ABalancerDataFileThatCannotBeReadIsKeptBesideTheNewOne()
        {
            Assert.Equal(ExampleHostFixture.BrokenExternalData, File.ReadAllText(Path.Combine(host.Data, "externalData.json.bak")));
            Assert.Equal("[]", File.ReadAllText(Path.Combine(host.Data, "externalData.json")));
        }

        [Fact]
        public async Task AKitchenOrderOfAnotherGroupShowsWhileShowKitchenOrderFromAllGroupIsTrueAndAnOwnOrderOnlyOnce()
        {
            // Kitchen order 730 has no base order among the host's orders. Typed commands take
            // effect asynchronously, so the test polls over HTTP rather than checking at once.
            host.Type("kitchen 730 Processing2");
            host.Type("order 731 New Common Processing1");

            await host.Http.WaitForOrder(730, null, o => (string)o?["kitchenStatus"] == "Processing2");
            await host.Http.WaitForOrder(731, null, o => o != null);
            // Order 731 also carries a kitchen item, so it could be listed from both sides;
            // Assert.Single requires exactly one entry.
            Assert.Single((await host.Http.GetOrders())["orders"], o => (int)o["number"] == 731);
        }
    }
}
