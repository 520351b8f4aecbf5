// Stand-in for the host program's side of PluginContext: folders, a console log, notifications and
// an in-memory operation service holding the orders and kitchen orders that the example host (or a
// test) feeds it. It answers no licence and adds no orders of its own.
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
        public StandInOrder PutOrder(int number, OrderStatus status, string serviceType = null, params KitchenOrderItemProcessingStatus[] items)
        {
            StandInOrder order;
            StandInKitchenOrder kitchenOrder = null;
            lock (sync)
            {
                order = orders.FirstOrDefault(o => o.Number == number);
                if (order == null)
                {
                    order = new StandInOrder { Id = Guid.NewGuid(), Number = number };
                    orders.Add(order);
                }
                order.Status = status;
                order.OrderType = new StandInOrderType { OrderServiceType = ParseServiceType(serviceType) };
                if (status == OrderStatus.Bill && order.BillTime == null)
                    order.BillTime = DateTime.Now;
                if (items.Length > 0)
                {
                    kitchenOrder = kitchenOrders.FirstOrDefault(k => k.BaseOrderId == order.Id);
                    if (kitchenOrder == null)
                    {
                        kitchenOrder = new StandInKitchenOrder { Id = Guid.NewGuid(), BaseOrderId = order.Id, Number = number };
                        kitchenOrders.Add(kitchenOrder);
                    }
                    kitchenOrder.Items = items.Select((s, i) => new StandInKitchenItem(i < kitchenOrder.Items.Count ? kitchenOrder.Items[i] : null, s)).ToList();
                }
            }
            orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(EntityChangeType.Updated, order));
            if (kitchenOrder != null)
                kitchenOrderChanged.OnNext(new EntityChangedEventArgs<IKitchenOrder>(EntityChangeType.Updated, kitchenOrder));
            return order;
        }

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

        public IClient GetClientById(Guid clientId) => null;

        public IProduct TryGetProductById(Guid productId) => null;

        public IProductSize TryGetProductSizeById(Guid productSizeId) => null;

        public decimal? GetPrice(IProduct product, IProductSize size, object priceCategory, DateTime date) => product?.Price;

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

    public sealed class StandInOrder : IOrder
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
