// Stand-in for the host program's plug-in API (PluginContext, IFrontPlugin, services): only the
// members this plug-in calls. The example host (stubs/ExampleHost) sets it up.
using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    public static class PluginContext
    {
        public static IIntegrationService Integration { get; set; }
        public static ILog Log { get; set; }
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
    }

    public interface IIntegrationService
    {
        string GetConfigsDirectoryPath();
        string GetDataStorageDirectoryPath();
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IObservable<EntityChangedEventArgs<IKitchenOrder>> KitchenOrderChanged { get; }
        IObservable<(IReceiptPrinter, IViewManager)> CafeSessionOpening { get; }
    }
}

namespace Brarovo.Front.Api
{
    using System.Linq;
    using Brarovo.Front.Api.Data.Assortment;
    using Brarovo.Front.Api.Data.Brd;
    using Brarovo.Front.Api.Data.Organization;
    using Brarovo.Front.Api.Data.Security;

    public interface IOperationService
    {
        void AddErrorMessage(string message, string title);
        IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false, bool includeClosed = true);
        IReadOnlyList<IKitchenOrder> GetKitchenOrders(bool includeDeleted = false);
        IOrder TryGetOrderById(Guid orderId);
        IKitchenOrder TryGetKitchenOrderByOrder(IOrder order);
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        void AddOrderExternalData(string key, ExternalDataItem data, IOrder order, ICredentials credentials);
        ICredentials GetDefaultCredentials();
        IClient GetClientById(Guid clientId);
        IProduct TryGetProductById(Guid productId);
        IProductSize TryGetProductSizeById(Guid productSizeId);
        decimal? GetPrice(IProduct product, IProductSize size, object priceCategory, DateTime date);
        ITerminal GetHostTerminal();
        ITerminalsGroup GetHostTerminalsGroup();
        IRestaurant GetHostRestaurant();
        IReadOnlyList<(int moduleId, string service, string method)> GetExternalOperations();
        IObservable<string> GetExternalNotificationSubscription(string key);
        IDisposable RegisterExternalOperation<TRequest, TResponse>(string serviceName, string operationName,
            Func<(TRequest request, string callerName, int moduleId, Guid terminalId), TResponse> handler);
        TResponse CallExternalOperation<TRequest, TResponse>(int pluginModuleId, string serviceName, string operationName,
            TRequest request, ITerminal targetTerminal = null, System.Runtime.Serialization.SerializationBinder binder = null);
    }
}
