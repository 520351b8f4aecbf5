// Stand-in for the host program's side of PluginContext: folders, a console log, notifications and
// an in-memory operation service holding the orders and kitchen orders that the example host (or a
// test) feeds it, with the clients of those orders and a product catalogue. It answers no licence
// and adds no orders of its own.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.StandIn
{
    public sealed class FrontHost : IIntegrationService, ILog, INotificationService, IOperationService
    {
        private readonly string configsDirectory;
        private readonly string dataDirectory;
        private readonly object sync = new object();
        private readonly List<StandInOrder> orders = new List<StandInOrder>();
        private readonly List<StandInKitchenOrder> kitchenOrders = new List<StandInKitchenOrder>();
        private readonly Dictionary<Guid, StandInClient> clients = new Dictionary<Guid, StandInClient>();
        private readonly ConcurrentDictionary<Guid, StandInProduct> products = new ConcurrentDictionary<Guid, StandInProduct>();
        private readonly ConcurrentDictionary<Guid, StandInProductSize> sizes = new ConcurrentDictionary<Guid, StandInProductSize>();
        private readonly ConcurrentDictionary<(Guid, Guid), decimal> sizePrices = new ConcurrentDictionary<(Guid, Guid), decimal>();
        private readonly ConcurrentDictionary<(string, string), Delegate> operations = new ConcurrentDictionary<(string, string), Delegate>();
        private readonly ConcurrentDictionary<string, Subject<string>> externalNotifications = new ConcurrentDictionary<string, Subject<string>>();
        private readonly Subject<EntityChangedEventArgs<IOrder>> orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
        private readonly Subject<EntityChangedEventArgs<IKitchenOrder>> kitchenOrderChanged = new Subject<EntityChangedEventArgs<IKitchenOrder>>();
        private readonly Subject<(IReceiptPrinter, IViewManager)> cafeSessionOpening = new Subject<(IReceiptPrinter, IViewManager)>();

        public const int PluginModuleId = 21083618;

        public FrontHost(string configsDirectory, string dataDirectory, TextWriter log = null)
        {
            this.configsDirectory = configsDirectory;
            this.dataDirectory = dataDirectory;
            Directory.CreateDirectory(configsDirectory);
            Directory.CreateDirectory(dataDirectory);
            LogWriter = log ?? Console.Out;
        }

        public TextWriter LogWriter { get; }

        public List<string> ErrorMessages { get; } = new List<string>();

        public Terminal Terminal { get; } = new Terminal { Id = Guid.NewGuid(), Name = "Stand-in terminal" };

        /// <summary>Makes this host the one the plug-in sees through PluginContext.</summary>
        public void Install()
        {
            PluginContext.Integration = this;
            PluginContext.Log = this;
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
        }

        // --- feeding orders ---

        /// <summary>Adds or replaces an order, with a kitchen order when items are given.</summary>
        public StandInOrder PutOrder(int number, OrderStatus status, string serviceType = null, params KitchenOrderItemProcessingStatus[] items) =>
            PutOrder(number, status, serviceType, new Dictionary<string, string>(), items);

        /// <summary>
        /// Adds or replaces an order; one first put with a delivery service type is a delivery order. Details, by
        /// key (any case): table, source, externalNumber, delivery (a DeliveryStatus), client, phone,
        /// courier, customer, customerPhones (comma-separated, a trailing * marks the main one); any
        /// other key is the order's external data under that key. A detail not given keeps its value.
        /// </summary>
        public StandInOrder PutOrder(int number, OrderStatus status, string serviceType, IDictionary<string, string> details, params KitchenOrderItemProcessingStatus[] items)
        {
            StandInOrder order;
            StandInKitchenOrder kitchenOrder = null;
            var type = ParseServiceType(serviceType);
            lock (sync)
            {
                order = orders.FirstOrDefault(o => o.Number == number);
                if (order == null)
                {
                    order = type == OrderServiceTypes.Common ? new StandInOrder() : new StandInDeliveryOrder();
                    order.Id = Guid.NewGuid();
                    order.Number = number;
                    orders.Add(order);
                }
                order.Status = status;
                order.OrderType = new StandInOrderType { OrderServiceType = type };
                if (status == OrderStatus.Bill && order.BillTime == null)
                    order.BillTime = DateTime.Now;
                foreach (var (key, value) in details)
                {
                    switch (key.ToLowerInvariant())
                    {
                        case "table": order.Tables = new List<ITable> { new StandInTable { Id = Guid.NewGuid(), Number = int.Parse(value) } }; break;
                        case "source": order.OriginName = value; break;
                        case "externalnumber": order.ExternalNumber = value; break;
                        case "customer":
                            var client = new StandInClient { Id = Guid.NewGuid(), Name = value };
                            clients[client.Id] = client;
                            order.CustomerIds = new List<Guid> { client.Id };
                            break;
                        case "customerphones":
                            var phones = value.Split(',').Select(p => new StandInPhone { Value = p.TrimEnd('*'), IsMain = p.EndsWith("*") }).ToList<IPhone>();
                            order.CustomerIds.Where(clients.ContainsKey).ToList().ForEach(id => clients[id].Phones = phones);
                            break;
                        case "delivery" when order is StandInDeliveryOrder delivery: delivery.DeliveryStatus = Enum.Parse<DeliveryStatus>(value, true); break;
                        case "client" when order is StandInDeliveryOrder delivery: delivery.ClientName = value; break;
                        case "phone" when order is StandInDeliveryOrder delivery: delivery.Phone = value; break;
                        case "courier" when order is StandInDeliveryOrder delivery: delivery.Courier = new StandInNamed { Id = Guid.NewGuid(), Name = value }; break;
                        default: order.ExternalData[key] = new ExternalDataItem(value, true); break;
                    }
                }
                if (items.Length > 0)
                {
                    kitchenOrder = kitchenOrders.FirstOrDefault(k => k.BaseOrderId == order.Id);
                    if (kitchenOrder == null)
                    {
                        kitchenOrder = new StandInKitchenOrder { Id = Guid.NewGuid(), BaseOrderId = order.Id, Number = number };
                        kitchenOrders.Add(kitchenOrder);
                    }
                    SetItems(kitchenOrder, items);
                }
            }
            orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(EntityChangeType.Updated, order));
            if (kitchenOrder != null)
                kitchenOrderChanged.OnNext(new EntityChangedEventArgs<IKitchenOrder>(EntityChangeType.Updated, kitchenOrder));
            return order;
        }

        /// <summary>
        /// Adds or replaces a kitchen order whose base order is not among this host's orders (an order
        /// of another terminal group).
        /// </summary>
        public StandInKitchenOrder PutKitchenOrder(int number, params KitchenOrderItemProcessingStatus[] items)
        {
            StandInKitchenOrder kitchenOrder;
            lock (sync)
            {
                kitchenOrder = kitchenOrders.FirstOrDefault(k => k.Number == number && orders.All(o => o.Id != k.BaseOrderId));
                if (kitchenOrder == null)
                {
                    kitchenOrder = new StandInKitchenOrder { Id = Guid.NewGuid(), BaseOrderId = Guid.NewGuid(), Number = number };
                    kitchenOrders.Add(kitchenOrder);
                }
                SetItems(kitchenOrder, items);
            }
            kitchenOrderChanged.OnNext(new EntityChangedEventArgs<IKitchenOrder>(EntityChangeType.Updated, kitchenOrder));
            return kitchenOrder;
        }

        private static void SetItems(StandInKitchenOrder kitchenOrder, KitchenOrderItemProcessingStatus[] items) =>
            kitchenOrder.Items = items.Select((s, i) => new StandInKitchenItem(i < kitchenOrder.Items.Count ? kitchenOrder.Items[i] : null, s)).ToList();

        /// <summary>Removes an order and its kitchen order.</summary>
        public bool RemoveOrder(int number)
        {
            StandInOrder order;
            lock (sync)
            {
                order = orders.FirstOrDefault(o => o.Number == number);
                if (order == null)
                    return false;
                orders.Remove(order);
                kitchenOrders.RemoveAll(k => k.BaseOrderId == order.Id);
            }
            orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(EntityChangeType.Removed, order));
            return true;
        }

        // --- the product catalogue ---

        public void PutProduct(Guid id, string name, decimal price) => products[id] = new StandInProduct { Id = id, Name = name, Price = price };

        public void PutProductSize(Guid id, string name) => sizes[id] = new StandInProductSize { Id = id, Name = name };

        /// <summary>The price of a product in a size; a size without one has no price of its own.</summary>
        public void PutSizePrice(Guid productId, Guid sizeId, decimal price) => sizePrices[(productId, sizeId)] = price;

        public void PublishExternalNotification(string key, string body) => ExternalSubject(key).OnNext(body);

        public void OpenCafeSession() => cafeSessionOpening.OnNext((null, null));

        /// <summary>Registers an operation of another plug-in, reachable through CallExternalOperation.</summary>
        public void RegisterOtherPluginOperation(string service, string method, Func<string, string> handler) =>
            operations[(service, method)] = new Func<(string, string, int, Guid), string>(ctx => handler(ctx.Item1));

        private static OrderServiceTypes ParseServiceType(string value) =>
            Enum.TryParse(value, true, out OrderServiceTypes type) ? type : OrderServiceTypes.Common;

        private Subject<string> ExternalSubject(string key) => externalNotifications.GetOrAdd(key, _ => new Subject<string>());

        // --- IIntegrationService ---

        public string GetConfigsDirectoryPath() => configsDirectory;

        public string GetDataStorageDirectoryPath() => dataDirectory;

        // --- ILog ---

        public void Info(string message) => Write("INFO", message);

        public void Warn(string message) => Write("WARN", message);

        public void Error(string message) => Write("ERROR", message);

        public void Error(string message, Exception exception) => Write("ERROR", message + " " + exception);

        private void Write(string level, string message)
        {
            lock (LogWriter)
                LogWriter.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {message}");
        }

        // --- INotificationService ---

        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => orderChanged;

        public IObservable<EntityChangedEventArgs<IKitchenOrder>> KitchenOrderChanged => kitchenOrderChanged;

        public IObservable<(IReceiptPrinter, IViewManager)> CafeSessionOpening => cafeSessionOpening;

        // --- IOperationService ---

        public void AddErrorMessage(string message, string title)
        {
            ErrorMessages.Add(title + ": " + message);
            Error(title + ": " + message);
        }

        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false, bool includeClosed = true)
        {
            lock (sync)
                return orders.Where(o => (includeDeleted || o.Status != OrderStatus.Deleted) && (includeClosed || o.Status != OrderStatus.Closed)).ToList<IOrder>();
        }

        public IReadOnlyList<IKitchenOrder> GetKitchenOrders(bool includeDeleted = false)
        {
            lock (sync)
                return kitchenOrders.ToList<IKitchenOrder>();
        }

        public IOrder TryGetOrderById(Guid orderId)
        {
            lock (sync)
                return orders.FirstOrDefault(o => o.Id == orderId);
        }

        public IKitchenOrder TryGetKitchenOrderByOrder(IOrder order)
        {
            lock (sync)
                return kitchenOrders.FirstOrDefault(k => k.BaseOrderId == order?.Id);
        }

        public string TryGetOrderExternalDataByKey(IOrder order, string key) =>
            (order as StandInOrder)?.ExternalData.TryGetValue(key, out var value) == true ? value.Value : null;

        public void AddOrderExternalData(string key, ExternalDataItem data, IOrder order, ICredentials credentials)
        {
            if (order is StandInOrder standInOrder)
                standInOrder.ExternalData[key] = data;
        }

        public ICredentials GetDefaultCredentials() => null;

        public IClient GetClientById(Guid clientId)
        {
            lock (sync)
                return clients.TryGetValue(clientId, out var client) ? client : null;
        }

        public IProduct TryGetProductById(Guid productId) => products.TryGetValue(productId, out var product) ? product : null;

        public IProductSize TryGetProductSizeById(Guid productSizeId) => sizes.TryGetValue(productSizeId, out var size) ? size : null;

        public decimal? GetPrice(IProduct product, IProductSize size, object priceCategory, DateTime date) =>
            size == null ? product?.Price : sizePrices.TryGetValue((product.Id, size.Id), out var price) ? price : (decimal?)null;

        public ITerminal GetHostTerminal() => Terminal;

        public ITerminalsGroup GetHostTerminalsGroup() => new TerminalsGroup { Id = Guid.Empty, MainTerminal = Terminal };

        public IRestaurant GetHostRestaurant() => new Restaurant();

        public IReadOnlyList<(int moduleId, string service, string method)> GetExternalOperations() =>
            operations.Keys.Select(k => (PluginModuleId, k.Item1, k.Item2)).ToList();

        public IObservable<string> GetExternalNotificationSubscription(string key) => ExternalSubject(key);

        public IDisposable RegisterExternalOperation<TRequest, TResponse>(string serviceName, string operationName,
            Func<(TRequest request, string callerName, int moduleId, Guid terminalId), TResponse> handler)
        {
            if (!operations.TryAdd((serviceName, operationName), handler))
                throw new ArgumentException($"Operation {serviceName}.{operationName} is already registered.");
            return System.Reactive.Disposables.Disposable.Create(() => operations.TryRemove((serviceName, operationName), out _));
        }

        public TResponse CallExternalOperation<TRequest, TResponse>(int pluginModuleId, string serviceName, string operationName,
            TRequest request, ITerminal targetTerminal = null, SerializationBinder binder = null)
        {
            if (!operations.TryGetValue((serviceName, operationName), out var handler))
                throw new ExternalOperationCallingException(ExternalOperationCallingExceptionReason.NotFound, $"Operation {serviceName}.{operationName} not found.");
            var typed = (Func<(TRequest, string, int, Guid), TResponse>)handler;
            return typed((request, "stand-in host", pluginModuleId, Terminal.Id));
        }
    }

    public sealed class Terminal : ITerminal
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public sealed class TerminalsGroup : ITerminalsGroup
    {
        public Guid Id { get; set; }
        public ITerminal MainTerminal { get; set; }
    }

    public sealed class Restaurant : IRestaurant
    {
        public bool PackedStatusOnCookingEnabled { get; set; }
    }

    public sealed class StandInOrderType : IOrderType
    {
        public Guid Id { get; set; }
        public string Name => OrderServiceType.ToString();
        public OrderServiceTypes OrderServiceType { get; set; }
    }

    public class StandInOrder : IOrder
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
        public string ExternalNumber { get; set; }
        public OrderStatus Status { get; set; }
        public IReadOnlyList<ITable> Tables { get; set; } = new List<ITable>();
        public IReadOnlyList<IOrderItem> Items { get; set; } = new List<IOrderItem>();
        public DateTime? BillTime { get; set; }
        public IOrderType OrderType { get; set; }
        public string OriginName { get; set; }
        public IReadOnlyList<Guid> CustomerIds { get; set; } = new List<Guid>();
        [Newtonsoft.Json.JsonIgnore]
        public Dictionary<string, ExternalDataItem> ExternalData { get; } = new Dictionary<string, ExternalDataItem>();
    }

    public sealed class StandInDeliveryOrder : StandInOrder, IDeliveryOrder
    {
        public DeliveryStatus DeliveryStatus { get; set; }
        public DateTime? CookingFinishTime { get; set; }
        public string ClientName { get; set; }
        public string Phone { get; set; }
        public INamed Courier { get; set; }
        public DateTime? PredictedDeliveryTime { get; set; }
        public TimeSpan? ExpectedDuration { get; set; }
        public DateTime? SendTime { get; set; }
        public TimeSpan? Duration { get; set; }
        public DateTime? ActualDeliverTime { get; set; }
        public string Comment { get; set; }
        public DateTime ExpectedDeliverTime { get; set; }
        public INamed CancelCause { get; set; }
        public string CancelComment { get; set; }
        public DateTime? CancelTime { get; set; }
    }

    public sealed class StandInProduct : IProduct
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string KitchenName => Name;
        public decimal Price { get; set; }
        public INamed CookingPlaceType => null;
    }

    public sealed class StandInProductSize : IProductSize
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string KitchenName => Name;
    }

    public sealed class StandInNamed : INamed
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public sealed class StandInTable : ITable
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
    }

    public sealed class StandInClient : IClient
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public IReadOnlyList<IPhone> Phones { get; set; } = new List<IPhone>();
    }

    public sealed class StandInPhone : IPhone
    {
        public string Value { get; set; }
        public bool IsMain { get; set; }
    }

    public sealed class StandInKitchenOrder : IKitchenOrder
    {
        public Guid Id { get; set; }
        public Guid BaseOrderId { get; set; }
        public int Number { get; set; }
        public string ExternalNumber { get; set; }
        public string OriginName { get; set; }
        public ITable Table { get; set; }
        public KitchenOrderProcessingStatus ProcessingStatus =>
            Items.Count == 0 ? KitchenOrderProcessingStatus.Idle : (KitchenOrderProcessingStatus)Items.Min(i => (int)i.ProcessingStatus);
        public IReadOnlyList<IKitchenOrderCookingItem> Items { get; set; } = new List<IKitchenOrderCookingItem>();
        public IReadOnlyDictionary<string, ExternalDataItem> ExternalData { get; set; } = new Dictionary<string, ExternalDataItem>();
    }

    public sealed class StandInKitchenItem : IKitchenOrderCookingItem
    {
        /// <summary>Keeps the times of the previous state of the same item.</summary>
        public StandInKitchenItem(IKitchenOrderCookingItem previous, KitchenOrderItemProcessingStatus status)
        {
            Id = previous?.Id ?? Guid.NewGuid();
            ProcessingStatus = status;
            Processing1BeginTime = previous?.Processing1BeginTime ?? (status >= KitchenOrderItemProcessingStatus.Processing1 ? DateTime.Now : (DateTime?)null);
            ProcessingCompleteTime = previous?.ProcessingCompleteTime ?? (status >= KitchenOrderItemProcessingStatus.Processed ? DateTime.Now : (DateTime?)null);
        }

        public Guid Id { get; }
        public KitchenOrderItemProcessingStatus ProcessingStatus { get; }
        public DateTime? Processing1BeginTime { get; }
        public DateTime? ProcessingCompleteTime { get; }
        public TimeSpan? CookingTime => TimeSpan.FromMinutes(15);
        public bool Deleted => false;
        public INamed Kitchen => null;
        public IProductSize Size => null;
    }
}
