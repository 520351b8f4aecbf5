/*
 * Mutable record of one order as the arrivals screen shows it: identity, kitchen and delivery
 * statuses, timing values, client and courier details, items, queues and external data. Items and
 * ExternalData start as empty collections, so code can add to them without a null check. Queues,
 * Queue, every string and every nullable time start as null.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.Arrivals.Models
{
    public class Order
    {
        public Guid Id { get; set; }
        public Guid TerminalGroupId { get; set; }
        public int Number { get; set; }
        public bool IsDelivery { get; set; }
        public string DeliveryStatus { get; set; }
        public string KitchenStatus { get; set; }
        public string TableNumber { get; set; }
        public string OrderStatus { get; set; }
        /// <summary>
        /// Each cooking and delivery time is nullable, so a stage that has not happened keeps null
        /// instead of a default date.
        /// </summary>
        public DateTime? StartCookingTime { get; set; }
        public DateTime? OrderCookingCompletedTime { get; set; }
        public TimeSpan? SystemCookingTime { get; set; }
        public DateTime? CookingFinishTime { get; set; }
        public TimeSpan? WaitingCookingTime { get; set; }
        public bool TimeoutIndicator { get; set; }

        public string ClientName { get; set; }
        public string ClientPhoneNumber { get; set; }
        public string CourierName { get; set; }
        public DateTime? DeliveryEstimatedTime { get; set; }
        public TimeSpan? DeliveryEstimatedDuration { get; set; }
        public DateTime? DeliverySentTime { get; set; }
        public TimeSpan? DeliveryOnWayTime { get; set; }
        public DateTime? OrderCancellationTime { get; set; }
        public DateTime? OrderDeliveredTime { get; set; }
        public string ClientComment { get; set; }
        public DateTime? DeliveryTimeSetByClient { get; set; }
        public string OrderCancellationReason { get; set; }
        public string OrderCancellationComment { get; set; }
        public string BalancerStatus { get; set; }
        public string DeliveryStatusName { get; set; }
        public string KitchenStatusName { get; set; }
        public string KitchenStatusDisplay { get; set; }
        public List<OrderItem> Items { get; set; } = new List<OrderItem>();
        public string OrderServiceType { get; set; }
        public string SourceName { get; set; }
        public string ExternalNumber { get; set; }
        public string BoxNum { get; set; }
        public string CabinetNum { get; set; }
        /// <summary>
        /// Both a queue list and a single queue are kept, in the same shape as the queues and queue
        /// fields of KitchenOrderAdditionalData. Nothing here keeps the two in step.
        /// </summary>
        public List<KitchenOrderQueueData> Queues { get; set; }
        public KitchenOrderQueueData Queue { get; set; }
        /// <summary>
        /// The dictionary uses the default comparer, so key lookups are ordinal and case-sensitive.
        /// </summary>
        public Dictionary<string, string> ExternalData { get; set; } = new Dictionary<string, string>();
    }
}
