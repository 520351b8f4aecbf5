// Example host (a stand-in for the point-of-sale program's start-up): sets PluginContext up with a
// configs folder and a data folder, creates the plug-in, feeds it the orders typed on standard
// input, and disposes it when stopped (Ctrl+C, SIGTERM or "quit").
//   order <number> <New|Bill|Closed|Deleted> [Common|DeliveryByCourier|DeliveryPickUp] [item status...] [key=value...]
//       item status: Idle, Processing1..Processing4, Processed, Served (one per kitchen item)
//       key=value: table, source, externalNumber, delivery (New, Confirmed, CookingStarted, ..., OnWay,
//       Delivered, Closed, Cancelled), client, phone, courier, customer, customerPhones (111,222*: the
//       * marks the main phone); any other key is the order's external data (e.g. the pickup cells key)
//       It prints the order's id and its kitchen order's id.
//   kitchen <number> [item status...]   (a kitchen order of another terminal group, without its order)
//   remove <number>
//   balancer <json>   (the balancer add-on's data, e.g. {"KitchenOrderId":"<id>","Clear":true})
//   session           (a cafe session opens)
//   product <id> <name> <price> / size <id> <name> / price <productId> <sizeId> <price>   (the catalogue)
//   call <service> <method> <json>   (calls a registered external operation, prints its answer)
//   settings <json>   (the cloud stand-in's terminal settings: {"revision":1,"data":{...},"files":[uri...]})
// The cloud stand-in (CloudServer) listens at CLOUD_API_ADDRESS, by default http://localhost:9118/.
// A stand-in for the DigitalVoice plug-in's ArrivalsSettingsChanged operation prints what it is sent.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Brarovo.Front.Api.Arrivals;
using Brarovo.Front.Api.Arrivals.Services;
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
host.RegisterOtherPluginOperation(ExternalOperationService.DigitalVoiceServiceName, ExternalOperationService.ArrivalsSettingsChangedMethod,
    request => { Console.WriteLine("DigitalVoice stand-in: ArrivalsSettingsChanged " + request); return null; });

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
                        var details = words.Skip(3).Where(w => w.Contains('=')).ToDictionary(w => w.Split('=', 2)[0], w => w.Split('=', 2)[1]);
                        var order = host.PutOrder(int.Parse(words[1]), Enum.Parse<OrderStatus>(words[2], true), serviceType, details, items);
                        Console.WriteLine($"order {order.Number}: id {order.Id}, kitchen order {host.TryGetKitchenOrderByOrder(order)?.Id}");
                        break;
                    case "kitchen":
                        host.PutKitchenOrder(int.Parse(words[1]), words.Skip(2).Select(w => Enum.Parse<KitchenOrderItemProcessingStatus>(w, true)).ToArray());
                        break;
                    case "balancer":
                        host.PublishExternalNotification("Brarovo.Front.Api.KDSBalancePlugin.Data", string.Join(" ", words.Skip(1)));
                        break;
                    case "session":
                        host.OpenCafeSession();
                        break;
                    case "product":
                        host.PutProduct(Guid.Parse(words[1]), words[2], decimal.Parse(words[3], CultureInfo.InvariantCulture));
                        break;
                    case "size":
                        host.PutProductSize(Guid.Parse(words[1]), words[2]);
                        break;
                    case "price":
                        host.PutSizePrice(Guid.Parse(words[1]), Guid.Parse(words[2]), decimal.Parse(words[3], CultureInfo.InvariantCulture));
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
