/*
 * Keeps the arrivals customer screen in step with the POS orders and kitchen orders, and tells
 * every SignalR hub client when the screen's serialized state changes. The constructor builds the
 * screen once and then loads balancer data from kitchen orders into ExternalDataStorage. Subscribe
 * wires order, kitchen order, cafe session and external notification streams; these either rebuild
 * the screen through UpdateCustomerScreenOrder or update ExternalDataStorage. Each rebuild runs
 * under a lock, hides orders the stored balancer data marks as cleared or deleted, and removes
 * duplicate Ids. It also posts the numbers of newly Processed orders to an external speak
 * endpoint. Dispose ends all subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using iikoTransport.Utils;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Arrivals.Hubs;
using Brarovo.Front.Api.Arrivals.Hubs.Interfaces;
using Brarovo.Front.Api.Arrivals.Models;
using Brarovo.Front.Api.Arrivals.Settings;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.Arrivals.Services
{
    public class NotifiersService : IDisposable
    {
        readonly ArrivalsScreen customerScreen;
        readonly IHubContext<ArrivalsScreenHub, IArrivalsScreenHubClient> customerScreenHubContext;
        readonly ArrivalsOrderFactory orderFactory;

        private readonly CompositeDisposable disposableObjects;
        /// <summary>
        /// Order numbers that were in the "Processed" state on the screen, used to detect orders
        /// that newly reach that state.
        /// </summary>
        private List<int> lastItems = new List<int>();
        /// <summary>
        /// Makes calls to UpdateCustomerScreenOrder run one at a time, so the snapshot, the rebuild
        /// and the change check see one consistent screen.
        /// </summary>
        private readonly object _updateLock = new object();

        private AppSettings appSettings;

        public NotifiersService(ArrivalsScreen customerScreen,
            IHubContext<ArrivalsScreenHub, IArrivalsScreenHubClient> customerScreenHubContext,
            ArrivalsOrderFactory orderFactory,
            AppSettings appSettings)
        {
            this.customerScreen = customerScreen ?? throw new ArgumentNullException(nameof(customerScreen));
            this.customerScreenHubContext = customerScreenHubContext ?? throw new ArgumentNullException(nameof(customerScreenHubContext));
            this.orderFactory = orderFactory ?? throw new ArgumentNullException(nameof(orderFactory));

            disposableObjects = new CompositeDisposable();

            this.appSettings = appSettings;

            // Reference loops are ignored so a settings graph that refers back to itself can still
            // be logged.
            PluginContext.Log.Info($"[appsettings] {JsonConvert.SerializeObject(appSettings, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore })}");

            // The screen is built before GetExternalData runs because that method walks
            // customerScreen.Orders, which would otherwise be empty.
            UpdateCustomerScreenOrder("NotifiersService");
            GetExternalData();
        }

        /// <summary>
        /// Each subscription goes into disposableObjects so Dispose can end them all. Calling this
        /// more than once attaches a second set of handlers.
        /// </summary>
        public void Subscribe()
        {
            disposableObjects.Add(PluginContext.Notifications.OrderChanged.Subscribe(OnOrderChanged));
            disposableObjects.Add(PluginContext.Notifications.KitchenOrderChanged.Subscribe(OnKitchenOrderChanged));
            disposableObjects.Add(PluginContext.Notifications.CafeSessionOpening.Subscribe(CafeSessionOpeningHandle));

            disposableObjects.Add(PluginContext.Operations
                .GetExternalNotificationSubscription("Brarovo.Front.Api.KDSBalancePlugin.Data")
                .Subscribe(BalancerNotification));
        }

        /// <summary>
        /// The tuple is ignored; when a cafe session opens, stale balancer entries are pruned and
        /// the storage is persisted.
        /// </summary>
        private void CafeSessionOpeningHandle((IReceiptPrinter, IViewManager) tuple)
        {
          ExternalDataStorage.RemoveOutdatedData();
          ExternalDataStorage.Save();
        }

        /// <summary>
        /// Stores the balancer payload but does not rebuild the screen, so a Clear or Deleted flag
        /// takes effect on the next order or kitchen order change. Any parse failure is logged and
        /// swallowed.
        /// </summary>
        private static void BalancerNotification(string payload)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(payload))
                {
                    PluginContext.Log.Warn("Empty body: Brarovo.Front.Api.KDSBalancePlugin.Data");
                    return;
                }

                KitchenOrderData data = JsonConvert.DeserializeObject<KitchenOrderData>(payload);
                PluginContext.Log.Info($"Write ExternalData {data.KitchenOrderId}, State = {data.State}");
                ExternalDataStorage.AddOrUpdate(data);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("BalancerNotificationError: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Seeds ExternalDataStorage from the external data already attached to kitchen orders, for
        /// screen orders that are still active.
        /// </summary>
        private void GetExternalData()
        {
            try
            {
                PluginContext.Log.Info($"GetExternalData called ({customerScreen?.Orders?.Count ?? 0})");
                if (customerScreen?.Orders?.Any() == true)
                {
                    IReadOnlyCollection<IKitchenOrder> kitchenOrders = PluginContext.Operations.GetKitchenOrders(true);

                    // The return statements inside this lambda only skip the current order and
                    // move on to the next one.
                    customerScreen.Orders.ForEach(order =>
                    {
                        // Orders with no Id, orders that are cancelled and orders already served
                        // need no balancer data.
                        if (order.Id == Guid.Empty || order.OrderStatus == KitchenStatuses.Cancelled.ToString() || order.KitchenStatus == KitchenStatuses.Served.ToString())
                        {
                            return;
                        }

                        IKitchenOrder kitchenOrder = kitchenOrders.FirstOrDefault(ko => ko.Id == order.Id);
                        if (kitchenOrder is null)
                        {
                            return;
                        }

                        // Only the entry keyed by the balancer plugin name is read; an empty value
                        // is skipped rather than parsed.
                        if (kitchenOrder.ExternalData != null && kitchenOrder.ExternalData
                            .TryGetValue("Brarovo.Front.Api.KDSBalancePlugin.Data", out var dataValue))
                        {
                            PluginContext.Log.Info($"Order {kitchenOrder.Number}:{kitchenOrder.Id} {order.Number}:{order.Id}, kitchenOrderExternalData: {dataValue?.Value}");
                            if (string.IsNullOrWhiteSpace(dataValue?.Value))
                            {
                                return;
                            }

                            var data = JsonConvert.DeserializeObject<KitchenOrderData>(dataValue.Value);
                            ExternalDataStorage.AddOrUpdate(data);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("GetExternalData: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// The event arguments are not inspected; any kitchen change causes a full rebuild.
        /// </summary>
        private void OnKitchenOrderChanged(EntityChangedEventArgs<IKitchenOrder> args)
        {
            try
            {
                SettingsService.TryLogPerformance("OnKitchenOrderChanged");
                UpdateCustomerScreenOrder("OnKitchenOrderChanged");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"OnKitchenOrderChanged: {ex}");
            }
        }

        /// <summary>
        /// The order from the event is used only to tag the error log; the rebuild itself covers
        /// all orders.
        /// </summary>
        private void OnOrderChanged(EntityChangedEventArgs<IOrder> args)
        {
            SettingsService.TryLogPerformance("OnOrderChanged");

            IOrder order = args.Entity;

            try
            {
                UpdateCustomerScreenOrder("OnOrderChanged");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"OrderId {order.Id}: {ex}");
            }
        }

        /// <summary>
        /// eventName only labels the log lines and must not be null.
        /// </summary>
        public void UpdateCustomerScreenOrder(string eventName)
        {
            if (eventName == null)
            {
                throw new ArgumentNullException(nameof(eventName));
            }

            lock (_updateLock)
            {
                // Snapshot of the screen before the rebuild, compared with the new JSON near the
                // end to decide whether clients are notified.
                var previousScreenData = customerScreen.ToJson();
                if (customerScreen.Orders != null)
                {
                    customerScreen.Orders = customerScreen.Orders.Where(x => x != null).ToList();
                    // Records the numbers that are Processed before the rebuild. For example, if
                    // 12 and 15 are Processed now and the rebuild yields 12, 15 and 17, only 17 is
                    // treated as new.
                    lastItems = customerScreen.Orders.Where(x => x.KitchenStatus == "Processed").Select(x => x.Number).ToList();
                    PluginContext.Log.Info("lastItems " + string.Join(",", lastItems));
                }

                IReadOnlyList<IOrder> orders = PluginContext.Operations.GetOrders();
                var kitchenOrders = PluginContext.Operations.GetKitchenOrders().ToList();

                // The factory may return null for an order it will not show; those orders are
                // dropped.
                var resultOrders = orders
                    .Select(order => orderFactory.MakeOrder(order, appSettings.WorkWithoutKitchen, kitchenOrders, appSettings.LogDebug, appSettings.TestExternalData, appSettings.PickupCells))
                    .Where(o => o != null)
                    .ToList();

                KitchenOrderData[] externalData = ExternalDataStorage.GetDataToRead();
                if (externalData.Any())
                {
                    // An order stays unless its first matching balancer entry, matched by
                    // KitchenOrderId against the order Id, has Clear or Deleted set.
                    resultOrders = resultOrders
                        .Where(order =>
                        {
                            var data = externalData.FirstOrDefault(d => d.KitchenOrderId == order.Id);
                            return data == null || (!data.Clear && !data.Deleted);
                        }).ToList();
                }

                //Берем в отображение заказы кухни вне группы терминала, но из торговых точек выбранной группы
                if (appSettings.ShowKitchenOrderFromAllGroup)
                {
                    // A kitchen order is treated as unrelated when its BaseOrderId matches none of
                    // the terminal's orders.
                    var notRelatedKitchenOrders = kitchenOrders
                        .Where(x => !orders.Any(o => o.Id == x.BaseOrderId))
                        .Select(kitchenOrder => orderFactory.MakeOrder(kitchenOrder, appSettings.LogDebug))
                        .Where(o => o != null)
                        .ToList();

                    PluginContext.Log.Info($"Добавляем в экран заказов кухни не из группы терминала: {notRelatedKitchenOrders.Count} шт.");
                    resultOrders.AddRange(notRelatedKitchenOrders);
                }

                // Orders with an empty Id are all kept and appended at the end. The rest keep only
                // the first order per Id, so POS-based orders win over kitchen-only orders added
                // above for the same Id.
                var ordersWithoutId = resultOrders.Where(x => x.Id == Guid.Empty).ToList();
                resultOrders = resultOrders.Where(x => x.Id != Guid.Empty).GroupBy(o => o.Id).Select(g => g.First()).ToList();
                resultOrders.AddRange(ordersWithoutId);

                if (appSettings.LogDebug)
                {
                    PluginContext.Log.Info($"Отобрали {resultOrders.Count}, среди них:");
                    foreach (var order in resultOrders)
                    {
                        PluginContext.Log.Info(JsonConvert.SerializeObject(order, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
                    }
                }

                customerScreen.Orders = resultOrders;
                customerScreen.ScreenRotation = appSettings.ScreenRotation;

                // Newly processed orders are those now Processed whose number was not Processed
                // before and is not 0, taking one order per Id.
                List<Order> addedItems = lastItems != null
                    ? customerScreen.Orders?.Where(n => n.KitchenStatus == "Processed" && !lastItems.Contains(n.Number) && n.Number != 0)
                        .GroupBy(o => o.Id)
                        .Select(g => g.First())
                        .ToList()
                    : new List<Order>();

                lastItems.AddRange(addedItems.ConvertAll(x => x.Number));

                PluginContext.Log.Info("addedItems " + string.Join(",", addedItems?.Select(x => x.Number).ToArray()));

                if (addedItems?.Count > 0)
                {
                    // Announcements are sent only when the external API is active and has a base
                    // URL.
                    if (appSettings.ExternalApiService?.IsActive == true && !string.IsNullOrWhiteSpace(appSettings.ExternalApiService.BaseUrl))
                    {
                        // One try wraps the whole loop, so a failure for one order skips the
                        // remaining orders in this batch and is logged once.
                        try
                        {
                            addedItems.ForEach(order =>
                                {
                                    // "speak" is resolved against BaseAddress by standard URI
                                    // rules, so whether BaseUrl ends with a slash changes the
                                    // final path.
                                    using var client = new System.Net.Http.HttpClient
                                    {
                                        BaseAddress = new Uri(appSettings.ExternalApiService.BaseUrl)
                                    };
                                    client.DefaultRequestHeaders.Accept.Clear();
                                    client.DefaultRequestHeaders.Accept.Add(
                                        new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                                    var requestBody = JsonConvert.SerializeObject(new {
                                        orderNumber = order.Number
                                    },
                                    new JsonSerializerSettings
                                    {
                                        ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                                    });

                                    using var content = new System.Net.Http.StringContent(requestBody, System.Text.Encoding.UTF8,
                                        "application/json");
                                    PluginContext.Log.Info("sending request: " + appSettings.ExternalApiService.BaseUrl + "/speak " + requestBody);
                                    // The request blocks while _updateLock is held, so other
                                    // updates wait until it finishes.
                                    using var httpResponseMessage = client.PostAsync("speak", content).GetAwaiter().GetResult();
                                    // A non-success status throws and is handled by the catch
                                    // below.
                                    httpResponseMessage.EnsureSuccessStatusCode();
                                    var responseContent = httpResponseMessage.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                                    PluginContext.Log.Info("response: " + responseContent);
                                }
                            );
                        }
                        catch (Exception e)
                        {
                            PluginContext.Log.Error("Error sending notification: " + e.Message, e);
                        }
                    }
                }

                var screenData = customerScreen.ToJson();
                // Clients are notified only when the serialized screen differs from the snapshot.
                // The notification carries only ScreenRotation, not the orders.
                if (screenData != previousScreenData)
                {

                    // The file-based orders replace the screen after the change check, so that
                    // check always used the real orders.
                    if (Environment.GetEnvironmentVariable("DEBUG_PLUGIN") == "true")
                    {
                        var debugScreen = ArrivalsDebugReader.ReadOrders("C:/test/orders.txt");
                        customerScreen.Orders = debugScreen.Orders;
                    }

                    customerScreenHubContext.Clients.All.ArrivalsScreenUpdated(new ScreenUpdateNotification { ScreenRotation = customerScreen.ScreenRotation });
                    // The full JSON is logged when LogPerformance is on or the length changed by
                    // more than 40 characters, for example from 1000 to 1050; otherwise only the
                    // first 20 characters are logged.
                    if (appSettings.LogPerformance || Math.Abs(screenData.Length - previousScreenData.Length) > 40)
                    {
                        PluginContext.Log.Info(eventName + ": " + screenData);
                    }
                    else
                    {
                        PluginContext.Log.Info(eventName + ": " + screenData.Substring(0, 20));
                    }

                    SettingsService.TryLogPerformance("UpdateCustomerScreenOrder");
                }
            }
        }

        /// <summary>
        /// Ends every subscription added in Subscribe and forgets the processed order numbers.
        /// </summary>
        public void Dispose()
        {
            disposableObjects.Dispose();
            lastItems.Clear();
        }
    }
}
