// Example host (a stand-in for the point-of-sale program's start-up): sets PluginContext up with a
// configs folder and a data folder, creates the plug-in, feeds it the orders typed on standard
// input, and disposes it when stopped (Ctrl+C, SIGTERM or "quit").
//   order <number> <New|Bill|Closed|Deleted> [Common|DeliveryByCourier|DeliveryPickUp] [item status...]
//       item status: Idle, Processing1..Processing4, Processed, Served (one per kitchen item)
//   remove <number>
//   call <service> <method> <json>   (calls a registered external operation, prints its answer)
//   settings <json>   (the cloud stand-in's terminal settings: {"revision":1,"data":{...},"files":[uri...]})
// The cloud stand-in (CloudServer) listens at CLOUD_API_ADDRESS, by default http://localhost:9118/.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Brarovo.Front.Api.Arrivals;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.StandIn;
using Newtonsoft.Json.Linq;

var configs = Path.GetFullPath(args.Length > 0 ? args[0] : "host/configs");
var data = Path.GetFullPath(args.Length > 1 ? args[1] : "host/data");
var host = new FrontHost(configs, data);
host.Install();
using var cloud = new CloudServer(Environment.GetEnvironmentVariable("CLOUD_API_ADDRESS") ?? "http://localhost:9118/");
Environment.SetEnvironmentVariable("CLOUD_API_ADDRESS", cloud.Address);

var stopped = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.Set(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stopped.Set();

using (var plugin = new ArrivalsPlugin())
{
    host.Info($"Example host: plug-in started (configs {configs}, data {data}).");
    new Thread(() =>
    {
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (words.FirstOrDefault()?.ToLowerInvariant())
                {
                    case "order":
                        var items = words.Skip(3).Where(w => Enum.TryParse(w, true, out KitchenOrderItemProcessingStatus _))
                            .Select(w => Enum.Parse<KitchenOrderItemProcessingStatus>(w, true)).ToArray();
                        var serviceType = words.Skip(3).FirstOrDefault(w => Enum.TryParse(w, true, out OrderServiceTypes _));
                        host.PutOrder(int.Parse(words[1]), Enum.Parse<OrderStatus>(words[2], true), serviceType, items);
                        break;
                    case "remove":
                        host.RemoveOrder(int.Parse(words[1]));
                        break;
                    case "call":
                        Console.WriteLine(host.CallExternalOperation<string, string>(FrontHost.PluginModuleId, words[1], words[2], string.Join(" ", words.Skip(3))));
                        break;
                    case "settings":
                        cloud.PutTerminalSettings(host.Terminal.Id, JObject.Parse(string.Join(" ", words.Skip(1))));
                        break;
                    case "quit":
                        stopped.Set();
                        return;
                    case null:
                        break;
                    default:
                        host.Warn("Example host: unknown command " + words[0]);
                        break;
                }
            }
            catch (Exception e)
            {
                host.Warn("Example host: " + e.Message);
            }
        }
    }) { IsBackground = true }.Start();
    stopped.Wait();
    host.Info("Example host: stopping the plug-in.");
}
