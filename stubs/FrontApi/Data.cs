// Stand-in for the host program's data interfaces and enums (orders, kitchen orders, assortment,
// organization, security, view): only the members this plug-in reads.
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Orders;

namespace Brarovo.Front.Api.Data.Common
{
    public enum EntityChangeType { Added, Updated, Removed }

    public class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(EntityChangeType eventType, T entity)
        {
            EventType = eventType;
            Entity = entity;
        }

        public EntityChangeType EventType { get; }
        public T Entity { get; }
    }

    public class ExternalDataItem
    {
        public ExternalDataItem(string value, bool isPublic)
        {
            Value = value;
            IsPublic = isPublic;
        }

        public string Value { get; }
        public bool IsPublic { get; }
    }

    public interface INamed
    {
        Guid Id { get; }
        string Name { get; }
    }
}

namespace Brarovo.Front.Api.Data.Assortment
{
    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        string KitchenName { get; }
        decimal Price { get; }
        Common.INamed CookingPlaceType { get; }
    }

    public interface IProductSize
    {
        Guid Id { get; }
        string Name { get; }
        string KitchenName { get; }
    }
}

namespace Brarovo.Front.Api.Data.Organization
{
    public interface ITerminal
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface ITerminalsGroup
    {
        Guid Id { get; }
        ITerminal MainTerminal { get; }
    }

    public interface IRestaurant
    {
        bool PackedStatusOnCookingEnabled { get; }
    }
}

namespace Brarovo.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }
}

namespace Brarovo.Front.Api.Data.Brd
{
    public interface IClient
    {
        Guid Id { get; }
        string Name { get; }
        IReadOnlyList<IPhone> Phones { get; }
    }

    public interface IPhone
    {
        string Value { get; }
        bool IsMain { get; }
    }
}

namespace Brarovo.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Bill, Closed, Deleted }

    public enum OrderItemStatus { Added, CookingStarted, CookingCompleted, Served, Deleted }

    public enum OrderServiceTypes { Common, DeliveryByCourier, DeliveryPickUp }

    public enum DeliveryStatus { Unconfirmed, New, Confirmed, CookingStarted, CookingCompleted, Packed, Waiting, OnWay, Delivered, Closed, Cancelled }

    public interface ITable
    {
        Guid Id { get; }
        int Number { get; }
    }

    public interface IOrderType
    {
        Guid Id { get; }
        string Name { get; }
        OrderServiceTypes OrderServiceType { get; }
    }

    public interface IOrderItem
    {
        Guid Id { get; }
        OrderItemStatus Status { get; }
        DateTime? PrintTime { get; }
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        string ExternalNumber { get; }
        OrderStatus Status { get; }
        IReadOnlyList<ITable> Tables { get; }
        IReadOnlyList<IOrderItem> Items { get; }
        DateTime? BillTime { get; }
        IOrderType OrderType { get; }
        string OriginName { get; }
        IReadOnlyList<Guid> CustomerIds { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
        DeliveryStatus DeliveryStatus { get; }
        DateTime? CookingFinishTime { get; }
        string ClientName { get; }
        string Phone { get; }
        Common.INamed Courier { get; }
        DateTime? PredictedDeliveryTime { get; }
        TimeSpan? ExpectedDuration { get; }
        DateTime? SendTime { get; }
        TimeSpan? Duration { get; }
        DateTime? ActualDeliverTime { get; }
        string Comment { get; }
        DateTime ExpectedDeliverTime { get; }
        Common.INamed CancelCause { get; }
        string CancelComment { get; }
        DateTime? CancelTime { get; }
    }
}

namespace Brarovo.Front.Api.Data.Kitchen
{
    public enum KitchenOrderItemProcessingStatus { Idle, Processing1, Processing2, Processing3, Processing4, Processed, Served }

    public enum KitchenOrderProcessingStatus { Idle, Processing1, Processing2, Processing3, Processing4, Processed, Served }

    public interface IKitchenOrderCookingItem
    {
        Guid Id { get; }
        KitchenOrderItemProcessingStatus ProcessingStatus { get; }
        DateTime? Processing1BeginTime { get; }
        DateTime? ProcessingCompleteTime { get; }
        TimeSpan? CookingTime { get; }
        bool Deleted { get; }
        Common.INamed Kitchen { get; }
        IProductSize Size { get; }
    }

    public interface IKitchenOrderProductItem : IKitchenOrderCookingItem
    {
        IProduct Product { get; }
    }

    public interface IKitchenOrderCompoundItemComponent
    {
        IProduct Product { get; }
    }

    public interface IKitchenOrderCompoundItem : IKitchenOrderCookingItem
    {
        IKitchenOrderCompoundItemComponent PrimaryComponent { get; }
        IKitchenOrderCompoundItemComponent SecondaryComponent { get; }
        IProduct Template { get; }
    }

    public interface IKitchenOrder
    {
        Guid Id { get; }
        Guid BaseOrderId { get; }
        int Number { get; }
        string ExternalNumber { get; }
        string OriginName { get; }
        ITable Table { get; }
        KitchenOrderProcessingStatus ProcessingStatus { get; }
        IReadOnlyList<IKitchenOrderCookingItem> Items { get; }
        IReadOnlyDictionary<string, Common.ExternalDataItem> ExternalData { get; }
    }
}

namespace Brarovo.Front.Api.Data.View
{
}

namespace Brarovo.Front.Api.UI
{
    public interface IViewManager
    {
    }

    public interface IReceiptPrinter
    {
    }
}

namespace Brarovo.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
            ModuleId = moduleId;
        }

        public int ModuleId { get; }
    }
}

namespace Brarovo.Front.Api.Exceptions
{
    public enum ExternalOperationCallingExceptionReason { NotFound, TimedOut, Other }

    public class ExternalOperationCallingException : Exception
    {
        public ExternalOperationCallingException(ExternalOperationCallingExceptionReason reason, string message)
            : base(message)
        {
            Reason = reason;
        }

        public ExternalOperationCallingExceptionReason Reason { get; }
    }
}
